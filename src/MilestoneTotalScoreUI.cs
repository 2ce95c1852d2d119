/// <summary>
/// The arena's next-milestone marker at the end of the score bar: PitUI sets the milestone and
/// writes its score into the title.
/// </summary>
public class MilestoneTotalScoreUI : MilestoneRewardUI
{
}
