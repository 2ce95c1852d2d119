/// <summary>
/// Reward container kinds numbered 0 to 5, with Reward as the default.
/// </summary>
public enum RewardContainerType
{
	Reward,
	Card,
	FeederCard,
	OnDemandCard,
	RandomRewardSet,
	Wildcard
}
