/*
 * Runs the boss lair team-picking screen. It opens the shared team order window with two hero
 * slots, shows or hides the guild ally hero, and turns three key icons on or off so that a visible
 * key marks a slot that is still free. Refresh rebuilds the display and also runs whenever
 * BossLairManager raises OnGuildHeroChanged. Update recounts the keys every frame and drops the
 * guild ally once either hero slot empties. KEYS_ASSIGNED is a static count other code can read,
 * and it is reset to zero while the screen is disabled.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using static DungeonFlow;
using Onboarding;

public class BossLairHeroSelectScreen : BossLairUIElement
{
	private const string GUILD_HERO_NAME_LOC_KEY = "GW_GUILDMATE_HERO";

	[SerializeField]
	private RectTransform teamOrderLayout;
	[SerializeField]
	private RectTransform teamFooterLayout;
	[SerializeField]
	private Button autoBattleButton;
	[SerializeField]
	private Button battleButton;
	[SerializeField]
	private GameObject key1;
	[SerializeField]
	private GameObject key2;
	[SerializeField]
	private GameObject key3;
	[SerializeField]
	private HeroCollectionItem guildHeroDisplay;
	[SerializeField]
	private GameObject guildHeroEmptyContainer;
	[SerializeField]
	private Text guildHeroText;

	private string locHeroText;

	private UIDesaturate battleDesat;
	private UIDesaturate autoBattleDesat;

	/// <summary>
	/// Set in Refresh from the onboarding step; while false, Update keeps the auto-battle button
	/// fully greyed.
	/// </summary>
	private bool canAutoBattle = false;

	/// <summary>
	/// Number of key icons currently hidden, so it ranges from 0 to 3 and counts the slots in use,
	/// guild ally included.
	/// </summary>
	public static int KEYS_ASSIGNED
	{
		get;
		private set;
	}

	private void Awake()
	{
		// Paired with the unsubscribe in OnDestroy so a destroyed screen is not called back.
		BossLairManager.OnGuildHeroChanged += Refresh;
		locHeroText = "GW_GUILDMATE_HERO".Localise();
		// Each button gets a UIDesaturate, added if absent, so Update can call SetDesaturation on
		// both without null checks.
		battleDesat = battleButton.gameObject.GetComponent<UIDesaturate>();
		if(battleDesat == null)
		{
			battleDesat = battleButton.gameObject.AddComponent<UIDesaturate>();
		}
		autoBattleDesat = autoBattleButton.gameObject.GetComponent<UIDesaturate>();
		if(autoBattleDesat == null)
		{
			autoBattleDesat = autoBattleButton.gameObject.AddComponent<UIDesaturate>();
		}
	}

	private void OnDestroy()
	{
		BossLairManager.OnGuildHeroChanged -= Refresh;
	}

	private void Update()
	{
		//Since they can be changed from multiple parts
		UpdateKeys();
		// When auto battle is unlocked the auto-battle button copies the battle button's current
		// greying, so the two buttons look alike; otherwise it is forced to 1.
		autoBattleDesat.SetDesaturation(!canAutoBattle ? 1f : battleDesat.CurrentDesaturation);

		//Clear the cached guild data if there is only 1 team member assigned and the guild hero is assigned
		if(Singleton<BossLairManager>.Instance.HasAssignedGuildHero)
		{
			// The ally may only stay while both hero slots are filled, e.g. pulling the hero out
			// of slot 1 clears the cached guild hero on the next frame.
			if(!Singleton<FrontEnd>.Instance.teamOrderWindow.IsTeamSlotFilled(0) || !Singleton<FrontEnd>.Instance.teamOrderWindow.IsTeamSlotFilled(1))
			{
				Singleton<BossLairManager>.Instance.ClearCachedGuildHero();
			}
		}
	}

	private void OnDisable()
	{
		key1.gameObject.SetActive(false);
		key2.gameObject.SetActive(false);
		key3.gameObject.SetActive(false);
		// Hiding every key and zeroing the count here means no stale count is left while the
		// screen is off.
		KEYS_ASSIGNED = 0;
	}
	
	public override void Refresh()
	{
		// Skips the work when the screen is inactive, which matters because the guild-hero event
		// can fire while it is hidden.
		if(gameObject == null || !gameObject.activeInHierarchy)
			return;

		TeamOrderWindow teamOrderWindow = Singleton<FrontEnd>.Instance.teamOrderWindow;
		if(!teamOrderWindow.IsOpen())
		{
			// The window is only opened once; it gets two slots, the player's archetypes and the
			// battle button, and a minimum team size of 1 so one hero is enough to fight.
			teamOrderWindow.Show(EGameMode.BossLair, 2, Singleton<Session>.Instance.Player.Archetypes, battleButton, teamOrderLayout);
			teamOrderWindow.SetMinTeamSize(1);
			teamOrderWindow.SetFooterRectLayout(teamFooterLayout, false);
		}

		canAutoBattle = Singleton<OnboardingManager>.Instance.HasCompleted("CanAutoBattle");

		if(Singleton<BossLairManager>.Instance.HasAssignedGuildHero)
		{
			guildHeroEmptyContainer.gameObject.SetActive(false);
			guildHeroDisplay.gameObject.SetActive(true);
			guildHeroDisplay.Archetype = Singleton<BossLairManager>.Instance.GuildHero;
			guildHeroDisplay.HideLevelBar();
			// The localised text is a format string whose first argument is the donor player's
			// name.
			guildHeroText.text = string.Format(locHeroText, Singleton<BossLairManager>.Instance.GuildPlayerDonor.name);
		}
		else
		{
			guildHeroDisplay.gameObject.SetActive(false);
			guildHeroEmptyContainer.gameObject.SetActive(true);
		}

		UpdateKeys();
	}

	public void OnGuildHeroSelectPressed()
	{
		// Checked in order: an assigned ally is removed; too few keys opens the keys popup with
		// slot -1 and no hero; fewer than two heroes or no guild shows a message; only then is the
		// guild list opened.
		if(Singleton<BossLairManager>.Instance.HasAssignedGuildHero)
		{
			Singleton<BossLairManager>.Instance.ClearCachedGuildHero();
		}
		else if(Singleton<BossLairManager>.Instance.NumAssignedHeroes >= Singleton<BossLairManager>.Instance.NumBossLairKeys)
		{
			Singleton<BossLairUI>.Instance.OpenNotEnoughKeysUI(-1, null);
		}
		else if(Singleton<FrontEnd>.Instance.teamOrderWindow.NumArchetypesInTeam < 2)
		{
			Singleton<MessageBoxManager>.Instance.Enqueue("BL_FILL_PARTY_BEFORE_ALLY".Localise(), true, new List<MessageBox.ButtonData>
			{
				new MessageBox.ButtonData("FE_OK".Localise())
			});
		}
		else if(Singleton<GuildController>.Instance.PlayerGuild == null)
		{
			Singleton<MessageBoxManager>.Instance.Enqueue("BL_NO_GUILD".Localise(), true, new List<MessageBox.ButtonData>
			{
				new MessageBox.ButtonData("FE_OK".Localise())
			});
		}
		else
		{
			BossLairUI.SM.SendEvent("ShowGuild");
		}
	}

	public void OnAutoBattlePressed()
	{
		// Both battle buttons ignore the press while the team is empty; the bool passed to Battle
		// selects auto battle.
		if(Singleton<FrontEnd>.Instance.teamOrderWindow.NumArchetypesInTeam < 1)
			return;

		Singleton<BossLairManager>.Instance.Battle(true);
	}

	public void OnBattlePressed()
	{
		if(Singleton<FrontEnd>.Instance.teamOrderWindow.NumArchetypesInTeam < 1)
			return;

		Singleton<BossLairManager>.Instance.Battle(false);
	}

	private void UpdateKeys()
	{
		// Each key shows while its slot is empty, and key3 stands for the guild ally slot.
		key1.gameObject.SetActive(!Singleton<FrontEnd>.Instance.teamOrderWindow.IsTeamSlotFilled(0));
		key2.gameObject.SetActive(!Singleton<FrontEnd>.Instance.teamOrderWindow.IsTeamSlotFilled(1));
		key3.gameObject.SetActive(!Singleton<BossLairManager>.Instance.HasAssignedGuildHero);

		int keysAssigned = 0;
		// The count reads activeInHierarchy rather than the values just set, so if a parent is
		// inactive every key counts as assigned; e.g. slot 0 filled, slot 1 empty, no ally gives
		// 1.
		if(!key1.gameObject.activeInHierarchy)
			keysAssigned++;

		if(!key2.gameObject.activeInHierarchy)
			keysAssigned++;

		if(!key3.gameObject.activeInHierarchy)
			keysAssigned++;

		KEYS_ASSIGNED = keysAssigned;
	}
}
