/*
 * Abstract Unity component holding a dungeon's shared settings: level, scene, environment theme,
 * per-difficulty challenge values and level offsets, and one reward list per difficulty.
 * Subclasses supply rooms, enemy elements and combatant prefabs. A difficulty's rewards are the
 * components of that difficulty's DungeonRewards objects plus those on the dungeon's own
 * GameObject. Start swaps each listed DungeonRewards for an instance parented under the dungeon,
 * and the reward and material queries read those. GetConfig and LoadConfig copy the fields to and
 * from DungeonBaseConfig and are extended by subclasses; identity comes from a ConfigId that Reset
 * regenerates.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

public abstract partial class DungeonBase : MonoBehaviour, IConfigResource
{
	// Compared with < and >, so the order runs from easiest to hardest; the int value also
	// indexes challengeValues, difficultyOffsets and rewardOffsets.
	public enum EDungeonDifficulty
	{
		NORMAL,
		ELITE,
		EPIC
	}

	// None leaves the choice to the dungeon's sequence.
	public enum MultiplayerMode
	{
		None,
		SinglePlayer
	}

	/// <summary>
	/// Backs Id, which is null while this is unset; ResetId replaces it with a fresh value.
	/// </summary>
	[SerializeField]
	private ConfigId configId;

	public string dungeonName;
	public int attackOrder;
	public int level;
	public MultiplayerMode multiplayerMode;
	public string sceneName;
	[SerializeField]
	private bool overrideScene;
	public EnvironmentTheme environmentTheme;
	[SerializeField]
	private bool overrideEnvironmentTheme;
	/// <summary>
	/// These three arrays are indexed by (int)EDungeonDifficulty, so an EPIC lookup needs at least
	/// three entries in each.
	/// </summary>
	public ChallengeValues[] challengeValues;
	public int[] rewardOffsets;
	public int[] difficultyOffsets;
	[SerializeField]
	private bool overrideStaminaCost;
	public int staminaCost;
	public List<DungeonRewards> normalRewards = new List<DungeonRewards>();
	public List<DungeonRewards> eliteRewards = new List<DungeonRewards>();
	public List<DungeonRewards> epicRewards = new List<DungeonRewards>();

	public abstract int GetRoomCount();

	public abstract Room GetRoom(int i);

	public abstract List<Card.ECardElement> EnemyWeaknesses { get; }

	public abstract List<Card.ECardElement> EnemyElements { get; }

	/// <summary>
	/// Every combatant prefab the dungeon can put into a battle, for preloading.
	/// </summary>
	public abstract List<Combatant> GetCombatantPrefabs();

	/// <summary>
	/// Always appends the elite label, whatever difficulty is being played.
	/// </summary>
	public string DungeonNameElite { get { return dungeonName.Localise() + " (" + "QS_ELITE".Localise() + ")"; } }

	public string DungeonNameWithDifficulty(EDungeonDifficulty difficulty)
	{
		if (difficulty == EDungeonDifficulty.NORMAL)
			return dungeonName.Localise();
		// The key is built from the enum name: EPIC gives "QS_EPIC" and ELITE gives "QS_ELITE",
		// the same key DungeonNameElite uses.
		var difficultyString = $"QS_{difficulty.ToString().ToUpperInvariant()}";
		return dungeonName.Localise() + " (" + difficultyString.Localise() + ")";
	}

	public bool OverrideStaminaCost()
	{
		return overrideStaminaCost;
	}
	
	public int GetMaxTurns(EDungeonDifficulty difficulty) {
		return challengeValues[(int)difficulty].maxTurns;
	}
	
	public int GetRequiredHealthPercent(EDungeonDifficulty difficulty) {
		return challengeValues[(int)difficulty].requiredHealthPercent;
	}

	public int GetDifficultyLevel(EDungeonDifficulty difficulty = EDungeonDifficulty.NORMAL)
    {
		// For example, level 10 with difficultyOffsets {0, 5, 10} gives 15 for ELITE.
		return level + difficultyOffsets[(int) difficulty];
	}

	public int GetRewardLevel(EDungeonDifficulty difficulty = EDungeonDifficulty.NORMAL)
    {
		// Works like GetDifficultyLevel but with rewardOffsets, so reward level and enemy level
		// can differ for the same difficulty.
		return level + rewardOffsets[(int)difficulty];
	}

	private bool OverrideScene()
    {
		return overrideScene;
	}

	/// <summary>
	/// The scene the dungeon is fought in: its own when it overrides its location's.
	/// </summary>
	public string GetSceneName(DungeonSequence sequence)
	{
		// A null sequence falls back to the dungeon's own scene even when override is off.
		if (OverrideScene() || sequence == null)
		{
			return sceneName;
		}
		return sequence.sceneName;
	}

	private bool OverrideEnvironmentTheme()
    {
		return overrideEnvironmentTheme;
    }

	/// <summary>
	/// Built for the difficulty currently in DungeonFlow.Instance, not for a chosen one. The key
	/// holds static sprites, which are de-duplicated at the end; the value holds on-demand sprites,
	/// de-duplicated by material Id while they are collected.
	/// </summary>
	public KeyValuePair<List<Sprite>, List<OnDemandSprite>> RewardIcons
	{
		get
		{
			List<Sprite> iconSprites = new List<Sprite>();
			var onDemandSprites = new List<OnDemandSprite>();

			var rewards = GetComponents<Reward>();

			var feederCardRewards = GetRewards<FeederCardReward>(DungeonFlow.Instance.Difficulty);
			foreach (var reward in feederCardRewards)
			{
				foreach (var r in reward.Rewards)
				{
					// Feeder card icons are looked up by element index, and an empty slot is
					// skipped.
					if (Globals.Instance.feederCardSmallIcons[(int) r.Element])
					{
						iconSprites.Add(Globals.Instance.feederCardSmallIcons[(int) r.Element]);
					}
				}
			}
			var craftingMaterialRewards = GetRewards<CraftingMaterialReward>(DungeonFlow.Instance.Difficulty);
			var craftingMaterialIds = new List<string>();
			foreach (var reward in craftingMaterialRewards)
			{
				// A reward that hides its individual materials adds one summary sprite instead of
				// a sprite per material.
				if (reward.dontShowIndividualMaterials)
				{
					iconSprites.Add(reward.SmallSprite);
				}
				else
				{
					foreach (var r in reward.Rewards)
					{
						// Tracking Ids lets a material shared by several rewards add its sprite
						// only once.
						if (r && !craftingMaterialIds.Contains(r.Id))
						{
							craftingMaterialIds.Add(r.Id);
							onDemandSprites.Add(r.onDemandUISprite);
						}
					}
				}
			}
			var previewableCraftingMaterialRewards = GetRewards<PreviewableCraftingMaterialReward>(DungeonFlow.Instance.Difficulty);
			foreach (var reward in previewableCraftingMaterialRewards)
			{
				iconSprites.Add(reward.SmallSprite);
			}
			iconSprites = iconSprites.Distinct().ToList();

			return new KeyValuePair<List<Sprite>, List<OnDemandSprite>>(iconSprites, onDemandSprites);
		}
	}

	private List<DungeonRewards> GetDifficultyRewards(EDungeonDifficulty difficulty)
    {
		switch (difficulty)
		{
			case EDungeonDifficulty.NORMAL: return normalRewards;
			case EDungeonDifficulty.ELITE: return eliteRewards;
			case EDungeonDifficulty.EPIC: return epicRewards;
			default:
				// An unhandled difficulty only logs an error and yields null.
				Debug.LogError("The code hasn't been updated to handle difficulty you're looking for (" + difficulty + ")", this);
				return null;
		}
	}

	public List<Reward> GetSortedRewards(EDungeonDifficulty difficulty)
	{
		var rewards = GetRewards<Reward>(difficulty);
		
		// Fame rewards sort ahead of everything else, and all non-Fame rewards compare as equal.
		// List.Sort is not stable, so the order among equal rewards is not kept.
		rewards.Sort(delegate(Reward x, Reward y)
		{
			if (x.rewardType == Reward.RewardType.Fame)
			{
				return y.rewardType == Reward.RewardType.Fame ? 0 : -1;
			}
			else
			{
				return y.rewardType == Reward.RewardType.Fame ? 1 : 0;
			}
		});

		return rewards;
	}
	
	/// <summary>
	/// GetComponents searches only the given object, not its children. Components on the dungeon's
	/// own GameObject are appended for every difficulty, so they count as shared rewards.
	/// </summary>
	public List<T> GetRewards<T>(EDungeonDifficulty difficulty) 
	{
		var result = new List<T>();

		var difficultyRewards = GetDifficultyRewards(difficulty);
		foreach (var gameObject in difficultyRewards)
		{
			// Unity's object check skips both null entries and destroyed objects.
			if (gameObject)
			{
				result.AddRange(gameObject.GetComponents<T>());
			}
		}

		result.AddRange(GetComponents<T>());

		return result;
	}

    public string Id => configId != null ? configId.Value : null;

    public void ResetId()
    {
		configId = new ConfigId();
		configId.ResetValue();
    }

    protected virtual void Reset()
    {
		// Unity calls Reset when the component is added or reset in the editor, which gives it a
		// new Id.
		ResetId();
    }

	[Serializable]
	public partial class CombatantData
	{
		public Combatant combatant;
		public int levelOffset;
		// At most this many of the combatant in one room; 0 means no limit.
		public int maxInRoom;

		/// <summary>
		/// Produces, for example, "[Imp] Offset=2 Max=3", or "[NULL] LevelOffset 2" for an empty
		/// slot; the Max part appears only for a positive limit.
		/// </summary>
		public override string ToString()
		{
			string output = string.Empty;
			if (combatant != null) {
				output = string.Format("[{0}] Offset={1}", combatant.name, levelOffset);
			} else {
				output = string.Format("[NULL] LevelOffset {0}", levelOffset);
			}
			if (maxInRoom > 0) {
				output += " Max=" + maxInRoom;
			}
			return output;
		}
	}

	[Serializable]
	public class Room
	{
		public List<CombatantData> combatants = new List<CombatantData>();
	}

	[Serializable]
	public partial class ChallengeValues
    {
		public int maxTurns;
		public int requiredHealthPercent;

		public ChallengeValues() { }

		public ChallengeValues(int max_turns, int required_health)
		{
			maxTurns = max_turns;
			requiredHealthPercent = required_health;
		}
	}

	/// <summary>
	/// Saved form of CombatantData: the combatant as its Id string. maxInRoom is not stored.
	/// </summary>
	protected class CombatantDataConfig
	{
		public string combatant;
		public int levelOffset;
	}

    protected class DungeonBaseConfig : ConfigBase
    {
		public string dungeonName;
		public int attackOrder;
		public int level;
		public MultiplayerMode multiplayerMode;
		public string sceneName;
		public bool overrideScene;
		public string environmentThemeId;
		public bool overrideEnvironmentTheme;
		public List<int> maxTurns;
		public List<int> requiredHealthPercent;
		public int[] rewardOffsets;
		public int[] difficultyOffsets;
		public bool overrideStaminaCost;
		public int staminaCost;
		public List<string> normalRewards;
		public List<string> eliteRewards;
		public List<string> epicRewards;
    }

    /// <summary>
    /// A DungeonBaseConfig is created only when o is null; subclasses pass in their own derived
    /// object. The offset arrays are assigned by reference, so the config and the dungeon share the
    /// same array instances.
    /// </summary>
    public virtual void GetConfig(ref ConfigBase o)
    {
		if (o == null)
		{
			o = new DungeonBaseConfig();
		}

        DungeonBaseConfig c = o as DungeonBaseConfig;

		c.dungeonName = this.dungeonName;
		c.attackOrder = this.attackOrder;
		c.level = this.level;
		c.multiplayerMode = this.multiplayerMode;
		c.sceneName = this.sceneName;
		c.overrideScene = this.overrideScene;
		// A missing theme is saved as an empty string, which LoadConfig turns back into null.
		c.environmentThemeId = environmentTheme == null ? string.Empty : environmentTheme.Id;
		c.overrideEnvironmentTheme = this.overrideEnvironmentTheme;
		c.maxTurns = new List<int>();
		c.requiredHealthPercent = new List<int>();
		// challengeValues is flattened into two parallel lists that share indices.
		foreach (var challengeValue in this.challengeValues) {
			c.maxTurns.Add(challengeValue.maxTurns);
			c.requiredHealthPercent.Add(challengeValue.requiredHealthPercent);
		}
		c.rewardOffsets = this.rewardOffsets;
		c.difficultyOffsets = this.difficultyOffsets;
		c.overrideStaminaCost = this.overrideStaminaCost;
		c.staminaCost = this.staminaCost;
		c.normalRewards = ConfigBase.Save(normalRewards);
		c.eliteRewards = ConfigBase.Save(eliteRewards);
		c.epicRewards = ConfigBase.Save(epicRewards);
	}

	public virtual void LoadConfig(object o)
    {
		DungeonBaseConfig c = o as DungeonBaseConfig;

		this.dungeonName = c.dungeonName;
		this.attackOrder = c.attackOrder;
		this.level = c.level;
		this.multiplayerMode = c.multiplayerMode;
		this.sceneName = c.sceneName;
		this.overrideScene = c.overrideScene;
		this.environmentTheme = c.environmentThemeId == string.Empty ? null : ConfigBase.Load < EnvironmentTheme > (c.environmentThemeId);
		this.overrideEnvironmentTheme = c.overrideEnvironmentTheme;
		// The array length comes from maxTurns, and requiredHealthPercent is read at the same
		// indices, so it must be at least as long.
		challengeValues = new DungeonBase.ChallengeValues[c.maxTurns.Count];
		for (var i = 0; i < c.maxTurns.Count; ++i) {
			challengeValues[i] = new DungeonBase.ChallengeValues(c.maxTurns[i], c.requiredHealthPercent[i]);
		}
		this.rewardOffsets = c.rewardOffsets;
		this.difficultyOffsets = c.difficultyOffsets;
		this.overrideStaminaCost = c.overrideStaminaCost;
		this.staminaCost = c.staminaCost;
		normalRewards = ConfigBase.Load<DungeonRewards>(c.normalRewards);
		eliteRewards = ConfigBase.Load<DungeonRewards>(c.eliteRewards);
		epicRewards = ConfigBase.Load<DungeonRewards>(c.epicRewards);
	}

	public void Start()
    {
		foreach (EDungeonDifficulty difficulty in Enum.GetValues(typeof(EDungeonDifficulty)).Cast<EDungeonDifficulty>())
		{
			// Each listed prefab is instantiated under the dungeon and its list slot is
			// overwritten with the instance's DungeonRewards, so later GetRewards calls read the
			// instances.
			var difficultyRewards = GetDifficultyRewards(difficulty);
			for (int i = 0; i < difficultyRewards.Count; i++)
			{
				var go = Instantiate(difficultyRewards[i].gameObject);
				go.transform.SetParent(transform);
				difficultyRewards[i] = go.GetComponent<DungeonRewards>();
			}
		}
    }

	public int GetRewardAmount(Reward.RewardType rewardType)
	{
		// Reads only reward components on the dungeon itself, not the difficulty lists, and passes
		// the base level; two Fame rewards giving 5 and 3 sum to 8.
		var rewards = GetComponents<Reward>();
		return rewards.Where(x => x.rewardType == rewardType).Sum(x => x.GetReward(level));
	}

	public virtual KeyValuePair<int, int> EnemiesLevelRange
    {
		get
		{
			// Both ends of the range are the base level, with no difficulty offset applied.
			return new KeyValuePair<int, int>(level, level);
		}
	}

	/// <summary>
	/// These defaults describe a dungeon with no known monsters; Dungeon overrides them by walking
	/// its rooms.
	/// </summary>
	public virtual bool ContainsMonster(MonsterInfo.MonsterInfoData data)
    {
		return false;
    }

	public virtual bool ContainsMonsters(String[] configIds)
	{
		return false;
	}
	
	public virtual int NumberOfMonster(MonsterInfo.MonsterInfoData data)
	{
		return 0;
	}
	
	public virtual int NumberOfMonsters(String[] configIds)
	{
		return 0;
	}

	/// <summary>
	/// Card prefabs are searched including inactive children. The search is one level deep:
	/// combatants summoned by a summoned combatant's cards are not added. Entries are appended to
	/// the caller's list.
	/// </summary>
	public static void AddPrefabsFromCards(ref List<Combatant> result, Combatant combatant)
	{
		foreach (var cardPrefab in combatant.CardPrefabs)
		{
			var summonCombatants = cardPrefab.GetComponentsInChildren<SummonCombatant>(true);
			foreach (var summonCombatant in summonCombatants)
			{
				if (summonCombatant.Combatant)
				{
					result.Add(summonCombatant.Combatant);
				}
			}
			var swapCombatants = cardPrefab.GetComponentsInChildren <SwapCombatant>(true);
			foreach (var swapCombatant in swapCombatants)
			{
				if (swapCombatant.Combatant)
				{
					result.Add(swapCombatant.Combatant);
				}
			}
		}

		if (combatant.LimitBreakCardPrefab)
		{
			var summonCombatants = combatant.LimitBreakCardPrefab.GetComponentsInChildren<SummonCombatant>(true);
			foreach (var summonCombatant in summonCombatants)
			{
				if (summonCombatant.Combatant)
				{
					result.Add(summonCombatant.Combatant);
				}
			}
			var swapCombatants = combatant.LimitBreakCardPrefab.GetComponentsInChildren<SwapCombatant>(true);
			foreach (var swapCombatant in swapCombatants)
			{
				if (swapCombatant.Combatant)
				{
					result.Add(swapCombatant.Combatant);
				}
			}
		}
	}

	public bool ContainsMaterial(CraftingMaterial material, EDungeonDifficulty difficulty)
	{
		// The rewards are sorted here, but the order does not affect the result.
		var rewards = GetSortedRewards(difficulty);

		foreach (var t in rewards)
		{
			// Explicit crafting material rewards match by Id.
			if (t.rewardType == Reward.RewardType.CraftingMaterial && t.craftingMaterial.Id == material.Id)
			{
				return true;
			}
		}
		var craftingMaterialRewards = GetRewards<CraftingMaterialReward>(difficulty);
		foreach (var reward in craftingMaterialRewards)
		{
			// Drop tables match whether or not they hide individual materials.
			foreach (var dropRate in reward.dropRates)
			{
				if (dropRate.reward.Id == material.Id)
				{
					return true;
				}
			}
		}

		var previewableCraftingMaterialRewards = GetRewards<PreviewableCraftingMaterialReward>(difficulty);
		// A previewable reward matches on rarity alone, so any material of that rarity counts.
		return previewableCraftingMaterialRewards.Any(x => x.rarity == material.rarity);
	}

	/// <summary>
	/// Returns false for every wildcard and difficulty.
	/// </summary>
	public bool ContainsWildcard(Wildcard wildcard, EDungeonDifficulty difficulty)
	{
		return false;
	}

	public bool ContainsRandomDropMaterial(CraftingMaterial m, EDungeonDifficulty difficulty)
	{
		var craftingMaterialRewards = GetRewards<CraftingMaterialReward>(difficulty);
		foreach (var reward in craftingMaterialRewards)
		{
			// Unlike ContainsMaterial, explicit rewards are ignored here, and drop tables that
			// hide their materials do not count.
			if (!reward.dontShowIndividualMaterials && reward.dropRates.Any(x => x.reward.Id == m.Id))
			{
				return true;
			}
		}
		var previewableCraftingMaterialRewards = GetRewards<PreviewableCraftingMaterialReward>(difficulty);
		return previewableCraftingMaterialRewards.Any(x => x.rarity == m.rarity);
	}

	/// <summary>
	/// Checks explicit rewards and visible drop tables; rarity-only previewable rewards are not
	/// counted.
	/// </summary>
	public bool ContainsTargetedMaterial(CraftingMaterial m, EDungeonDifficulty difficulty)
	{
		var specificRewards = GetSortedRewards(difficulty);
		if (specificRewards.Where(x => x.rewardType == Reward.RewardType.CraftingMaterial).Any(x => x.craftingMaterial.Id == m.Id))
		{
			return true;
		}

		var craftingMaterialRewards = GetRewards<CraftingMaterialReward>(difficulty);
		foreach (var reward in craftingMaterialRewards)
		{
			if (!reward.dontShowIndividualMaterials && reward.dropRates.Any(x => x.reward.Id == m.Id))
			{
				return true;
			}
		}

		return false;
	}

	public bool ContainsFeederCard(GoToRelevantDungeonUI.FeederCardRequirements requirements, EDungeonDifficulty difficulty)
	{
		var craftingMaterialRewards = GetRewards<FeederCardReward>(difficulty);
		foreach (var reward in craftingMaterialRewards)
		{
			foreach (var dropRate in reward.dropRates)
			{
				// Without a specific rarity, any feeder reward with at least one drop rate
				// matches; a reward with an empty drop table never matches.
				if (requirements.SpecificRarity)
				{
					if (dropRate.reward.rarity == requirements.Rarity) {
						return true;
					}
				} else {
					return true;
				}
			}
		}
		return false;
	}

	public bool IsChallengeDungeon
    {
		get
        {
			// False when DungeonManager has no sequence for this dungeon.
			DungeonSequence sequence = DungeonManager.Instance.GetSequence(this);
			return sequence != null && sequence.IsChallengeDungeonSequence;
        }
    }
}
