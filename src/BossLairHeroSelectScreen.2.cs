/*
 * Drives the boss lair team-picking screen. It opens the shared team order window, shows whether a
 * guild ally is assigned, and sends the battle and ally buttons on to the boss lair manager or to
 * message boxes. Refresh is subscribed in Awake to the manager's guild-hero-changed event and
 * unsubscribed in OnDestroy. Every frame, UpdateKeys hides one key icon for each filled hero slot
 * or assigned ally and publishes that count in the static KEYS_ASSIGNED, which the top bar
 * subtracts from the key total. OnDisable resets the count to zero.
 */
using System.Collections.Generic;
using UnityEngine;

public partial class BossLairHeroSelectScreen : BossLairUIElement
{
	/// <summary>
	/// Number of keys committed on this screen, from 0 to 3; read by BossLairTopButtonBarLayer.
	/// </summary>
	public static int KEYS_ASSIGNED = 0;

	void Awake()
	{
		BossLairManager.OnGuildHeroChanged += Refresh;
		locHeroText = GUILD_HERO_NAME_LOC_KEY.Localise();

		// A desaturation component is added only when the button lacks one, so the battle button's
		// current greying can be read back each frame.
		battleDesat = battleButton.gameObject.GetComponent<UIDesaturate>();
		if (battleDesat == null)
			battleDesat = battleButton.gameObject.AddComponent<UIDesaturate>();

		autoBattleDesat = autoBattleButton.gameObject.GetComponent<UIDesaturate>();
		if (autoBattleDesat == null)
			autoBattleDesat = autoBattleButton.gameObject.AddComponent<UIDesaturate>();
	}

	void OnDestroy()
	{
		BossLairManager.OnGuildHeroChanged -= Refresh;
	}

	void Update()
	{
		UpdateKeys();
		// When auto-battle is unlocked it copies the battle button's desaturation; otherwise it is
		// forced fully grey (1).
		autoBattleDesat.SetDesaturation(canAutoBattle ? battleDesat.CurrentDesaturation : 1.0f);

		if (Singleton<BossLairManager>.Instance.HasAssignedGuildHero)
		{
			// An ally needs both own hero slots filled, so emptying either slot drops the cached
			// ally.
			if (!Singleton<FrontEnd>.Instance.teamOrderWindow.IsTeamSlotFilled(0) ||
				!Singleton<FrontEnd>.Instance.teamOrderWindow.IsTeamSlotFilled(1))
				Singleton<BossLairManager>.Instance.ClearCachedGuildHero();
		}
	}

	void OnDisable()
	{
		key1.gameObject.SetActive(false);
		key2.gameObject.SetActive(false);
		key3.gameObject.SetActive(false);
		KEYS_ASSIGNED = 0;
	}

	override public void Refresh()
	{
		// The event subscription outlives disabling, so Refresh can arrive while the screen is
		// hidden and must bail out.
		if (gameObject == null || !gameObject.activeInHierarchy)
			return;

		if (!Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
		{
			// The window is shown only when it isn't already open, so a later Refresh doesn't
			// re-run Show on the current team.
			Singleton<FrontEnd>.Instance.teamOrderWindow.Show(DungeonFlow.EGameMode.BossLair, 2, Singleton<Session>.Instance.Player.Archetypes, battleButton, teamOrderLayout);
			Singleton<FrontEnd>.Instance.teamOrderWindow.SetMinTeamSize(1);
			Singleton<FrontEnd>.Instance.teamOrderWindow.SetFooterRectLayout(teamFooterLayout, false);
		}


		// Auto-battle availability is re-read from onboarding on each Refresh, not each frame.
		canAutoBattle = Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("CanAutoBattle");

		if (Singleton<BossLairManager>.Instance.HasAssignedGuildHero)
		{
			guildHeroEmptyContainer.gameObject.SetActive(false);
			guildHeroDisplay.gameObject.SetActive(true);
			guildHeroDisplay.Archetype = Singleton<BossLairManager>.Instance.GuildHero;
			guildHeroDisplay.HideLevelBar();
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
		// if we have a guild hero cached then just remove it
		if (Singleton<BossLairManager>.Instance.HasAssignedGuildHero)
		{
			Singleton<BossLairManager>.Instance.ClearCachedGuildHero();
		}
		else
		{
			// otherwise we should have enough keys to do this
			if (Singleton<BossLairManager>.Instance.NumAssignedHeroes >= Singleton<BossLairManager>.Instance.NumBossLairKeys)
			{
				Singleton<BossLairUI>.Instance.OpenNotEnoughKeysUI(-1, null);
			}
			else if (Singleton<FrontEnd>.Instance.teamOrderWindow.NumArchetypesInTeam < 2)
			{
				MessageBoxManager.Instance.Enqueue("BL_FILL_PARTY_BEFORE_ALLY".Localise(), true, new List<MessageBox.ButtonData>
				{
					new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
				});
			}
			// you should be in a guild...
			else if (Singleton<GuildController>.Instance.PlayerGuild == null)
			{
				MessageBoxManager.Instance.Enqueue("BL_NO_GUILD".Localise(), true, new List<MessageBox.ButtonData>
				{
					new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
				});
			}
			else
			{
				BossLairUI.SM.SendEvent("ShowGuild");
			}
		}
	}

	public void OnAutoBattlePressed()
	{
		// At least one hero is required, matching the minimum team size set in Refresh.
		if (Singleton<FrontEnd>.Instance.teamOrderWindow.NumArchetypesInTeam < 1)
			return;
		Singleton<BossLairManager>.Instance.Battle(true);
	}

	public void OnBattlePressed()
	{
		if (Singleton<FrontEnd>.Instance.teamOrderWindow.NumArchetypesInTeam < 1)
			return;
		Singleton<BossLairManager>.Instance.Battle(false);
	}

	void UpdateKeys()
	{
		key1.gameObject.SetActive(!Singleton<FrontEnd>.Instance.teamOrderWindow.IsTeamSlotFilled(0));
		key2.gameObject.SetActive(!Singleton<FrontEnd>.Instance.teamOrderWindow.IsTeamSlotFilled(1));
		key3.gameObject.SetActive(!Singleton<BossLairManager>.Instance.HasAssignedGuildHero);

		// Counts hidden key icons: slot 0 filled, slot 1 empty and ally assigned leaves key2
		// shown, so the count is 2.
		int keysAssigned = 0;

		if (!key1.gameObject.activeInHierarchy)
			++keysAssigned;

		if (!key2.gameObject.activeInHierarchy)
			++keysAssigned;

		if (!key3.gameObject.activeInHierarchy)
			++keysAssigned;

		KEYS_ASSIGNED = keysAssigned;
	}
}
