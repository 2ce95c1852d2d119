/*
 * Objective for completing all daily quests: each completed daily quest adds one progress, and Go
 * does nothing.
 */
using UnityEngine;

public class ObjectiveCompleteAllDailyQuests : ObjectiveBase
{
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

	public virtual int OnDailyQuestCompleted()
	{
		return this.AddProgress(1);
	}
}
