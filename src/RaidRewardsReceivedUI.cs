/// <summary>
/// Raid reward popup that reuses RewardsReceivedUI unchanged, adding no members.
/// </summary>
public class RaidRewardsReceivedUI : RewardsReceivedUI
{
}
