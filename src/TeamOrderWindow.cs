/*
 * Lets the player fill a fixed number of ordered team slots with heroes before a battle, with
 * rules that change by game mode. Show filters the offered heroes, then Initialise rebuilds the
 * collection and slot widgets and restores a saved order. Every edit ends in UpdateTeamList, which
 * redraws the slots and greys out heroes that cannot be picked. Two parallel slot lists are kept:
 * SelectedTeam holds the committed team, and PreviewTeam holds a working copy while a drag is in
 * progress. Setting DraggingTeamMember seeds the copy, the drop, swap and make-space calls edit
 * it, and CommitPreviewTeam writes it back. Update and LateUpdate drive the Enter Battle button,
 * cooldown overlays and panel visibility every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Onboarding;
using UnityEngine;
using UnityEngine.UI;

public partial class TeamOrderWindow : MonoBehaviour
{
	[Serializable]
	public partial class TeamMember
	{
		/// <summary>
		/// Wraps one archetype so that a slot is either null (empty) or a member. A new wrapper is
		/// made on each placement, so membership checks compare the wrapped archetype, not the
		/// wrapper.
		/// </summary>
		public TeamMember(Archetype archetype)
		{
			Archetype = archetype;
		}

		public Archetype Archetype;
	}

	/// <summary>
	/// The heroes the player may pick from, the team as chosen (one entry per slot, null for an
	/// empty slot), and the team as it would be after the drag in progress.
	/// </summary>
	public List<Archetype> Archetypes { get; private set; } = new List<Archetype>();
	/// <summary>
	/// Initialise sizes both lists to the slot count, filled with nulls. All later code replaces
	/// entries by slot index and never adds or removes them.
	/// </summary>
	public List<TeamMember> SelectedTeam { get; private set; } = new List<TeamMember>();
	public List<Archetype> PreviewTeam { get; private set; } = new List<Archetype>();
	/// <summary>
	/// Set while a team member is being dragged, so no second one can be picked up.
	/// </summary>
	public bool PreventDraggingTeamMember { get; set; }

	public GameObject CollectionPanel;
	public GameObject CollectionList;
	public GameObject CollectionItemPrefab;
	public Button toggleShowCollectionButton;
	public Text collectionButtonText;
	public GameObject collectionButtonUpArrow;
	public GameObject collectionButtonDownArrow;
	public GameObject elementWheel;

	public GameObject TeamList;
	public GameObject TeamItemPrefab;
	public ScrollRect TeamScroll;
	public RectTransform TeamRect;
	public RectTransform MaskRect;
	public RectTransform FooterRect;
	public Button EditTeamButton;
	public GameObject InfoPanel;
	public Text InfoText;

	/// <summary>
	/// Built in Start from object/predicate pairs; LateUpdate calls its Update every frame.
	/// </summary>
	private ActivationController Activation;
	private List<HeroCollectionItem> CollectionItems = new List<HeroCollectionItem>();
	private List<NewHeroTeamItem> TeamItems = new List<NewHeroTeamItem>();
	private Button EnterBattleButton;
	/// <summary>
	/// Set by Show; most placement, cooldown and display rules branch on it.
	/// </summary>
	private DungeonFlow.EGameMode gameMode;
	private Quest quest;
	private Quest.PartyRequirement Restriction;
	private Archetype ArchetypeRestriction;
	private List<Card.ECardElement> ElementRestrictions = new List<Card.ECardElement>();
	/// <summary>
	/// Non-null while a hero is being dragged. In that state slot views and slot edits use
	/// PreviewTeam instead of SelectedTeam.
	/// </summary>
	private Archetype draggingTeamMember;
	/// <summary>
	/// -1 means no minimum, so HasMinimumTeam requires every slot filled. Initialise resets it, so
	/// SetMinTeamSize only sticks if it is called after Show.
	/// </summary>
	private int minTeamSize = -1;
	/// <summary>
	/// Set in Show when a catacombs attempt is already under way and its heroes are loaded into the
	/// slots.
	/// </summary>
	private bool TeamLocked;
	private bool displaying;
	private bool showCollection;

	/// <summary>
	/// Reads false while the arena leaderboard is showing, even though the window is still open;
	/// IsOpen returns this value.
	/// </summary>
	public bool Displaying
	{
		get
		{
			if (Singleton<PitUI>.Instance && Singleton<PitUI>.Instance.showLeaderboard)
			{
				return false;
			}
			return displaying;
		}
	}

	public DungeonFlow.EGameMode GameMode => gameMode;

	private bool EditingTeam { get; set; }

	/// <summary>
	/// True while the arena UI state machine is choosing an opponent or matchmaking. In that state
	/// the collection opens only through the toggle button, and the team mask is hidden.
	/// </summary>
	public bool PreviewMode
	{
		get
		{
			if (Singleton<PitUI>.Instance && (Singleton<PitUI>.Instance.SM.CurrentState == "ChooseOpponent" || Singleton<PitUI>.Instance.SM.CurrentState == "MatchMaking"))
			{
				return true;
			}
			return false;
		}
	}

	/// <summary>
	/// The up and down arrows follow this flag through their activation predicates, so only the
	/// label is set here.
	/// </summary>
	public void ToggleShowCollection()
	{
		showCollection = !showCollection;
		collectionButtonText.text = (showCollection ? "MB_CLOSE".Localise() : "FE_SHOW_HEROES".Localise());
	}

	/// <summary>
	/// On the iPhoneX flag, the collection list is raised 10 units. The rest registers the
	/// visibility rule for each panel and button.
	/// </summary>
	private void Start()
	{
		if (Singleton<Session>.Instance.iPhoneX)
		{
			CollectionList.GetComponent<Transform>().position = new Vector3(CollectionList.GetComponent<Transform>().position.x, CollectionList.GetComponent<Transform>().position.y + 10f, CollectionList.GetComponent<Transform>().position.z);
		}
		Activation = new ActivationController();
		Activation.Add(EditTeamButton.gameObject, () => AllowEditingTeam() && !EditingTeam);
		Activation.Add(InfoPanel.gameObject, () => AllowEditingTeam() && EditingTeam);
		if (CollectionPanel)
		{
			Activation.Add(CollectionPanel.gameObject, () => IsHeroCollectionActive());
		}
		Activation.Add(toggleShowCollectionButton.gameObject, () => PreviewMode);
		Activation.Add(collectionButtonUpArrow, () => !showCollection);
		Activation.Add(collectionButtonDownArrow, () => showCollection);
		Activation.Add(MaskRect.gameObject, () => !PreviewMode);
		// Clearing the listeners first leaves the edit toggle as the button's only handler.
		EditTeamButton.onClick.RemoveAllListeners();
		EditTeamButton.onClick.AddListener(delegate
		{
			EditingTeam = !EditingTeam;
		});
	}

	/// <summary>
	/// Does not redraw; the restriction takes effect at the next UpdateTeamList.
	/// </summary>
	public void ClearPartyRestriction()
	{
		Restriction = Quest.PartyRequirement.None;
		ElementRestrictions = new List<Card.ECardElement>();
	}

	public void SetPartyRestriction(Quest.PartyRequirement restriction, Archetype archetypeRestriction)
	{
		Restriction = restriction;
		ArchetypeRestriction = archetypeRestriction;
		UpdateTeamList();
	}

	public void SetPartyRestriction(Quest.PartyRequirement restriction, Card.ECardElement elementRestrictions)
	{
		Restriction = restriction;
		ElementRestrictions = new List<Card.ECardElement>
		{
			elementRestrictions
		};
		UpdateTeamList();
	}

	public void SetPartyRestriction(Quest.PartyRequirement restriction, List<Card.ECardElement> elementRestrictions)
	{
		Restriction = restriction;
		ElementRestrictions = elementRestrictions;
		UpdateTeamList();
	}

	/// <summary>
	/// For element restrictions, the hero must have every required element. With restrictions
	/// {Fire, Water} and a hero with only {Fire}, the intersection holds one element, not two, so
	/// the hero fails. A null hero fails, and so does any requirement kind not listed here.
	/// </summary>
	private bool DoesArchetypeSatisfyCurrentRestriction(Archetype archetype)
	{
		if (archetype != null)
		{
			switch (Restriction)
			{
			case Quest.PartyRequirement.None:
				return true;
			case Quest.PartyRequirement.ArchetypeElement:
				return ElementRestrictions.Intersect(archetype.elements).Count() == ElementRestrictions.Count;
			case Quest.PartyRequirement.SpecificArchetype:
				return archetype.archetypeName == ArchetypeRestriction.archetypeName;
			}
		}
		return false;
	}

	/// <summary>
	/// In the main dungeon, a lone hero in a single slot has nothing to choose, so the collection
	/// stays hidden.
	/// </summary>
	private bool IsHeroCollectionActive()
	{
		if (!AllowEditingTeam())
		{
			return false;
		}
		if (gameMode == DungeonFlow.EGameMode.MainDungeon && SelectedTeam != null && SelectedTeam.Count == 1 && Archetypes.Count == 1)
		{
			return false;
		}
		return true;
	}

	private bool ShouldShowHeroCollection()
	{
		if (PreviewMode)
		{
			return showCollection;
		}
		return EditingTeam;
	}

	/// <summary>
	/// The main dungeon forbids edits when only one hero is offered or while the first dungeon
	/// sequence is selected. Catacombs forbids edits during an attempt. Every other mode allows
	/// them. Initialise uses this to decide whether to add drag handlers.
	/// </summary>
	private bool AllowEditingTeam()
	{
		if (gameMode == DungeonFlow.EGameMode.MainDungeon)
		{
			if (Archetypes.Count == 1)
			{
				return false;
			}
			if (Singleton<FrontEnd>.Instance.dungeonsUI && Singleton<FrontEnd>.Instance.dungeonsUI.DungeonSequence && Singleton<FrontEnd>.Instance.dungeonsUI.DungeonSequence.Id == Singleton<DungeonManager>.Instance.dungeonSequences[0].Id)
			{
				return false;
			}
			return true;
		}
		return gameMode != DungeonFlow.EGameMode.Catacombs || Singleton<Catacombs>.Instance.CurrentAttempt == null;
	}

	/// <summary>
	/// Archetypes must be filled before Initialise, which builds one collection item per entry. The
	/// catacombs and auto-fill steps must come after it, because it replaces the slot lists.
	/// Archetypes follows the ArchetypeManager order, not the order of the passed list.
	/// </summary>
	public void Show(DungeonFlow.EGameMode game_mode, int max_team_size, List<Archetype> archetypes, Button enter_battle_button, RectTransform layout_transform)
	{
		Debug.Log("Showing TeamOrderWindow");
		if (gameMode == DungeonFlow.EGameMode.Pit)
		{
			showCollection = false;
		}
		CollectionPanel.GetComponent<UIShowHide>().SetInHiddenPos();
		elementWheel.GetComponent<UIShowHide>().SetInHiddenPos();
		TeamLocked = false;
		displaying = true;
		gameMode = game_mode;
		// With no quest, the team always satisfies quest requirements, so this assignment leaves
		// the slots alone.
		Quest = null;
		Archetypes.Clear();
		foreach (Archetype global_archetype in Singleton<ArchetypeManager>.Instance.archetypes)
		{
			Archetype archetype = archetypes.Find((Archetype x) => x.Id == global_archetype.Id);
			if (archetype != null)
			{
				Archetypes.Add(archetype);
			}
		}
		Initialise(max_team_size);
		EnterBattleButton = enter_battle_button;
		InfoText.text = "TAP_TO_ADD_TO_TEAM".Localise();
		if (game_mode == DungeonFlow.EGameMode.Catacombs && Singleton<Catacombs>.Instance.CurrentAttempt != null)
		{
			TeamLocked = true;
			foreach (Archetype attemptArchetype in Singleton<Catacombs>.Instance.CurrentAttempt.archetypes)
			{
				AddArchetypeToTeam(attemptArchetype);
			}
		}
		// Auto-fill happens only when the main dungeon offers exactly as many heroes as slots,
		// either one and one or two and two.
		if (gameMode == DungeonFlow.EGameMode.MainDungeon)
		{
			if (max_team_size == 1 && Archetypes.Count == 1)
			{
				AddArchetypeToTeam(archetypes[0]);
			}
			else if (max_team_size == 2 && Archetypes.Count == 2)
			{
				for (int i = 0; i < Archetypes.Count; i++)
				{
					if (!IsInTeam(archetypes[i]))
					{
						AddArchetypeToTeam(archetypes[i]);
					}
				}
			}
		}
		// Editing starts on when a slot is empty or there are more heroes than slots. For example,
		// 3 heroes for 2 filled slots still opens editing.
		EditingTeam = !HasCompleteTeam() || archetypes.Count > max_team_size;
		// The mask takes the size and position of the caller's layout rect, and the scroll view
		// takes its width.
		MaskRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, layout_transform.rect.width);
		MaskRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, layout_transform.rect.height);
		MaskRect.position = layout_transform.position;
		RectTransform rectTransform = TeamScroll.transform as RectTransform;
		if (rectTransform)
		{
			rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, layout_transform.rect.width);
		}
	}

	/// <summary>
	/// When doMask is false, the footer is reparented under this window's own RectTransform before
	/// it takes the layout rect's size and position.
	/// </summary>
	public void SetFooterRectLayout(RectTransform footerRectLayout, bool doMask)
	{
		if (!doMask)
		{
			FooterRect.SetParent(this.GetComponent<RectTransform>());
		}
		FooterRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, footerRectLayout.rect.width);
		FooterRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, footerRectLayout.rect.height);
		FooterRect.position = footerRectLayout.position;
	}

	/// <summary>
	/// Rebuilds the team layout and snaps its x position back to 0. Deactivating and reactivating
	/// the scroll view re-runs OnDisable and OnEnable on its components.
	/// </summary>
	public void OnEnable()
	{
		if (TeamScroll && TeamRect)
		{
			RectTransform rectTransform = MaskRect.transform as RectTransform;
			if (rectTransform)
			{
				LayoutRebuilder.ForceRebuildLayoutImmediate(TeamRect);
				Vector3 localPosition = TeamRect.transform.localPosition;
				localPosition.x = 0f;
				TeamRect.transform.localPosition = localPosition;
			}
		}
		TeamScroll.gameObject.SetActive(false);
		TeamScroll.gameObject.SetActive(true);
	}

	/// <summary>
	/// Only clears the display flag and stops the battle button pulse; the widgets and team stay as
	/// they are.
	/// </summary>
	public void Close()
	{
		displaying = false;
		if (EnterBattleButton)
		{
			UIPulse pulse = EnterBattleButton.GetComponent<UIPulse>();
			if (pulse != null)
			{
				pulse.Remove();
			}
		}
	}

	public bool IsOpen()
	{
		return Displaying;
	}

	/// <summary>
	/// The main dungeon returns the dungeon's own element list rather than a new one. The arena and
	/// guild modes fill a new list through their controllers. Any other mode, or a missing dungeon
	/// or singleton, yields an empty list.
	/// </summary>
	private List<Card.ECardElement> GetOpponentElements()
	{
		List<Card.ECardElement> opponentElements = new List<Card.ECardElement>();
		if (gameMode == DungeonFlow.EGameMode.MainDungeon)
		{
			if (Singleton<FrontEnd>.Instance.dungeonsUI.Dungeon)
			{
				return Singleton<FrontEnd>.Instance.dungeonsUI.Dungeon.EnemyElements;
			}
		}
		else if (gameMode == DungeonFlow.EGameMode.Pit)
		{
			if (Singleton<PitUI>.Instance)
			{
				Singleton<PitUI>.Instance.GetOpponentElements(ref opponentElements);
			}
		}
		else if (gameMode == DungeonFlow.EGameMode.GuildDuel || gameMode == DungeonFlow.EGameMode.GuildWarBattle)
		{
			if (Singleton<GuildController>.Instance)
			{
				Singleton<GuildController>.Instance.GetOpponentElements(ref opponentElements);
			}
		}
		return opponentElements;
	}

	/// <summary>
	/// Old widgets are destroyed and new ones made: one collection item per offered hero, in
	/// Archetypes order, and one slot item per team slot. Drag handlers are added only where
	/// editing is allowed.
	/// </summary>
	private void Initialise(int max_team_size)
	{
		minTeamSize = -1;
		CollectionItems = new List<HeroCollectionItem>();
		TeamItems = new List<NewHeroTeamItem>();
		SelectedTeam = new List<TeamMember>();
		PreviewTeam = new List<Archetype>();
		for (int i = 0; i < max_team_size; i++)
		{
			SelectedTeam.Add(null);
			PreviewTeam.Add(null);
		}
		foreach (Transform collectionChild in CollectionList.transform)
		{
			UnityEngine.Object.Destroy(collectionChild.gameObject);
		}
		foreach (Transform teamChild in TeamList.transform)
		{
			UnityEngine.Object.Destroy(teamChild.gameObject);
		}
		for (int j = 0; j < Archetypes.Count; j++)
		{
			GameObject collectionItemObject = UnityEngine.Object.Instantiate(CollectionItemPrefab);
			collectionItemObject.transform.SetParent(CollectionList.transform, false);
			HeroCollectionItem heroCollectionItem = collectionItemObject.GetComponent<HeroCollectionItem>();
			heroCollectionItem.Archetype = Archetypes[j];
			CollectionItems.Add(heroCollectionItem);
			List<Card.ECardElement> opponentElements = GetOpponentElements();
			heroCollectionItem.RateAgainstElements(opponentElements);
			heroCollectionItem.Icon.sprite = Archetypes[j].archetypeIcon;
			if (AllowEditingTeam())
			{
				heroCollectionItem.gameObject.AddComponent<HeroTeamMemberDragDrop>();
			}
		}
		for (int k = 0; k < max_team_size; k++)
		{
			GameObject teamItemObject = UnityEngine.Object.Instantiate(TeamItemPrefab);
			teamItemObject.transform.SetParent(TeamList.transform, false);
			NewHeroTeamItem teamItem = teamItemObject.GetComponent<NewHeroTeamItem>();
			if (AllowEditingTeam())
			{
				teamItem.HeroDetails.gameObject.AddComponent<HeroTeamMemberDragDrop>();
			}
			teamItem.Index = k;
			TeamItems.Add(teamItem);
			// In catacombs, each slot shows a health bar in place of level info, but only when all
			// three objects are assigned.
			if (gameMode == DungeonFlow.EGameMode.Catacombs && teamItem.HeroDetails.levelGroup != null && teamItem.HeroDetails.levelBarParent != null && teamItem.HeroDetails.healthBarParent != null)
			{
				teamItem.HeroDetails.levelGroup.SetActive(false);
				teamItem.HeroDetails.levelBarParent.SetActive(false);
				teamItem.HeroDetails.healthBarParent.SetActive(true);
			}
		}
		// Restores the saved order for this mode, except in the arena. Entries beyond the slot
		// count are ignored, so saved [A, null, B] with 2 slots gives [A, empty].
		int slotIndex = 0;
		if (GameMode != DungeonFlow.EGameMode.Pit && Singleton<Session>.Instance.Player.TeamOrders.ContainsKey(GameMode) && Singleton<Session>.Instance.Player.TeamOrders[GameMode] != null)
		{
			foreach (Archetype savedArchetype in Singleton<Session>.Instance.Player.TeamOrders[GameMode])
			{
				if (slotIndex < max_team_size)
				{
					SelectedTeam[slotIndex] = savedArchetype != null ? new TeamMember(savedArchetype) : null;
					slotIndex++;
				}
			}
		}
		UpdateTeamList();
	}

	public void SetMinTeamSize(int minTeamSize)
	{
		this.minTeamSize = minTeamSize;
	}

	/// <summary>
	/// Re-rates every collection item against the current opponent elements, fetched again for each
	/// item.
	/// </summary>
	public void RefreshRating()
	{
		HeroCollectionItem[] heroItems = CollectionList.GetComponentsInChildren<HeroCollectionItem>();
		foreach (HeroCollectionItem heroCollectionItem in heroItems)
		{
			heroCollectionItem.RateAgainstElements(GetOpponentElements());
		}
	}

	/// <summary>
	/// Compares archetype references in SelectedTeam only; a drag preview is not consulted.
	/// </summary>
	public bool IsInTeam(Archetype archetype)
	{
		foreach (TeamMember teamMember in SelectedTeam)
		{
			if (teamMember != null && teamMember.Archetype == archetype)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Returns -1 when the hero is in no slot.
	/// </summary>
	public int GetTeamIndex(Archetype archetype)
	{
		for (int i = 0; i < SelectedTeam.Count; i++)
		{
			if (SelectedTeam[i] != null && SelectedTeam[i].Archetype == archetype)
			{
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// Slots are drawn from PreviewTeam during a drag, otherwise from SelectedTeam. BountiesUI's
	/// archetype set is cleared and rebuilt from the heroes drawn.
	/// </summary>
	private void UpdateTeamList()
	{
		Singleton<BountiesUI>.Instance.ClearArchetypes();
		for (int i = 0; i < TeamItems.Count; i++)
		{
			if (draggingTeamMember)
			{
				SetUpTeamItem(TeamItems[i], PreviewTeam[i]);
			}
			else if (SelectedTeam[i] != null)
			{
				SetUpTeamItem(TeamItems[i], SelectedTeam[i].Archetype);
			}
			else
			{
				SetUpTeamItem(TeamItems[i], null);
			}
			Archetype archetype = TeamItems[i].Archetype;
			if ((archetype != null) && !Singleton<BountiesUI>.Instance.IsArchetypeInTeam(archetype))
			{
				Singleton<BountiesUI>.Instance.HandleArchetypeAdded(archetype);
			}
		}
		// CollectionItems was built in the same order as Archetypes, so index j refers to the same
		// hero in both. A hero is greyed out and made non-interactive when it is already placed,
		// fails the party restriction, or the team has no quest-qualifying member and this hero
		// does not qualify either. For example, if a quest needs Fire and no Fire hero is placed,
		// only Fire heroes stay enabled.
		for (int j = 0; j < Archetypes.Count; j++)
		{
			Button collectionButton = CollectionItems[j].GetComponent<Button>();
			bool alreadyPlaced = false;
			if (draggingTeamMember)
			{
				if (Archetypes[j] == draggingTeamMember || PreviewTeam.Contains(Archetypes[j]))
				{
					alreadyPlaced = true;
				}
			}
			else
			{
				alreadyPlaced = IsInTeam(Archetypes[j]);
			}
			if (alreadyPlaced || !DoesArchetypeSatisfyCurrentRestriction(Archetypes[j]) || (!DoesTeamSatisfyQuestRequirements() && !DoesArchetypeSatisfyQuestRequirements(Archetypes[j])))
			{
				UIDesaturate desaturate = CollectionItems[j].GetComponent<UIDesaturate>();
				if (desaturate)
				{
					desaturate.SetDesaturation(1f);
				}
				collectionButton.interactable = false;
			}
			else
			{
				UIDesaturate desaturate = CollectionItems[j].GetComponent<UIDesaturate>();
				if (desaturate)
				{
					desaturate.SetDesaturation(0f);
				}
				if (TeamLocked)
				{
					collectionButton.interactable = true;
				}
				else
				{
					collectionButton.interactable = true;
				}
			}
		}
		if (!HasMinimumTeam())
		{
			InfoText.text = "TAP_TO_ADD_TO_TEAM".Localise();
		}
		else
		{
			InfoText.text = "TEAM_READY_FOR_BATTLE".Localise();
		}
	}

	/// <summary>
	/// Listeners are removed before they are added, so redrawing the same slot many times keeps one
	/// handler per button. While the matching onboarding step is active, the button is greyed out
	/// and disabled instead.
	/// </summary>
	private void SetUpTeamItem(NewHeroTeamItem teamItem, Archetype team_member)
	{
		if (team_member != null)
		{
			teamItem.SetArchetype(team_member);
			List<Card.ECardElement> opponentElements = GetOpponentElements();
			teamItem.RateAgainstElements(opponentElements);
			teamItem.EditDeckButton.onClick.RemoveAllListeners();
			if (Singleton<OnboardingManager>.Instance.GetStep<UpgradeCard>() == null)
			{
				teamItem.EditDeckButton.onClick.AddListener(delegate
				{
					EditDeck(team_member);
				});
			}
			else
			{
				UIDesaturate editDeckDesaturate = teamItem.EditDeckButton.gameObject.AddComponent<UIDesaturate>();
				editDeckDesaturate.SetDesaturation(1f);
				teamItem.EditDeckButton.interactable = false;
			}
			teamItem.HeroDetailsButton.onClick.RemoveAllListeners();
			if (Singleton<OnboardingManager>.Instance.GetStep<UnlockTrait>() == null)
			{
				teamItem.HeroDetailsButton.onClick.AddListener(delegate
				{
					EditHero(team_member);
				});
			}
			else
			{
				UIDesaturate heroDetailsButtonDesaturate = teamItem.HeroDetailsButton.gameObject.AddComponent<UIDesaturate>();
				heroDetailsButtonDesaturate.SetDesaturation(1f);
				teamItem.HeroDetailsButton.interactable = false;
			}
			// The rest applies only in catacombs when the slot has a health bar.
			if (!(teamItem.HeroDetails.healthBar != null) || !(Singleton<Catacombs>.Instance != null) || gameMode != DungeonFlow.EGameMode.Catacombs)
			{
				return;
			}
			Debug.Log(string.Concat(team_member, " ", Singleton<Catacombs>.Instance.GetHealth(team_member)));
			// Fill is current health over full health, for example 30 of 120 gives 0.25. At 0 the
			// hero details are greyed out.
			teamItem.HeroDetails.healthBar.fillAmount = (float)Singleton<Catacombs>.Instance.GetHealth(team_member) / (float)team_member.Health;
			UIDesaturate heroDetailsDesaturate = teamItem.HeroDetails.GetComponent<UIDesaturate>();
			if (heroDetailsDesaturate != null)
			{
				if (teamItem.HeroDetails.healthBar.fillAmount <= 0f)
				{
					heroDetailsDesaturate.SetDesaturation(1f);
				}
				else
				{
					heroDetailsDesaturate.SetDesaturation(0f);
				}
			}
		}
		else
		{
			teamItem.SetArchetype(null);
		}
	}

	/// <summary>
	/// The cooldown is in seconds, so 3725 formats as 01:02:05. The mode is the window's: the arena's
	/// heroes are picked before DungeonFlow enters the arena.
	/// </summary>
	public static string GetArchetypeCooldownString(Archetype a)
	{
		TimeSpan timeSpan = new TimeSpan(0, 0, (Singleton<FrontEnd>.Instance.teamOrderWindow.GameMode != DungeonFlow.EGameMode.Pit) ? Singleton<BossLairManager>.Instance.GetArchetypeCooldownSeconds(a) : Singleton<Pit>.Instance.GetArchetypeCooldown(a));
		return string.Format("HC_COOLDOWN".Localise(), a.archetypeName.Localise(), timeSpan);
	}

	/// <summary>
	/// Tries only the first empty slot. If the hero is not valid there, the method stops without
	/// trying later slots, and a full team leaves nothing changed.
	/// </summary>
	public void AddArchetypeToTeam(Archetype archetype)
	{
		for (int i = 0; i < SelectedTeam.Count; i++)
		{
			if (SelectedTeam[i] == null)
			{
				if (!IsAchetypeValidInSlot(i, archetype))
				{
					break;
				}
				Singleton<OnboardingManager>.Instance.SendEvent("AddTeamMember");
				SelectedTeam[i] = new TeamMember(archetype);
				UpdateTeamList();
				break;
			}
		}
	}

	/// <summary>
	/// The onboarding event is sent once validity passes, before the slot is checked. An occupied
	/// slot is left unchanged but the list is still redrawn.
	/// </summary>
	public void DropArchetypeIntoTeamSlot(int slot, Archetype archetype)
	{
		Debug.Log("Archetype dropped");
		if (IsAchetypeValidInSlot(slot, archetype))
		{
			Singleton<OnboardingManager>.Instance.SendEvent("AddTeamMember");
			if (draggingTeamMember)
			{
				if (PreviewTeam[slot] == null)
				{
					PreviewTeam[slot] = archetype;
				}
			}
			else if (SelectedTeam[slot] == null)
			{
				SelectedTeam[slot] = new TeamMember(archetype);
			}
			UpdateTeamList();
		}
	}

	/// <summary>
	/// Besides returning a result, a rejection can open UI. The arena queues a cooldown message
	/// whose predicate becomes true once the cooldown reaches 0. The boss lair opens a push-hero
	/// screen when the hero is on cooldown, or a not-enough-keys screen when assigned heroes reach
	/// the key count, for example 3 of 3. Bounties apply the party restriction until onboarding is
	/// done, and reject unavailable heroes, showing a message only when the hero is not away on a
	/// bounty.
	/// </summary>
	private bool IsAchetypeValidInSlot(int slot, Archetype archetype)
	{
		switch (gameMode)
		{
		case DungeonFlow.EGameMode.Pit:
			if (Singleton<Pit>.Instance.GetArchetypeCooldown(archetype) > 0)
			{
				Singleton<MessageBoxManager>.Instance.Enqueue(() => GetArchetypeCooldownString(archetype), true, new List<MessageBox.ButtonData>
				{
					new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
				}, () => Singleton<Pit>.Instance.GetArchetypeCooldown(archetype) <= 0);
				return false;
			}
			break;
		case DungeonFlow.EGameMode.BossLair:
			if (Singleton<BossLairManager>.Instance.GetArchetypeCooldownSeconds(archetype) > 0)
			{
				Singleton<BossLairUI>.Instance.OpenPushHeroUI(archetype, slot);
				return false;
			}
			if (Singleton<BossLairManager>.Instance.NumAssignedHeroes >= Singleton<BossLairManager>.Instance.NumBossLairKeys)
			{
				Singleton<BossLairUI>.Instance.OpenNotEnoughKeysUI(slot, archetype);
				return false;
			}
			break;
		case DungeonFlow.EGameMode.Bounties:
			if (!Singleton<OnboardingManager>.Instance.HasCompleted("BountyOnboarding") && !DoesArchetypeSatisfyCurrentRestriction(archetype))
			{
				return false;
			}
			if (!Singleton<BountyManager>.Instance.IsArchetypeAvailable(archetype))
			{
				if (!Singleton<BountyManager>.Instance.IsArchetypeOnBounty(archetype))
				{
					Singleton<MessageBoxManager>.Instance.Enqueue(() => Singleton<BountyManager>.Instance.GetArchetypeCooldownString(archetype), true, new List<MessageBox.ButtonData>
					{
						new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
					}, () => Singleton<BountyManager>.Instance.GetArchetypeCooldown(archetype) <= 0);
				}
				return false;
			}
			break;
		}
		return true;
	}

	/// <summary>
	/// Copies every preview slot, empty ones included, into fresh members.
	/// </summary>
	public void CommitPreviewTeam()
	{
		for (int i = 0; i < PreviewTeam.Count; i++)
		{
			if (PreviewTeam[i])
			{
				SelectedTeam[i] = new TeamMember(PreviewTeam[i]);
			}
			else
			{
				SelectedTeam[i] = null;
			}
		}
		UpdateTeamList();
	}

	/// <summary>
	/// Turns editing on and clears every slot holding this hero, in whichever list is active.
	/// </summary>
	public void RemoveArchetypeFromTeam(Archetype archetype)
	{
		EditingTeam = true;
		if (draggingTeamMember)
		{
			for (int i = 0; i < PreviewTeam.Count; i++)
			{
				if (PreviewTeam[i] == archetype)
				{
					PreviewTeam[i] = null;
				}
			}
		}
		else
		{
			for (int j = 0; j < SelectedTeam.Count; j++)
			{
				if (SelectedTeam[j] != null && SelectedTeam[j].Archetype == archetype)
				{
					SelectedTeam[j] = null;
				}
			}
		}
		UpdateTeamList();
	}

	/// <summary>
	/// An out-of-range index counts as empty.
	/// </summary>
	public bool IsTeamSlotFilled(int i)
	{
		if (draggingTeamMember)
		{
			if (i >= 0 && i < PreviewTeam.Count && PreviewTeam[i] != null)
			{
				return true;
			}
		}
		else if (i >= 0 && i < SelectedTeam.Count && SelectedTeam[i] != null && SelectedTeam[i].Archetype != null)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Runs only during a drag and only when slot i is occupied. A gap before i is used in
	/// preference to one after it. For [A, empty, B, C] with i = 2, B shifts into slot 1, giving
	/// [A, B, empty, C]. For [empty, A, B] with i = 2, the shift ripples to give [A, B, empty].
	/// With no gap at all, the occupant of i is simply dropped from the preview.
	/// </summary>
	public void MakeSpaceAtSlot(int i)
	{
		if (draggingTeamMember)
		{
			bool hasGapAfter = false;
			bool hasGapBefore = false;
			if (PreviewTeam[i] == null)
			{
				return;
			}
			for (int j = 0; j < PreviewTeam.Count; j++)
			{
				if (PreviewTeam[j] == null)
				{
					if (j < i)
					{
						hasGapBefore = true;
					}
					else if (j > i)
					{
						hasGapAfter = true;
					}
				}
			}
			if (hasGapBefore)
			{
				Archetype carried = PreviewTeam[i];
				PreviewTeam[i] = null;
				for (int slot = i; slot > 0; slot--)
				{
					Archetype displaced = PreviewTeam[slot - 1];
					PreviewTeam[slot - 1] = carried;
					carried = displaced;
					if (!(carried != null))
					{
						break;
					}
				}
			}
			else if (hasGapAfter)
			{
				Archetype carried = PreviewTeam[i];
				PreviewTeam[i] = null;
				for (int slot = i; slot < PreviewTeam.Count - 1; slot++)
				{
					Archetype displaced = PreviewTeam[slot + 1];
					PreviewTeam[slot + 1] = carried;
					carried = displaced;
					if (!(carried != null))
					{
						break;
					}
				}
			}
			else
			{
				PreviewTeam[i] = null;
			}
			UpdateTeamList();
		}
	}

	/// <summary>
	/// Uses the last preview slot holding a and swaps it with dest_index. When a is absent, or no
	/// drag is active, only a redraw happens.
	/// </summary>
	public void SwapTeamMemberIntoIndex(Archetype a, int dest_index)
	{
		if (draggingTeamMember)
		{
			int sourceIndex = -1;
			for (int i = 0; i < PreviewTeam.Count; i++)
			{
				if (PreviewTeam[i] == a)
				{
					sourceIndex = i;
				}
			}
			if (sourceIndex >= 0)
			{
				Archetype archetype = PreviewTeam[dest_index];
				PreviewTeam[dest_index] = PreviewTeam[sourceIndex];
				PreviewTeam[sourceIndex] = archetype;
			}
		}
		UpdateTeamList();
	}

	/// <summary>
	/// Order matters: the field is set first so that ResetPreviewTeam leaves out the dragged hero.
	/// Clearing it leaves PreviewTeam as is, so CommitPreviewTeam can still read it.
	/// </summary>
	public Archetype DraggingTeamMember
	{
		set
		{
			draggingTeamMember = value;
			if (draggingTeamMember)
			{
				ResetPreviewTeam();
			}
			Refresh();
			UpdateTeamList();
		}
	}

	/// <summary>
	/// Copies the committed slots, leaving the dragged hero's slot empty. For example, [A, B, C]
	/// while dragging B becomes [A, empty, C].
	/// </summary>
	public void ResetPreviewTeam()
	{
		for (int i = 0; i < SelectedTeam.Count; i++)
		{
			if (SelectedTeam[i] != null && SelectedTeam[i].Archetype != draggingTeamMember)
			{
				PreviewTeam[i] = SelectedTeam[i].Archetype;
			}
			else
			{
				PreviewTeam[i] = null;
			}
		}
		UpdateTeamList();
	}

	private void ClearTeam()
	{
		for (int i = 0; i < SelectedTeam.Count; i++)
		{
			SelectedTeam[i] = null;
		}
		UpdateTeamList();
	}

	private void EditDeck(Archetype archetype)
	{
		Singleton<CardManagement>.Instance.Open(archetype, true);
	}

	private void EditHero(Archetype archetype)
	{
		Singleton<TavernUI>.Instance.OpenUpgradeScreen(archetype);
	}

	/// <summary>
	/// Each hero goes through AddArchetypeToTeam, so it lands in the first empty slot and is
	/// subject to that slot's validity check.
	/// </summary>
	public void SetAndLockTeam(List<Archetype> archetypes)
	{
		foreach (Archetype archetype in archetypes)
		{
			AddArchetypeToTeam(archetype);
		}
	}

	/// <summary>
	/// With a minimum of 2 and 3 slots, two filled slots are enough; with no minimum set, all 3
	/// must be filled.
	/// </summary>
	public bool HasMinimumTeam()
	{
		if (minTeamSize > 0)
		{
			return NumArchetypesInTeam >= minTeamSize;
		}
		return HasCompleteTeam();
	}

	public bool HasCompleteTeam()
	{
		for (int i = 0; i < SelectedTeam.Count; i++)
		{
			if (SelectedTeam[i] == null || SelectedTeam[i].Archetype == null)
			{
				return false;
			}
		}
		return true;
	}

	public int NumArchetypesInTeam
	{
		get
		{
			int count = 0;
			for (int i = 0; i < SelectedTeam.Count; i++)
			{
				if (SelectedTeam[i] == null || SelectedTeam[i].Archetype == null)
				{
					continue;
				}
				count++;
			}
			return count;
		}
	}

	/// <summary>
	/// When the mask turns active this frame, the scroll view gets the same off-and-on toggle as in
	/// OnEnable. The window's alpha follows the dungeon screen fade, for example 0.5 × 0.8 = 0.4,
	/// and is 1 when the dungeon flow is inactive.
	/// </summary>
	private void LateUpdate()
	{
		bool maskWasActive = MaskRect.gameObject.activeSelf;
		Activation.Update();
		if (!maskWasActive && MaskRect.gameObject.activeSelf)
		{
			TeamScroll.gameObject.SetActive(false);
			TeamScroll.gameObject.SetActive(true);
		}
		CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
		if (canvasGroup)
		{
			canvasGroup.alpha = 1f;
			if (Singleton<FrontEnd>.Instance.dungeons.CurrentState != "Inactive")
			{
				CanvasGroup dungeonsCanvasGroup = Singleton<FrontEnd>.Instance.dungeonsUI.ui.GetComponent<CanvasGroup>();
				if (dungeonsCanvasGroup)
				{
					canvasGroup.alpha = dungeonsCanvasGroup.alpha * Singleton<FrontEnd>.Instance.dungeonsUI.chooseTeamCanvas.alpha;
				}
			}
		}
	}

	/// <summary>
	/// The battle button is enabled and pulses once the minimum team is met and the onboarding step
	/// is done. Otherwise it is greyed out, but it is disabled only while onboarding is incomplete.
	/// </summary>
	private void Update()
	{
		if (EnterBattleButton)
		{
			if (HasMinimumTeam() && Singleton<OnboardingManager>.Instance.HasCompleted("CanEnterBattle"))
			{
				EnterBattleButton.interactable = true;
				EnterBattleButton.GetComponent<Image>().material = null;
				UIPulse pulse = EnterBattleButton.GetComponent<UIPulse>();
				if (pulse == null)
				{
					EnterBattleButton.gameObject.AddComponent<UIPulse>();
				}
				UIDesaturate desaturate = EnterBattleButton.gameObject.GetComponent<UIDesaturate>();
				if (desaturate == null)
				{
					desaturate = EnterBattleButton.gameObject.AddComponent<UIDesaturate>();
				}
				if (desaturate)
				{
					desaturate.SetDesaturation(0f);
				}
			}
			else
			{
				if (!Singleton<OnboardingManager>.Instance.HasCompleted("CanEnterBattle"))
				{
					EnterBattleButton.interactable = false;
				}
				UIDesaturate desaturate = EnterBattleButton.gameObject.GetComponent<UIDesaturate>();
				if (desaturate == null)
				{
					desaturate = EnterBattleButton.gameObject.AddComponent<UIDesaturate>();
				}
				if (desaturate)
				{
					desaturate.SetDesaturation(1f);
				}
				UIPulse pulse = EnterBattleButton.GetComponent<UIPulse>();
				if (pulse != null)
				{
					pulse.Remove();
				}
			}
		}
		// In bounties, the arena and the boss lair, placed heroes are greyed out and the others
		// show their cooldown overlay.
		if (gameMode == DungeonFlow.EGameMode.Bounties)
		{
			foreach (HeroCollectionItem collectionItem in CollectionItems)
			{
				if (IsInTeam(collectionItem.Archetype) || Singleton<BountyManager>.Instance.IsArchetypeOnBounty(collectionItem.Archetype))
				{
					collectionItem.IconDesat.gameObject.SetActive(false);
					collectionItem.GetComponent<UIDesaturate>().SetDesaturation(1f);
				}
				else if (collectionItem.IconDesat)
				{
					collectionItem.IconDesat.gameObject.SetActive(true);
					collectionItem.IconDesat.fillAmount = Singleton<BountyManager>.Instance.GetArchetypeCooldownPercent(collectionItem.Archetype);
				}
			}
		}
		if (gameMode == DungeonFlow.EGameMode.Pit)
		{
			foreach (HeroCollectionItem collectionItem in CollectionItems)
			{
				if (IsInTeam(collectionItem.Archetype))
				{
					collectionItem.IconDesat.gameObject.SetActive(false);
					collectionItem.GetComponent<UIDesaturate>().SetDesaturation(1f);
				}
				else if (collectionItem.IconDesat)
				{
					collectionItem.IconDesat.gameObject.SetActive(true);
					collectionItem.IconDesat.fillAmount = Singleton<Pit>.Instance.GetArchetypeCooldownPercent(collectionItem.Archetype);
				}
			}
		}
		if (gameMode == DungeonFlow.EGameMode.BossLair)
		{
			foreach (HeroCollectionItem collectionItem in CollectionItems)
			{
				if (IsInTeam(collectionItem.Archetype))
				{
					if (collectionItem.IconDesat != null)
					{
						collectionItem.IconDesat.gameObject.SetActive(false);
					}
					if (collectionItem.CooldownObjects != null)
					{
						collectionItem.CooldownObjects.SetActive(false);
					}
					collectionItem.GetComponent<UIDesaturate>().SetDesaturation(1f);
				}
				else if (collectionItem.IconDesat != null)
				{
					collectionItem.IconDesat.gameObject.SetActive(true);
					float archetypeCooldownAsDecimal = Singleton<BossLairManager>.Instance.GetArchetypeCooldownAsDecimal(collectionItem.Archetype);
					// Fill is the share of cooldown already elapsed, for example 0.25 remaining
					// gives 0.75. The label uses the constant format, so 90 seconds shows
					// 00:01:30.
					collectionItem.IconDesat.fillAmount = Mathf.Clamp01(1f - archetypeCooldownAsDecimal);
					if (collectionItem.CooldownObjects != null)
					{
						collectionItem.CooldownObjects.SetActive(archetypeCooldownAsDecimal < 1f);
						if (archetypeCooldownAsDecimal < 1f)
						{
							collectionItem.CooldownLabel.text = $"{new TimeSpan(0, 0, Singleton<BossLairManager>.Instance.GetArchetypeCooldownSeconds(collectionItem.Archetype)):c}";
						}
					}
				}
			}
		}
		// The tweens are requested every frame, so the panels follow ShouldShowHeroCollection as
		// it changes.
		if (ShouldShowHeroCollection())
		{
			CollectionPanel.GetComponent<UIShowHide>().TweenToShowingPos(10f);
			elementWheel.GetComponent<UIShowHide>().TweenToShowingPos(10f);
		}
		else
		{
			CollectionPanel.GetComponent<UIShowHide>().TweenToHiddenPos(10f);
			elementWheel.GetComponent<UIShowHide>().TweenToHiddenPos(10f);
		}
	}

	/// <summary>
	/// Checks the same cooldown and availability rules as placement, but with no message boxes or
	/// screens. Modes without a case always allow pick-up.
	/// </summary>
	public bool CanPickUp(Archetype archetype)
	{
		switch (gameMode)
		{
		case DungeonFlow.EGameMode.Pit:
			if (Singleton<Pit>.Instance.GetArchetypeCooldown(archetype) > 0)
			{
				return false;
			}
			break;
		case DungeonFlow.EGameMode.Bounties:
			return Singleton<BountyManager>.Instance.IsArchetypeAvailable(archetype) && (Singleton<OnboardingManager>.Instance.HasCompleted("BountyOnboarding") || DoesArchetypeSatisfyCurrentRestriction(archetype));
		case DungeonFlow.EGameMode.BossLair:
			if (Singleton<BossLairManager>.Instance.GetArchetypeCooldownSeconds(archetype) > 0)
			{
				return false;
			}
			break;
		}
		return true;
	}

	/// <summary>
	/// Nulls are saved too, so slot positions survive. Initialise reads the order back for every
	/// mode except the arena.
	/// </summary>
	public void SaveTeamOrder()
	{
		if (SelectedTeam != null)
		{
			List<Archetype> teamOrder = new List<Archetype>();
			foreach (TeamMember teamMember in SelectedTeam)
			{
				teamOrder.Add(teamMember != null ? teamMember.Archetype : null);
			}
			Singleton<Session>.Instance.Player.SetTeamOrder(GameMode, teamOrder);
		}
	}

	public void Refresh()
	{
		foreach (NewHeroTeamItem teamItem in TeamItems)
		{
			teamItem.Refresh();
		}
		foreach (HeroCollectionItem collectionItem in CollectionItems)
		{
			collectionItem.Refresh();
		}
	}

	/// <summary>
	/// With no quest, or a requirement kind not handled here, every hero qualifies. The element
	/// test reads the combatant prefab's elements, not the archetype's own element list used by
	/// party restrictions.
	/// </summary>
	private bool DoesArchetypeSatisfyQuestRequirements(Archetype dude)
	{
		if (quest)
		{
			if (quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype)
			{
				if (dude.Id == quest.archetype.Id)
				{
					return true;
				}
				return false;
			}
			if (quest.partyRequirement == Quest.PartyRequirement.ArchetypeClass)
			{
				if (dude.archetypeClass == quest.archetypeClass)
				{
					return true;
				}
				return false;
			}
			if (quest.partyRequirement == Quest.PartyRequirement.ArchetypeElement)
			{
				if (dude.combatantPrefab.Elements.Contains(quest.archetypeElement))
				{
					return true;
				}
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// True when at least one placed member qualifies; an empty team fails whenever a quest is set.
	/// </summary>
	private bool DoesTeamSatisfyQuestRequirements()
	{
		if (quest)
		{
			bool anyMemberQualifies = false;
			foreach (TeamMember teamMember in Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam)
			{
				if (teamMember != null && DoesArchetypeSatisfyQuestRequirements(teamMember.Archetype))
				{
					anyMemberQualifies = true;
				}
			}
			return anyMemberQualifies;
		}
		return true;
	}

	/// <summary>
	/// When the current team already qualifies, nothing changes. Otherwise every slot is cleared.
	/// For a specific-archetype quest, that hero is added. For a class or element quest, the
	/// qualifying hero is added only when exactly one exists; with two or more, none is added and
	/// editing opens because the team is incomplete.
	/// </summary>
	public Quest Quest
	{
		get
		{
			return quest;
		}
		set
		{
			quest = value;
			if (!DoesTeamSatisfyQuestRequirements())
			{
				for (int i = 0; i < SelectedTeam.Count; i++)
				{
					SelectedTeam[i] = null;
				}
				UpdateTeamList();
				if (quest && quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype)
				{
					foreach (HeroCollectionItem collectionItem in CollectionItems)
					{
						if (collectionItem.Archetype.Id == quest.archetype.Id)
						{
							AddArchetypeToTeam(collectionItem.Archetype);
							UpdateTeamList();
						}
					}
				}
				else if (quest.partyRequirement == Quest.PartyRequirement.ArchetypeClass || quest.partyRequirement == Quest.PartyRequirement.ArchetypeElement)
				{
					List<Archetype> qualifying = new List<Archetype>();
					foreach (HeroCollectionItem collectionItem in CollectionItems)
					{
						if (DoesArchetypeSatisfyQuestRequirements(collectionItem.Archetype))
						{
							qualifying.Add(collectionItem.Archetype);
						}
					}
					if (qualifying.Count == 1)
					{
						AddArchetypeToTeam(qualifying[0]);
						UpdateTeamList();
					}
				}
				if (!HasCompleteTeam())
				{
					EditingTeam = true;
				}
			}
		}
	}
}
