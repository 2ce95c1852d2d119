/// <summary>
/// Told by a Charge (see Charge.AddItemToNotify) each time charge is added to it; effective is
/// false when the charge was spent without effect, e.g. a flurry hit that missed.
/// </summary>
public interface IChargeNotify
{
	void OnChargeAdded(Charge charge_component, bool effective);
}
