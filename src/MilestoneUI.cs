/// <summary>
/// The ranked reward tier shown beside the arena leaderboard: the tier's title, its rank range and
/// rewards, at full colour only when it is the player's current tier (isCurrent).
/// </summary>
public class MilestoneUI : RankedRewardUI
{
}
