/// <summary>
/// Counts daily quest completions as objective progress, one step per completed quest; Go does
/// nothing.
/// </summary>
public class ObjectiveCompleteAllDailyQuests : ObjectiveBase
{
	public virtual int OnDailyQuestCompleted()
	{
		return this.AddProgress(1);
	}

	public override string Description
	{
		get
		{
			return "Complete all quests".Localise("DM_COMPLETE_ALL_QUESTS");
		}
	}

	public override void Go()
	{
	}
}
