
/// <summary>
/// Objective that completes once the session flags a Kongregate login: while the objective is
/// incomplete, Update polls the flag every frame and reports any gained progress to the sibling
/// Quest, and Go closes the quest UI and opens the Kongregate window.
/// </summary>
public class ObjectiveKongregateLogin : ObjectiveBase
{
	public override string Description
	{
		get
		{
			return StringExtension.Localise ("OBJECTIVE_KONGREGATE_LOGIN");
		}
	}

	void Update()
	{
		if (!Complete && Session.ShouldCompleteKongregateLoginObjective)
		{
			int progressGained = AddProgress(1);

			if (progressGained > 0)
			{
				Quest q = GetComponent<Quest>();

				if (q != null)
				{
					q.OnObjectiveProgress(this, progressGained);
				}
			}
		}
	}

	public override void Go()
	{
		QuestUI.Instance.GetComponent<StateMachine>().SendEvent("Quit");
		
		KongregateAPI.GetAPI().Mobile.OpenKongregateWindow();
	}
}
