
/// <summary>
/// Adds each collected gold amount as progress, capped at quantity. Zero or negative amounts add
/// nothing.
/// </summary>
public class ObjectiveCollectGold : ObjectiveGold
{
	public override string Description
	{
		get
		{
			return string.Format("Collect {0} Gold".Localise("QS_COLLECT_GOLD"), this.quantity);
		}
	}

	public override int OnCollectGold(int amount)
	{
		return this.AddProgress(amount);
	}
}
