using UnityEngine;

/// <summary>
/// Keeps the missions screen in step with events that can move mission (quest) progress: card
/// collection changes are recounted by the quest manager, and an open quest screen is rebuilt.
/// Quest progress itself is counted by QuestManager.
/// </summary>
public class MissionManager : Singleton<MissionManager>
{
	/// <summary>The collection changed: card-count objectives recount and the screen follows.</summary>
	public void OnRefreshCardCount()
	{
		Singleton<QuestManager>.Instance.OnRefreshCardCount();
		RefreshMissionsScreen();
	}

	/// <summary>
	/// A player's hero cast a shield. The shield is counted for quests by QuestManager.OnShield,
	/// which Shield calls beside this; here the missions screen is brought up to date.
	/// </summary>
	public void OnShield(Combatant shielder, int amount, Combatant target)
	{
		RefreshMissionsScreen();
	}

	/// <summary>Damage dealt in battle; counted for quests by QuestManager.OnDealDamage.</summary>
	public void OnDealDamage(Combatant dealer, int amount, Combatant target)
	{
		RefreshMissionsScreen();
	}

	/// <summary>Healing in battle; counted for quests by QuestManager.OnHeal.</summary>
	public void OnHeal(Combatant healer, int amount, Combatant target)
	{
		RefreshMissionsScreen();
	}

	/// <summary>A kill in battle; counted for quests by QuestManager.OnKill.</summary>
	public void OnKill(Combatant killer, Combatant killed)
	{
		RefreshMissionsScreen();
	}

	private static void RefreshMissionsScreen()
	{
		QuestUI quest_ui = Singleton<QuestUI>.Instance;
		if (quest_ui != null && quest_ui.SM != null && quest_ui.SM.CurrentState == "QuestList")
		{
			quest_ui.SM.SendEvent("Refresh");
		}
	}
}
