/*
 * Drives the guild duel and guild war battle setup screen through a state machine with Inactive,
 * ChooseOpponent and ChooseTeam states. SetUpDungeon stores the mode, dungeon, scene and party
 * size. Activate opens the screen, RebuildDuelMemberList fills the opponent list, and ChooseTeam
 * moves to team selection with the chosen opponent's card. Every state change re-runs the
 * visibility rules built in Awake, which show or hide panels by state and game mode. In guild war
 * battles a guild-mate's donated hero can be bought for extra battle keys and added to the
 * player's team. EnterBattle copies all of this into DungeonFlow and starts the dungeon.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using UnityEngine.UI;

public partial class GuildDuelUI : MonoBehaviour
{
	/// <summary>
	/// The guild-mate's donated hero offered in guild war team selection.
	/// </summary>
	public class DonatedArchetypeItem : MonoBehaviour
	{
		public NewHeroTeamItem teamItem;
		public Text donor;
		// Buys the hero for the battle; hidden once bought
		public GameObject button;
	}

	public GameObject ui;
	public RectTransform mainPanel;
	public Image backgroundPanel;
	public Sprite normalSprite;
	public Sprite guildWarsSprite;

	// Opponent choice
	public GameObject guildMembersContainer;
	public RectTransform guildMembersList;
	public GameObject guildDuelMemberButtonPrefab;
	public GameObject guildWarBattleMemberButtonPrefab;
	public GameObject normalBattleTitle;
	public GameObject guildWarsBattleHeader;
	public GameObject guildWarsBattleTitle;
	public GameObject guildWarsImage;
	public GameObject shieldTitleImage;

	// Team choice
	public GameObject duelContainer;
	public GameObject selectedOpponentContainer;
	public RectTransform chooseTeamLayout;
	public GameObject shieldSideImage;
	public Button battleButton;
	public Text battleButtonText;
	public Text opponentRankText;
	public DonatedArchetypeItem donatedArchetypeUI;

	// Guild war battle conditions
	public GameObject bragObjectiveContainer;
	public Text bragObjectiveText;
	public GameObject battlegroundEffectContainer;
	public Text battlegroundEffectText;
	public Image battlegroundEffectIcon;

	/// <summary>
	/// Found on the same GameObject in Awake; its CurrentState string drives every visibility rule
	/// and IsActive.
	/// </summary>
	private StateMachine _SM;
	/// <summary>
	/// Pairs each panel with a condition; OnStateMachineStateChange calls its Update after every
	/// transition.
	/// </summary>
	private ActivationController activation;

	// Set by SetUpDungeon
	private DungeonFlow.EGameMode gameMode;
	private PVPDungeon dungeon;
	private string sceneName;
	private int partySize;

	public StateMachine SM
	{
		get { return _SM; }
	}

	/// <summary>
	/// The donated hero bought for the coming battle, or null if none was bought. It is cleared
	/// each time ChooseTeam is entered and is added to the team only in guild war battles.
	/// </summary>
	private Archetype ExtraArchetype{ get; set; }

	/// <summary>
	/// Registers the visibility rules and prepares the battle button. Several rules read gameMode,
	/// so they only give the right result once SetUpDungeon has run.
	/// </summary>
	void Awake()
	{
		_SM = GetComponent<StateMachine>();

		activation = new ActivationController();
		activation.Add(ui, () => { return _SM.CurrentState != "Inactive"; });
		activation.Add(guildMembersContainer, () => { return _SM.CurrentState == "ChooseOpponent"; });
		activation.Add(duelContainer, () => { return _SM.CurrentState == "ChooseTeam"; });
		activation.Add(bragObjectiveContainer, () => { return gameMode == DungeonFlow.EGameMode.GuildWarBattle; });
		activation.Add(battlegroundEffectContainer, () => { return gameMode == DungeonFlow.EGameMode.GuildWarBattle; });
		activation.Add(guildWarsBattleHeader, () => { return gameMode == DungeonFlow.EGameMode.GuildWarBattle && _SM.CurrentState == "ChooseOpponent"; });
		activation.Add(guildWarsBattleTitle, () => { return gameMode == DungeonFlow.EGameMode.GuildWarBattle && _SM.CurrentState == "ChooseOpponent"; });
		activation.Add(normalBattleTitle, () => { return gameMode != DungeonFlow.EGameMode.GuildWarBattle && _SM.CurrentState == "ChooseOpponent"; });
		activation.Add(guildWarsImage, () => { return gameMode == DungeonFlow.EGameMode.GuildWarBattle && _SM.CurrentState == "ChooseOpponent"; });
		activation.Add(shieldTitleImage, () => { return gameMode != DungeonFlow.EGameMode.GuildWarBattle && _SM.CurrentState == "ChooseOpponent"; });
		activation.Add(shieldSideImage, () => { return gameMode != DungeonFlow.EGameMode.GuildWarBattle && _SM.CurrentState == "ChooseTeam"; });
		// The donated hero panel needs a guild war battle, the ChooseTeam state and a donor who
		// has at least one archetype.
		activation.Add(donatedArchetypeUI.gameObject, () => { return gameMode == DungeonFlow.EGameMode.GuildWarBattle
				&& _SM.CurrentState == "ChooseTeam" && Singleton<GuildWarController>.Instance.Donor != null && Singleton<GuildWarController>.Instance.Donor.Archetypes.Count > 0; });
		activation.Add(opponentRankText.gameObject, () => { return (gameMode == DungeonFlow.EGameMode.GuildWarBattle); });

		//disable the button until a ntm is selected
		battleButton.interactable = false;
		// The component is added if the prefab lacks it, so the button can always be greyed out.
		UIDesaturate uid = battleButton.gameObject.GetComponent<UIDesaturate>();
		if (uid == null) uid = battleButton.gameObject.AddComponent<UIDesaturate>();
		if (uid)
			uid.SetDesaturation(1f);
		// The click is routed through EnterBattle, which rejects an incomplete team.
		battleButton.onClick.AddListener(() => { EnterBattle(); });

		ExtraArchetype = null;
	}

	/// <summary>
	/// Stores the settings that EnterBattle later passes to DungeonFlow and that Activate and the
	/// visibility rules read, so call it before Activate. It also sets the battle button label for
	/// the two handled modes.
	/// </summary>
	public void SetUpDungeon(DungeonFlow.EGameMode game_mode, PVPDungeon dungeon, string scene_name, int party_size)
	{
		gameMode = game_mode;
		this.dungeon = dungeon;
		sceneName = scene_name;
		partySize = party_size;

		//update battle button
		if(gameMode == DungeonFlow.EGameMode.GuildDuel)
			battleButtonText.text = "GUILD_DUEL_TITLE".Localise();
		else if(gameMode == DungeonFlow.EGameMode.GuildWarBattle)
		{
			battleButtonText.text = "GW_BUTTON_ATTACK".Localise();

			if(Singleton<GuildWarController>.Instance.CurrentGuildWar != null)
			{
				GuildWar.GuildWarParticipant gwp = Singleton<GuildWarController>.Instance.CurrentGuildWar.GetOpponentParticipant(Singleton<GuildController>.Instance.PlayerGuild);
				// The participant's rank is zero-based, so rank 0 is shown as 1. A null
				// participant is shown as unranked.
				opponentRankText.text = string.Format("GW_TITLE_GUILD_RANK".Localise(), gwp == null ? "ARENA_UNRANKED".Localise() : (gwp.rank + 1).ToString());
			}
		}
	}

	/// <summary>
	/// The background sprite is chosen from the gameMode stored by SetUpDungeon.
	/// </summary>
	public void Activate()
	{
		_SM.SendEvent("Activate");
		backgroundPanel.sprite = gameMode == DungeonFlow.EGameMode.GuildWarBattle ? guildWarsSprite : normalSprite;
	}

	public void Deactivate()
	{
		_SM.SendEvent("Deactivate");
	}

	public bool IsActive()
	{
		return _SM.CurrentState != "Inactive";
	}

	/// <summary>
	/// Panel visibility is refreshed first, then leaving and entering ChooseTeam are handled
	/// separately. Leaving ChooseTeam closes the team order window and clears the duel players.
	/// Entering it shows the window, resets the donated hero, and fills in the guild war brag and
	/// battleground texts.
	/// </summary>
	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		activation.Update();

		if(change.From == "ChooseTeam")
		{
			Singleton<FrontEnd>.Instance.teamOrderWindow.Close();
			Singleton<GuildController>.Instance.ClearDuelPlayers();
		}

		if(change.To == "ChooseTeam")
		{
			//make sure layout is up to date, this will resize the selected opponents window correctly
			LayoutRebuilder.ForceRebuildLayoutImmediate(mainPanel);

			//show the team order window
			Singleton<FrontEnd>.Instance.teamOrderWindow.Show(gameMode, partySize, Singleton<Session>.Instance.Player.Archetypes, battleButton, chooseTeamLayout);

			// Any hero bought on an earlier visit is dropped, so it must be bought again.
			ExtraArchetype = null;
			// Only the donor's first archetype is offered. It starts greyed out, and old click
			// listeners are removed before a new one is added, so repeated visits do not stack
			// purchase handlers.
			if(donatedArchetypeUI != null && Singleton<GuildWarController>.Instance.Donor != null && Singleton<GuildWarController>.Instance.Donor.Archetypes.Count > 0)
			{
				donatedArchetypeUI.teamItem.SetArchetype(Singleton<GuildWarController>.Instance.Donor.Archetypes[0]);

				donatedArchetypeUI.donor.text = string.Format("GW_GUILDMATE_HERO".Localise(), new string[] { Singleton<GuildWarController>.Instance.Donor.PlayerName});

				donatedArchetypeUI.GetComponentInChildren<UIDesaturate>().SetDesaturation(1f);
				donatedArchetypeUI.button.GetComponent<Button>().onClick.RemoveAllListeners();

				ExtraArchetype = null;

				donatedArchetypeUI.button.gameObject.SetActive(true);
				donatedArchetypeUI.button.GetComponent<Button>().onClick.AddListener(() =>
					{
						//if they don't have enough battle keys then reject this
						if (Singleton<Session>.Instance.Player.BattleKeys < Singleton<GuildWarController>.Instance.battleKeyCost + Singleton<GuildWarController>.Instance.useDonatedArchetypeKeyCost)
						{
							Singleton<GuildWarUI>.Instance.HandleBuyingBattleKeys();
						}
						else
						{
							donatedArchetypeUI.GetComponentInChildren<UIDesaturate>().SetDesaturation(0f);
							donatedArchetypeUI.button.gameObject.SetActive(false);

							ExtraArchetype = Singleton<GuildWarController>.Instance.Donor.Archetypes[0];
						}
				});
			}

			//guild wars specifics
			if(gameMode == DungeonFlow.EGameMode.GuildWarBattle)
			{
				GuildWarEvent gw_event = Singleton<GuildWarController>.Instance.ActiveGuildWarEvent;

				//set up the brag description
				if(gw_event.eventBrag != null)
					bragObjectiveText.text = gw_event.eventBrag.Description;

				//set up element attack boost
				battlegroundEffectText.text = string.Format(("GW_BATTLEGROUND_" + gw_event.eventElement.ToString().ToUpper()).Localise(), new string[] { gw_event.elementBuff.ToString(), });
				battlegroundEffectIcon.sprite = Singleton<CardManager>.Instance.GetElementIcon(gw_event.eventElement);
			}
		}
	}

	/// <summary>
	/// Destroys the current buttons, scrolls the list back to the top, and adds one button per
	/// member except the local player. The prefab depends on gameMode. In any mode other than guild
	/// duel or guild war battle, no buttons are created. Scores are applied only in guild war
	/// battles, and only for members with an entry in the scores dictionary.
	/// </summary>
	public void RebuildDuelMemberList(List<GuildMember> members, Dictionary<string, GuildWar.GuildWarGuildMemberScore> scores = null)
	{
		foreach(Transform child in guildMembersList)
		{
			// Unity's Destroy takes effect at the end of the frame, so the old children are still
			// present while new ones are added.
			Destroy(child.gameObject);
		}
		guildMembersList.anchoredPosition = Vector2.zero;

		//create the list based on guild members
		for(int i = 0; i < members.Count; ++i)
		{
			GuildMember gm = members[i];

			//don't add current player
			if(gm.playerId == Singleton<Session>.Instance.PlayerId)
				continue;

			GameObject member_button = null;
			GuildMemberInfoBase member_button_component = null;
			if(gameMode == DungeonFlow.EGameMode.GuildDuel)
			{
				member_button = Instantiate(guildDuelMemberButtonPrefab);
				member_button_component = member_button.GetComponent<GuildDuelMemberButton>();
			}
			else if(gameMode == DungeonFlow.EGameMode.GuildWarBattle)
			{
				member_button = Instantiate(guildWarBattleMemberButtonPrefab);
				member_button_component = member_button.GetComponent<GuildWarBattleMemberButton>();

				GuildWarBattleMemberButton gw_bmb = member_button_component as GuildWarBattleMemberButton;
				if(scores != null && scores.ContainsKey(gm.playerId))
					gw_bmb.SetUpScores(scores[gm.playerId]);
			}

			if(member_button != null &&
			   member_button_component != null) 
			{
				//add to list
				member_button.transform.SetParent(guildMembersList, false);
				//set name boards and call back
				member_button_component.GuildMember = gm;
			}
		}
	}

	/// <summary>
	/// Moves to the ChooseTeam state and replaces any earlier opponent card with a new one built
	/// from the Pit opponent prefab. Its select, points and battle controls are hidden and its
	/// refresh button is shown. Tapping either hero card cycles that opponent hero. The opponent's
	/// current heroes are copied into GuildController, and the team rating is refreshed.
	/// </summary>
	public void ChooseTeam()
	{
		_SM.SendEvent("ChooseTeam");

		//reset any pre-existing selected opponent
		PitOpponentUI[] currentUI = selectedOpponentContainer.GetComponentsInChildren<PitOpponentUI>();
		foreach(PitOpponentUI go in currentUI)
		{
			Destroy(go.gameObject);
		}

		//use the pit opponent ui prefab to instantiate our opponent
		PitOpponentUI pit_opponent_ui_obj = Instantiate(Singleton<Pit>.Instance.opponentPrefab);
		PitOpponentUI pit_opponent_ui_component = pit_opponent_ui_obj.GetComponent<PitOpponentUI>();
		pit_opponent_ui_component.transform.SetParent(selectedOpponentContainer.transform, false);
		pit_opponent_ui_component.Opponent = Singleton<GuildController>.Instance.opponentPlayer;
		pit_opponent_ui_component.selectButton.SetActive(false);
		pit_opponent_ui_component.pointsContainer.SetActive(false);
		pit_opponent_ui_component.refreshButton.SetActive(true);
		pit_opponent_ui_component.refreshButton.GetComponent<Button>().onClick.AddListener(() => {RefreshOpponentTeam(); });
		pit_opponent_ui_component.battleButton.gameObject.SetActive(false);

		HeroCollectionItem hero_card = pit_opponent_ui_component.Hero1Parent.GetComponentInChildren<HeroCollectionItem>();
		if(hero_card != null && hero_card.GetComponent<Button>() != null)
		{
			hero_card.GetComponent<Button>().onClick.AddListener(CycleArchetype1);
		}
		hero_card = pit_opponent_ui_component.Hero2Parent.GetComponentInChildren<HeroCollectionItem>();
		if(hero_card != null && hero_card.GetComponent<Button>() != null)
		{
			hero_card.GetComponent<Button>().onClick.AddListener(CycleArchetype2);
		}

		//update guild controller's opponent structure
		Singleton<GuildController>.Instance.opponentArchetype1 = pit_opponent_ui_component.Archetype1;
		Singleton<GuildController>.Instance.opponentArchetype2 = pit_opponent_ui_component.Archetype2;

		Singleton<FrontEnd>.Instance.teamOrderWindow.RefreshRating();
	}

	/// <summary>
	/// Cycles the opponent's first hero on the card, stores the new hero in GuildController and
	/// refreshes the rating. If no opponent card exists, only the rating is refreshed.
	/// CycleArchetype2 does the same for the second hero.
	/// </summary>
	void CycleArchetype1()
	{
		PitOpponentUI opponent = selectedOpponentContainer.GetComponentInChildren<PitOpponentUI>();

		if(opponent)
		{
			opponent.CycleArchetype1();
			Singleton<GuildController>.Instance.opponentArchetype1 = opponent.Archetype1;
		}

		Singleton<FrontEnd>.Instance.teamOrderWindow.RefreshRating();
	}
	void CycleArchetype2()
	{
		PitOpponentUI opponent = selectedOpponentContainer.GetComponentInChildren<PitOpponentUI>();

		if(opponent)
		{
			opponent.CycleArchetype2();
			Singleton<GuildController>.Instance.opponentArchetype2 = opponent.Archetype2;

		}

		Singleton<FrontEnd>.Instance.teamOrderWindow.RefreshRating();
	}

	/// <summary>
	/// Rerolls both opponent heroes on the card and copies them to GuildController so the battle
	/// uses what is shown.
	/// </summary>
	public void RefreshOpponentTeam()
	{
		PitOpponentUI opponent = selectedOpponentContainer.GetComponentInChildren<PitOpponentUI>();

		if(opponent)
		{
			opponent.RefreshArchetypes();
			Singleton<GuildController>.Instance.opponentArchetype1 = opponent.Archetype1;
			Singleton<GuildController>.Instance.opponentArchetype2 = opponent.Archetype2;
		}

		Singleton<FrontEnd>.Instance.teamOrderWindow.RefreshRating();
	}

	/// <summary>
	/// Starts the battle once the team order window reports a complete team. It copies the scene,
	/// mode and dungeon into DungeonFlow, then builds both teams. The opponent gets exactly the two
	/// chosen heroes. The player gets the selected team, plus the bought donated hero in guild war
	/// battles. The UI then switches to the dungeon view before the dungeon starts.
	/// </summary>
	public void EnterBattle()
	{
		//check team is valid, this disallows NTM=NTM
		if(!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
		{
			Singleton<MessageBoxManager>.Instance.Enqueue("DC_TEAM_INCOMPLETE".Localise(), true, new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
			return;
		}

		//load dungeon
		Singleton<DungeonFlow>.Instance.SceneName = sceneName;
		Singleton<DungeonFlow>.Instance.GameMode = gameMode;
		Singleton<DungeonFlow>.Instance.Dungeon = dungeon;

		//set up and defending players
		Singleton<DungeonFlow>.Instance.OpponentTeam.Initialise(partySize);
		Singleton<DungeonFlow>.Instance.OpponentTeam.player = Singleton<GuildController>.Instance.opponentPlayer.player;
		Singleton<DungeonFlow>.Instance.OpponentTeam.AddTeamMember(Singleton<GuildController>.Instance.opponentArchetype1, false);
		Singleton<DungeonFlow>.Instance.OpponentTeam.AddTeamMember(Singleton<GuildController>.Instance.opponentArchetype2, false);

		Singleton<DungeonFlow>.Instance.PlayerTeam.Initialise(partySize);
		foreach(TeamOrderWindow.TeamMember tm in Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam)
		{
			if(gameMode == DungeonFlow.EGameMode.GuildWarBattle)
				Singleton<BragManager>.Instance.OnArchetypeChosen(tm.Archetype);

			Singleton<DungeonFlow>.Instance.PlayerTeam.AddTeamMember(tm.Archetype, false);
		}

		// The donated hero is added after the selected team, so the team can hold one more member
		// than the team order window allows.
		if (gameMode == DungeonFlow.EGameMode.GuildWarBattle && ExtraArchetype != null) {
			Singleton<DungeonFlow>.Instance.PlayerTeam.AddTeamMember(ExtraArchetype, false);
		}

		//transition to dungeon UI
		Singleton<FrontEnd>.Instance.StartDungeonCrawl();

		//start the dungeon
		Singleton<DungeonFlow>.Instance.StartDungeon();

		// The brag and analytics hooks run only after the dungeon has started, and only in guild
		// war battles.
		if(gameMode == DungeonFlow.EGameMode.GuildWarBattle)
			Singleton<BragManager>.Instance.OnBattleBegin();

		if(gameMode == DungeonFlow.EGameMode.GuildWarBattle)
			Analytics.OnGuildWarBattleStart();
	}
}
