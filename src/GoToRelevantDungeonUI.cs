/*
 * Recommends places where the player can get something they are looking for (a crafting material,
 * feeder cards, a wildcard or given monsters), then either goes straight there or lists the
 * choices. Every static Open overload reduces its query to a scoring function over open dungeon
 * and difficulty pairs and hands it to the int-scored Open. That method gathers LocationEntry
 * candidates and adds Arena, Survival and shop entries when a reward is sought. With two or more
 * candidates it builds this list and one GoToDungeonButton per entry. A pressed button passes its
 * entry back to GoToRelevantDungeonUI.Go, which opens the location, runs the caller's action and
 * destroys the list.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;

public partial class GoToDungeonButton : MonoBehaviour
{
	public Text title;
	public GameObject elementsAndStars;
	public Image[] elementIcons;
	public GameObject stars;
	public Image[] starIcons;

	/// <summary>
	/// Both are set by Init and read by Go, so Init must run before Go, which needs parentUI.
	/// </summary>
	private GoToRelevantDungeonUI.LocationEntry location;
	private GoToRelevantDungeonUI parentUI;

	/// <summary>
	/// Clears the element icons and hides the stars panel, then picks the title from the entry's
	/// flags in the order arena, survival, shop, dungeon, the same order OpenLocation uses. Only a
	/// dungeon entry shows element icons and stars.
	/// </summary>
	public void Init(GoToRelevantDungeonUI.LocationEntry loc, GoToRelevantDungeonUI parent_ui)
	{
		location = loc;
		parentUI = parent_ui;
		foreach (var ic in elementIcons)
		{
			ic.sprite = null;
			ic.gameObject.SetActive(false);
		}
		elementsAndStars.SetActive(false);
		stars.SetActive(false);

		if (loc.pit)
			title.text = "MS_ARENA".Localise();
		else if (loc.catacombs)
			title.text = $"{"MS_SURVIVAL".Localise()} - {Catacombs.Instance.levels[loc.catacombs_level].name.Localise()}";
		else if (loc.buyMaterial || loc.buyFeeders)
			title.text = "QS_BUY_IN_STORE".Localise();
		else if (loc.dungeon)
		{
			elementsAndStars.SetActive(true);
			stars.SetActive(true);
			// Looks up, by dungeon Id, the first open sequence containing this dungeon, so the
			// title is the sequence name followed by the dungeon's name at this difficulty.
			var seq = DungeonManager.Instance.OpenDungeonSequences.Find(x => x.dungeons.Find(y => y.Id == loc.dungeon.Id) != null);
			title.text = $"{seq.GetDisplayName()} {seq.GetDisplayName(loc.dungeon, loc.difficulty)}";
			// add element icons
			for (int i = 0; i < elementIcons.Length; ++i)
			{
				// Icons past the dungeon's element count stay hidden from the reset above, and
				// elements past the icon count are not shown.
				if (i < loc.dungeon.EnemyElements.Count)
				{
					elementIcons[i].sprite = CardManager.Instance.GetElementIcon(loc.dungeon.EnemyElements[i]);
					elementIcons[i].gameObject.SetActive(true);
				}
			}
			// add stars
			int dungeon_stars = Session.Instance.Player.GetDungeonStars(loc.dungeon);
			// Star bits are packed three per difficulty: bits 0-2 for normal, 3-5 for elite, 6-8
			// for epic. Counting stops at the first missing bit, so max_star is the index of the
			// last leading earned star, or -1 for none. Example: elite with dungeon_stars
			// 0b000011000 tests masks 8 and 16 (both set), then 32 (clear), giving max_star 1 and
			// two visible stars.
			int max_star = -1;
			for (int i = 0; i < 3; ++i)
			{
				int mask = 1 << i;
				if (loc.difficulty == DungeonBase.EDungeonDifficulty.ELITE)
					mask <<= 3;
				else if (loc.difficulty == DungeonBase.EDungeonDifficulty.EPIC)
					mask <<= 6;
				if ((mask & dungeon_stars) == 0)
					break;
				max_star = i;
			}
			for (int i = 0; i < starIcons.Length; ++i)
				starIcons[i].gameObject.SetActive(i <= max_star);
		}
	}

	public void Go()
	{
		// Defers to the list so that it can open the entry, run the stored action and close
		// itself.
		parentUI.Go(location);
	}
}

public partial class GoToRelevantDungeonUI : MonoBehaviour
{
	// How a dungeon can be replayed, from least to most convenient; the keys run from 0 to Raid.
	private enum EDungeonStatus
	{
		Open,
		AutoBattle,
		Raid
	}

	// The list that is open, if any.
	public static GoToRelevantDungeonUI Instance { get; private set; }

	public GameObject dungeonButtonPrefab;
	public GameObject dungeonList;

	/// <summary>
	/// The caller's callback from Open, run after the chosen location opens.
	/// </summary>
	private Action goAction;

	public void Close()
	{
		Destroy(gameObject);
	}

	/// <summary>
	/// One recommended destination. The boolean flags pick a special location, and with none set
	/// the entry is a dungeon at the given difficulty. OpenLocation and GoToDungeonButton.Init test
	/// the flags in the same order, so if several were set, the first one wins.
	/// </summary>
	public class LocationEntry
	{
		public LocationEntry(DungeonBase d, DungeonBase.EDungeonDifficulty di, bool p = false, bool c = false, int cl = 0, bool buy_mat = false, bool buy_feeder = false)
		{
			dungeon = d;
			difficulty = di;
			pit = p;
			catacombs = c;
			catacombs_level = cl;
			buyMaterial = buy_mat;
			buyFeeders = buy_feeder;
		}

		public void OpenLocation()
		{
			string context = "quests";
			// Shop visits are tagged with the apothecary context while the EvolutionUI's state
			// machine is in any state but Inactive, otherwise with quests.
			if (Singleton<EvolutionUI>.Instance != null && Singleton<EvolutionUI>.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
				context = "apothecary";

			if (pit)
				Pit.Instance.ShowUI();
			else if (catacombs)
				Catacombs.Instance.ActivateUI(catacombs_level);
			else if (buyMaterial)
				Shop.Instance.OpenShop(ShopUI.ShopContentFilter.Materials, context);
			else if (buyFeeders)
				Shop.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, context);
			else
			{
				// The dungeon path sets the sequence on FrontEnd and the difficulty on DungeonFlow
				// before WorldMap.OpenDungeon. When a dungeons UI exists, it also forces that UI
				// to open on the same difficulty.
				var seq = DungeonManager.Instance.OpenDungeonSequences.Find(x => x.dungeons.Find(y => y.Id == dungeon.Id) != null);
				Singleton<FrontEnd>.Instance.DungeonSequence = seq;
				Singleton<DungeonFlow>.Instance.Difficulty = difficulty;
				if(Singleton<FrontEnd>.Instance && Singleton<FrontEnd>.Instance.dungeonsUI)
				{
					Singleton<FrontEnd>.Instance.dungeonsUI.ForceDifficultyNextOpen = difficulty;
				}
				WorldMap.Instance.OpenDungeon(FrontEnd.Instance.DungeonSequence, dungeon);

				// Challenge dungeons don't have tutorial popups
				if (!Session.Instance.Player.IntroducedLocations.Contains(seq.Id) && seq.GetComponentInParent<Challenge>() == null)
				{
					// A first visit to a sequence queues its location introduction and shows
					// location events right away.
					ProgressEvents.Instance.Add(new ProgressEvents.ProgressEventLocation(seq));
					ProgressEvents.Instance.Show(ProgressEvents.EventType.Location);
				}
			}
		}

		public DungeonBase dungeon;
		public DungeonBase.EDungeonDifficulty difficulty;
		public bool pit = false;
		public bool catacombs = false;
		public int catacombs_level = 0;
		public bool buyMaterial = false;
		public bool buyFeeders = false;
	}

	public partial class FeederCardRequirements
	{
		// Without a specific rarity, any feeder card counts.
		public bool SpecificRarity;
		/// <summary>
		/// Set together with SpecificRarity by the feeder Open overload from its arguments.
		/// </summary>
		public Card.ECardRarity Rarity;

		public FeederCardRequirements()
		{
		}
	}

	/// <summary>
	/// Ranks a dungeon at one difficulty by the player's stars. The one-star check comes first, so
	/// a dungeon passing both checks is keyed Raid.
	/// </summary>
	private static EDungeonStatus GetDungeonKey(DungeonBase dungeon, DungeonBase.EDungeonDifficulty difficulty)
	{
		if (Session.Instance.Player.HasOneStarredDungeon(dungeon, difficulty))
		{
			return EDungeonStatus.Raid;
		}
		if (Session.Instance.Player.HasThreeStarredDungeon(dungeon, difficulty))
		{
			return EDungeonStatus.AutoBattle;
		}
		return EDungeonStatus.Open;
	}

	/// <summary>
	/// True when any supplied requirement is among the milestone's rewards. Omitted requirements
	/// are skipped, so with all three null the result is false.
	/// </summary>
	private static bool DoesMilestoneContainReward(MilestoneReward milestoneReward, CraftingMaterial material = null, FeederCardRequirements feederCardRequirement = null, Wildcard wildcard = null)
	{
		return 
			(material && milestoneReward.ContainsMaterial(material)) || 
			(feederCardRequirement != null && milestoneReward.ContainsFeederCard(feederCardRequirement)) ||
			(wildcard && milestoneReward.ContainsWildcard(wildcard));
	}

	public static void Open(Action go_action)
	{
		// Scores every open dungeon at every difficulty as 1. With no reward to seek, no Arena,
		// Survival or shop entries are added.
		Open(go_action, (DungeonBase d, DungeonBase.EDungeonDifficulty diff) => { return true; }, null, null, null);
	}

	public static void Open(Action go_action, bool specific_rarity, Card.ECardRarity rarity)
	{
		FeederCardRequirements fcr = new FeederCardRequirements();
		fcr.SpecificRarity = specific_rarity;
		fcr.Rarity = rarity;
		// Passing fcr also makes the Arena, Survival and feeder-shop entries eligible.
		Open(go_action, (DungeonBase d, DungeonBase.EDungeonDifficulty difficulty) => { return d.ContainsFeederCard(fcr, difficulty); }, null, fcr);
	}

	public static void Open(Action go_action, string[] monsterConfigIds)
	{
		// Passes no reward, so only dungeons are listed and no special entries are added.
		Open(go_action, (DungeonBase d, DungeonBase.EDungeonDifficulty difficulty) => { return d.NumberOfMonsters(monsterConfigIds); });
	}

	public static void Open(Action go_action, MonsterInfo.MonsterInfoData monster)
	{
		Open(go_action, (DungeonBase d, DungeonBase.EDungeonDifficulty difficulty) => { return d.NumberOfMonster(monster); });
	}

	public static void Open(Action go_action, CraftingMaterial material)
	{
		Open(go_action, (DungeonBase d, DungeonBase.EDungeonDifficulty difficulty) => { return d.ContainsMaterial(material, difficulty); }, material, null);
	}

	public static void Open(Action go_action, Wildcard wildcard)
	{
		Open(go_action, (DungeonBase d, DungeonBase.EDungeonDifficulty difficulty) => { return d.ContainsWildcard(wildcard, difficulty); }, null, null, wildcard);
	}

	public static void Open(Action go_action, Func<DungeonBase, DungeonBase.EDungeonDifficulty, bool> test_func, CraftingMaterial material = null, FeederCardRequirements fcr = null, Wildcard wildcard = null)
	{
		// Turns the yes/no test into a score of 1 or 0 so every query goes through the int-scored
		// Open.
		Open(go_action, (DungeonBase d, DungeonBase.EDungeonDifficulty difficulty) => { return !test_func(d, difficulty) ? 0 : 1; }, material, fcr, wildcard);
	}

	/// <summary>
	/// For a material, gathers candidates by drop kind and star status; otherwise it gathers them
	/// by score. It then adds special entries when a reward is sought, and finally opens a single
	/// candidate directly, lists several, or reports none.
	/// </summary>
	public static void Open(Action go_action, Func<DungeonBase, DungeonBase.EDungeonDifficulty, int> test_func, CraftingMaterial material = null, FeederCardRequirements fcr = null, Wildcard wildcard = null)
	{
		var candidates = new List<LocationEntry>();
		int num_recommendations = 5;

		if (material)
		{
			// Material searches allow four dungeons up to the first status bucket that fills the
			// cap, then up to three more for each later status.
			num_recommendations = 4;

			// dungeons that drop the material, grouped by star status
			var drops_material = new Dictionary<EDungeonStatus, List<LocationEntry>>();
			var drops_material_rarely = new Dictionary<EDungeonStatus, List<LocationEntry>>();
			for (EDungeonStatus i = 0; i <= EDungeonStatus.Raid; ++i)
			{
				drops_material.Add(i, new List<LocationEntry>());
				drops_material_rarely.Add(i, new List<LocationEntry>());
			}

			// Only dungeons open at normal are walked, and their elite and epic entries count only
			// when the dungeon is also in that difficulty's open list. A targeted drop keeps a
			// dungeon out of the random-drop bucket at the same difficulty.
			var elites = DungeonManager.Instance.OpenDungeons(DungeonBase.EDungeonDifficulty.ELITE);
			var epics = DungeonManager.Instance.OpenDungeons(DungeonBase.EDungeonDifficulty.EPIC);
			foreach (var d in DungeonManager.Instance.OpenDungeons(DungeonBase.EDungeonDifficulty.NORMAL))
			{
				if (d.ContainsTargetedMaterial(material, DungeonBase.EDungeonDifficulty.NORMAL))
					drops_material[GetDungeonKey(d, DungeonBase.EDungeonDifficulty.NORMAL)].Add(new LocationEntry(d, DungeonBase.EDungeonDifficulty.NORMAL));
				else if (d.ContainsRandomDropMaterial(material, DungeonBase.EDungeonDifficulty.NORMAL))
					drops_material_rarely[GetDungeonKey(d, DungeonBase.EDungeonDifficulty.NORMAL)].Add(new LocationEntry(d, DungeonBase.EDungeonDifficulty.NORMAL));

				if (elites.Contains(d))
				{
					if (d.ContainsTargetedMaterial(material, DungeonBase.EDungeonDifficulty.ELITE))
						drops_material[GetDungeonKey(d, DungeonBase.EDungeonDifficulty.ELITE)].Add(new LocationEntry(d, DungeonBase.EDungeonDifficulty.ELITE));
					else if (d.ContainsRandomDropMaterial(material, DungeonBase.EDungeonDifficulty.ELITE))
						drops_material_rarely[GetDungeonKey(d, DungeonBase.EDungeonDifficulty.ELITE)].Add(new LocationEntry(d, DungeonBase.EDungeonDifficulty.ELITE));
				}
				if (epics.Contains(d))
				{
					if (d.ContainsTargetedMaterial(material, DungeonBase.EDungeonDifficulty.EPIC))
						drops_material[GetDungeonKey(d, DungeonBase.EDungeonDifficulty.EPIC)].Add(new LocationEntry(d, DungeonBase.EDungeonDifficulty.EPIC));
					else if (d.ContainsRandomDropMaterial(material, DungeonBase.EDungeonDifficulty.EPIC))
						drops_material_rarely[GetDungeonKey(d, DungeonBase.EDungeonDifficulty.EPIC)].Add(new LocationEntry(d, DungeonBase.EDungeonDifficulty.EPIC));
				}
			}

			// Fills from Open toward Raid, targeted before random. Each bucket is walked backwards
			// and inserted at the front, so a bucket keeps its order and later buckets land ahead
			// of earlier ones. Example: five Open targeted drops stop after four and raise the cap
			// to 7, letting AutoBattle add up to three more before it becomes 10.
			for (EDungeonStatus i = 0; i <= EDungeonStatus.Raid; ++i)
			{
				for (int j = drops_material[i].Count - 1; j >= 0; --j)
				{
					candidates.Insert(0, drops_material[i][j]);
					if (candidates.Count >= num_recommendations)
						break;
				}
				if (candidates.Count < num_recommendations)
				{
					for (int j = drops_material_rarely[i].Count - 1; j >= 0; --j)
					{
						candidates.Insert(0, drops_material_rarely[i][j]);
						if (candidates.Count >= num_recommendations)
							break;
					}
				}

				if (candidates.Count >= num_recommendations)
					num_recommendations += 3;
			}
		}
		else
		{
			// Difficulties come in enum order. The last one is treated as the highest and is left
			// out for sequences that lock it.
			IEnumerable<DungeonBase.EDungeonDifficulty> values = Enum.GetValues(typeof(DungeonBase.EDungeonDifficulty)).Cast<DungeonBase.EDungeonDifficulty>();
			DungeonBase.EDungeonDifficulty lastDifficulty = values.Last();

			foreach (var d in DungeonManager.Instance.OpenDungeons(DungeonBase.EDungeonDifficulty.NORMAL))
			{
				bool lockedHighestDifficulty = false;
				DungeonSequence sequence = DungeonManager.Instance.GetSequence(d);
				if (sequence && sequence.lockHighestDifficulty)
					lockedHighestDifficulty = true;

				foreach (var diff in values)
				{
					// True when the sequence is unlocked or diff is not the highest difficulty.
					if (lockedHighestDifficulty && diff != lastDifficulty || lockedHighestDifficulty == false)
						if (DungeonManager.Instance.IsDungeonOpen(d, diff) && test_func(d, diff) > 0)
							candidates.Add(new LocationEntry(d, diff));
				}
			}

			// Sorting ascending by score and then dropping from the front keeps the five highest
			// scores. Ties have no set order because List.Sort is unstable, and test_func is
			// called again for every comparison.
			candidates.Sort((LocationEntry a, LocationEntry b) => test_func(a.dungeon, a.difficulty).CompareTo(test_func(b.dungeon, b.difficulty)));
			while (candidates.Count > num_recommendations)
				candidates.RemoveAt(0);
		}

		// add the special dungeons
		if (material != null || fcr != null || wildcard != null)
		{
			// Arena
			if (Pit.Instance.CurrentEvent)
			{
				foreach (var m in Pit.Instance.CurrentEvent.Milestones)
				{
					// One Arena entry is added if any milestone that the current score has not yet
					// reached gives the reward.
					if (Pit.Instance.Score < m.score && DoesMilestoneContainReward(m, material, fcr, wildcard))
					{
						candidates.Add(new LocationEntry(null, DungeonBase.EDungeonDifficulty.NORMAL, true));
						break;
					}
				}
			}

			// Survival
			// If we're resuming a catacombs session, only show the resume (next level) option.
			// Otherwise, list all of the levels that contain milestone rewards.
			var cat = Catacombs.Instance;
			if (cat.CurrentAttempt != null)
			{
				foreach (var m in cat.levels[cat.Level].milestones)
				{
					if (DoesMilestoneContainReward(m, material, fcr, wildcard))
					{
						candidates.Add(new LocationEntry(null, DungeonBase.EDungeonDifficulty.NORMAL, false, true, cat.Level));
						break;
					}
				}
			}
			else
			{
				for (int i = 0; i < cat.levels.Count; ++i)
				{
					// A level is offered only when the player's fame level meets its requirement
					// and, past level 0, the previous level is in CompletedLevels. Each such level
					// with a matching milestone adds its own entry.
					if (cat.levels[i].fameLevelRequired > Session.Instance.Player.FameLevel || (i != 0 && !cat.CompletedLevels.Contains(i - 1)))
						continue;
					foreach (var m in cat.levels[i].milestones)
					{
						if (DoesMilestoneContainReward(m, material, fcr, wildcard))
						{
							candidates.Add(new LocationEntry(null, DungeonBase.EDungeonDifficulty.NORMAL, false, true, i));
							break;
						}
					}
				}
			}

			// The feeder shop entry is added only on top of at least one other candidate, so on
			// its own it never triggers the direct-open path.
			if (candidates.Count > 0)
			{
				if (fcr != null)
					candidates.Add(new LocationEntry(null, DungeonBase.EDungeonDifficulty.NORMAL, false, false, 0, false, true));
			}
		}

		// if we have no candidate then display an error message
		if (candidates.Count == 0)
		{
			MessageBoxManager.Instance.Enqueue("DUNGEON_NOT_FOUND".Localise(), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
		}
		// if we have only one candidate, just go there directly
		else if (candidates.Count == 1)
		{
			// With one candidate the list is skipped: the location opens and go_action runs at
			// once.
			LocationEntry entry = candidates[0];
			entry.OpenLocation();
			go_action();
		}
		// else display the UI with the candidates
		else
		{
			// The new list becomes Instance. Buttons are created from the last candidate to the
			// first, so the last candidate becomes the first child of dungeonList, which after the
			// score sort is the highest score.
			var go = Instantiate(Singleton<Globals>.Instance.goToRelevantDungeonUIPrefab);
			go.transform.SetParent(FrontEnd.Instance.FrontEndCanvas.transform, false);
			Instance = go.GetComponent<GoToRelevantDungeonUI>();
			// If the prefab lacks this component, no buttons are made and go_action is not stored.
			if (Instance)
			{
				Instance.goAction = go_action;

				for (int i = candidates.Count - 1; i >= 0; --i)
				{
					var c = candidates[i];
					var button_instance = Instantiate(Instance.dungeonButtonPrefab);
					var button = button_instance.GetComponent<GoToDungeonButton>();
					if (button)
						button.Init(c, Instance);
					button_instance.transform.SetParent(Instance.dungeonList.transform, false);
				}
			}
		}
	}

	/// <summary>
	/// Called from a button: opens the entry, runs the stored action if there is one, then destroys
	/// the list.
	/// </summary>
	public void Go(LocationEntry entry)
	{
		entry.OpenLocation();
		if (goAction != null)
			goAction();
		Close();
	}
}
