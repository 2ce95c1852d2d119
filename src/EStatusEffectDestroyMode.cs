/// <summary>
/// How a status effect is ended by a terminating effect or event: FillCharge completes its charge
/// so it finishes on its own terms, Terminate finishes and destroys it at once.
/// </summary>
public enum EStatusEffectDestroyMode
{
	FillCharge,
	Terminate
}
