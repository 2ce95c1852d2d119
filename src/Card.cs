/*
 * Holds one card's design data (speed, rarity, element, type, level curves, evolution tree) and
 * one player's progress on it (level, experience, evolution count, rolled evolution gains). It
 * converts both to and from plain objects: CardPersistence for saves and CardConfig for config
 * data. Init, run from Awake or called directly, gathers EffectsToCast from the CardSequencer, and
 * GetEffectsToCast, GetPrimaryEffect, GetValue, UpdateBuffs and the info builders all read that
 * list. In play, OnCast, PerformCardAction and OnActionFinished step CurrentState from Inactive
 * through Charging and PerformingAction to WaitingToFinish. Level and Experience share the raw
 * level and experience fields, so the order in which they are written matters.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[AddComponentMenu("Card/Card")]
[AdvancedInspector(InspectDefaultItems=true)]
public partial class Card : EffectTarget, IConfigResource, ICardFeeder {

	/// <summary>
	/// Creates EffectsToCast at construction; Init repeats the null check, so GetEffectsToCast
	/// never iterates a null list.
	/// </summary>
	public Card() {
		EffectsToCast = new List<GameObject>();
	}

	#region save/load
	[Serializable]
	public partial class EvolutionResult {
		/// <summary>
		/// A named, [Serializable] subclass of UDictionary, keyed by evolution level index, whose
		/// value is the stat gain rolled at that level.
		/// </summary>
		[Serializable]
		public class Levels: UDictionary<int, float> {}

		/// <summary>
		/// Creates statIncreases up front so AddEvolutionResult and CopyFromPersistence can write
		/// keys straight into it.
		/// </summary>
		public EvolutionResult() {
			statIncreases = new Levels();
		}
	}

	public partial class CardPersistence
	{
		/// <summary>
		/// Creates the nested dictionary so GetPersistentData can index into it by target id
		/// without a null check.
		/// </summary>
		public CardPersistence() {
			evolutionResults = new Dictionary<string, Dictionary<int, float>>();
		}
	}

	private partial class CardConfig : ConfigBase
	{
		public CardConfig()
		{

		}
	}

	/// <summary>
	/// Builds a save snapshot. It copies Level through the property, so a hero deck card whose raw
	/// level is above the cap is saved at the capped value. Evolution results are flattened into
	/// target id, then evolution level, then gain.
	/// </summary>
	public CardPersistence GetPersistentData()
	{
		CardPersistence card_persistence = new CardPersistence();
		card_persistence.configId = Id;
		card_persistence.level = Level;
		card_persistence.experience = Experience;
		card_persistence.evolutionLevel = EvolutionLevel;
		card_persistence.addedTime = AddedTime;
		card_persistence.isNew = IsNew;

		// The first save of a card with no persistence id gives it a new GUID. The GUID is kept in
		// the field, so every later snapshot and PersistenceId return the same value.
		if (id == null || id == string.Empty) {
			id = Guid.NewGuid().ToString();
		}
		card_persistence.id = id;

		// Each EvolutionResult becomes a fresh inner dictionary. If two results share a target id,
		// the later one replaces the earlier one's entries.
		foreach (EvolutionResult er in evolutionResults)
		{
			card_persistence.evolutionResults[er.target] = new Dictionary<int, float>();
			foreach (int key in er.statIncreases.Keys)
			{
				card_persistence.evolutionResults[er.target][key] = er.statIncreases[key];
			}
		}

		return card_persistence;
	}

	/// <summary>
	/// Restores progress from a snapshot; the snapshot's configId is not read here. Order matters:
	/// the raw level is written before Experience because the Experience setter levels the card up
	/// or down from the current level. Call this after Init, because Init overwrites addedTime with
	/// Int64.MaxValue.
	/// </summary>
	public void CopyFromPersistence(CardPersistence persistence)
	{
		// Writes the raw field, so no hero-deck clamping happens on load.
		level = persistence.level;
		id = persistence.id;
		// The setter normalises. For example, level 3, a saved experience of 50 and a level-3 cost
		// of 40 end as level 4 with experience 10, as long as CanLevelUp holds.
		Experience = persistence.experience;
		EvolutionLevel = persistence.evolutionLevel;
		AddedTime = persistence.addedTime;	
		// Goes through the property. If a card currently marked new loads false, the setter queues
		// the viewed command to the server.
		IsNew = persistence.isNew;

		// Cleared first so results from an earlier load do not mix with the snapshot's.
		evolutionResults.Clear();

		foreach(string key in persistence.evolutionResults.Keys)
		{
			EvolutionResult result = new EvolutionResult();
			evolutionResults.Add(result);
			result.target = key;

			foreach(int key2 in persistence.evolutionResults[key].Keys)
			{
				result.statIncreases[key2] = persistence.evolutionResults[key][key2];
			}
		}
	}
	#endregion

	#region config

	/// <summary>
	/// Copies every design field into a new CardConfig. Before storing evolutionLevels, it writes
	/// each target's and material's id into its TargetData and MaterialRequirement so LoadConfig
	/// can relink them by id. The list is assigned by reference, so those id writes also land on
	/// this card's own evolutionLevels.
	/// </summary>
	public void GetConfig(ref ConfigBase o)
	{
		o = new CardConfig();
		CardConfig config = o as CardConfig;

		config.cardSpeed = CardSpeed;
		config.chargeTurns = ChargeTurns;
		config.limitBreak = LimitBreak;
		config.brag = Brag;
		config.title = Title;
		config.cardType = CardType;
		config.cardRarity = CardRarity;
		config.relevantSRConfigId = RelevantSRConfigId;
		config.relevantSSRConfigId = RelevantSSRConfigId;
		config.buffDirection = BuffDirection;
		config.buffText = BuffText;
		config.archetypeClass = archetypeClass;
		config.cardElement = CardElement;
		config.attackType = AttackType;
		config.defenseType = DefenseType;
		config.description = description;
		config.experienceLevels = experienceLevels;
		config.experienceFeedLevels = experienceFeedLevels;
		config.goldFeedingCostLevels = goldFeedingCostLevels;
		config.goldResaleLevels = goldResaleLevels;
		config.heroDeckCard = heroDeckCard;
		config.availableInShop = availableInShop;

		// store ids for evolution targets and materials
		foreach (EvolutionLevel el in evolutionLevels) {
			// A target that is not an IConfigResource, null included, keeps whatever targetId it
			// already had and is only logged.
			foreach (EvolutionLevel.TargetData td in el.targets) {
				if (!(td.target is IConfigResource)) {
					Debug.LogError("Missing or invalid evolution target in " + gameObject);
				} else {
					td.targetId = (td.target as IConfigResource).Id;
				}

				foreach (EvolutionLevel.MaterialRequirement mr in td.materialRequirements) {
					if (mr.material == null) {
						Debug.LogError("Missing or invalid material in " + gameObject);
					} else {
						// A null material keeps its previous materialId; otherwise the id is
						// refreshed from the linked resource.
						mr.materialId = mr.material.Id;
					}
				}
			}
		}

		config.evolutionLevels = evolutionLevels;
	}

	/// <summary>
	/// The reverse of GetConfig. o must be a CardConfig; the as-cast gives null for anything else,
	/// and the first field read then throws. References to targets and materials are rebuilt from
	/// the stored ids.
	/// </summary>
	public void LoadConfig(object o)
	{
		CardConfig config = o as CardConfig;

		CardSpeed = config.cardSpeed;
		ChargeTurns = config.chargeTurns;
		LimitBreak = config.limitBreak;
		Brag = config.brag;
		Title = config.title;
		CardType = config.cardType;
		CardRarity = config.cardRarity;
		RelevantSRConfigId = config.relevantSRConfigId;
		RelevantSSRConfigId = config.relevantSSRConfigId;
		BuffDirection = config.buffDirection;
		BuffText = config.buffText;
		archetypeClass = config.archetypeClass;
		CardElement = config.cardElement;
		AttackType = config.attackType;
		DefenseType = config.defenseType;
		description = config.description;
		experienceLevels = config.experienceLevels;
		experienceFeedLevels = config.experienceFeedLevels;
		goldFeedingCostLevels = config.goldFeedingCostLevels;
		goldResaleLevels = config.goldResaleLevels;
		evolutionLevels = config.evolutionLevels;
		heroDeckCard = config.heroDeckCard;
		availableInShop = config.availableInShop;

		// retrieve config for evolution targets
		foreach (EvolutionLevel el in evolutionLevels) {

			// Each target is searched among this card's child EvolutionTarget components, inactive
			// ones included, and the first one in hierarchy order whose config id matches wins. An
			// unmatched target is logged and left null.
			foreach (EvolutionLevel.TargetData td in el.targets) {
				List<EvolutionTarget> targets = GetComponentsInChildren<EvolutionTarget>(true).ToList();
				td.target = targets.Find(x => x is IConfigResource && (x as IConfigResource).Id == td.targetId);
				if (td.target == null) {
					Debug.LogError("Cannot find evolution target with id " + td.targetId);
				}

				foreach (EvolutionLevel.MaterialRequirement mr in td.materialRequirements) {
					// Materials come from the global ConfigResourceManager instead of the
					// hierarchy. A missing one is logged and left null.
					mr.material = ConfigResourceManager.Instance.GetResource<CraftingMaterial>(mr.materialId);
					if (mr.material == null) {
						Debug.LogError("Cannot find crafting material with id " + mr.materialId);
					}
				}
			}
		}
	}
	#endregion

	/// <summary>
	/// The speed name "Custom", compared case-sensitively, uses ChargeTurns as it stands. Any other
	/// name is resolved to a notch count by CardSpeeds.
	/// </summary>
	public int GetChargeNotches(){

		if (CardSpeed == "Custom")
		{
			return ChargeTurns;
		}
		return CardSpeeds.Instance.GetNotches(this);
	}

	/// <summary>
	/// Builds the localisation key from the enum name. For example, SuperRare becomes
	/// "CARD_RARITY_SUPERRARE" before it is localised.
	/// </summary>
	public static String GetRarityString(ECardRarity r)
	{
		return ("CARD_RARITY_" + r.ToString().ToUpper()).Localise();
	}

	/// <summary>
	/// For example, Fire becomes "ELEMENT_FIRE" before it is localised.
	/// </summary>
	public static String GetElementString(ECardElement e)
	{
		return ("ELEMENT_" + e.ToString().ToUpper()).Localise();
	}

	#region types
	/// <summary>
	/// Only SSRare counts here; Mythic, although later in the enum, does not.
	/// </summary>
	public bool IsLegendary(){
		return CardRarity == ECardRarity.SSRare;
	}

	public bool IsSuperRare(){
		return CardRarity == ECardRarity.SuperRare;
	}

	/// <summary>
	/// Buff and DeBuff both count as buffs.
	/// </summary>
	bool IsBuff()
	{
		return CardType == ECardType.Buff || CardType == ECardType.DeBuff; 
	}

	public bool IsAttack()
	{
		return CardType == ECardType.Attack; 
	}

	bool IsDefense()
	{
		return CardType == ECardType.Defense;
	}

	/// <summary>
	/// Returns the colour the on-demand icon reference reports for the inspector.
	/// </summary>
	Color ValidateOnDemandIcon()
	{
		return OnDemandIconImage.GetInspectorColor();
	}

	Color ValidateOnDemandWeapon()
	{
		return onDemandWeaponPrefab.GetInspectorColor();
	}
	#endregion

	#region accesors
	/// <summary>
	/// Null until Init has run, because Init is where the sequencer is looked up.
	/// </summary>
	public CardSequencer Sequencer { get { return _Sequencer; } } 

	public long AddedTime { get { return(addedTime);} set{ addedTime = value;} }

	/// <summary>
	/// Acts only when the value changes. Clearing the flag queues a "set_card_as_viewed" command
	/// carrying a full persistence snapshot, which may also assign the card's GUID. Setting it to
	/// true sends nothing. The packet's validator logs the server response and accepts any
	/// response.
	/// </summary>
	public bool IsNew { get { return(isNew);} 
		set
		{
			if (value != isNew)
			{
				isNew = value;
				if (!isNew)
				{
					CommandManager.Command command = new CommandManager.Command();
					command.cmd = "set_card_as_viewed";
					command.args.Add("card", GetPersistentData());
					CommandManager.Packet packet = new CommandManager.Packet();
					packet.commands.Add(command);
					packet.validate = (response) =>
					{
						Debug.Log("Server  response: " + response);
						return (true);
					};
					CommandManager.Instance.AddPacket(packet);
				}
			}
		}
	}

	/// <summary>
	/// A plain accessor with no clamping; only SetEvolutionLevel clamps against
	/// evolutionLevels.Count.
	/// </summary>
	public int EvolutionLevel { get { return (evolutionLevel); } set { evolutionLevel = value; } } // 0: not evolved, 1: evolved once etc

	/// <summary>
	/// With three evolution levels defined, an EvolutionLevel of 3 or more counts as maxed.
	/// </summary>
	public bool IsMaxEvolutionLevel { get { return (evolutionLevels.Count <= EvolutionLevel); } }

	/// <summary>
	/// A card can evolve once evolutions remain and it has reached its level cap, which is when
	/// CanLevelUp is false.
	/// </summary>
	public bool IsReadyToEvolve { get { return (!IsMaxEvolutionLevel && !CanLevelUp); } }

	/// <summary>
	/// Disabled either by the flag or by at least one active DisableCard effect on the card.
	/// </summary>
	public bool IsDisabled()
	{
		if (Disabled)
		{
			return true;
		}
		if (GetActiveEffectsOfType<DisableCard>(false).Count > 0)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Upserts by target id. It creates the target's record if none exists, then overwrites any
	/// gain already stored for that level.
	/// </summary>
	public void AddEvolutionResult(string id, int level, float value)
	{
		EvolutionResult result = evolutionResults.Find((x) => x.target == id);

		if(result == null)
		{
			result = new EvolutionResult();
			result.target = id;
			evolutionResults.Add(result);
		}

		result.statIncreases[level] = value;
	}

	/// <summary>
	/// Reports whether a gain was rolled for this target and level. The stored gain is clamped to
	/// 0..1, so 1.3 reads as 1. A missing target or level returns false with result 0.
	/// </summary>
	public bool GetEvolutionResult(string id, int level, out float result)
	{
		EvolutionResult r = evolutionResults.Find((x) => x.target == id);
		
		result = 0f;
		
		if(r != null)
		{
			if (r.statIncreases.ContainsKey (level))
			{
				result = Mathf.Clamp01(r.statIncreases[level]);
				return (true);
			}
			else
			{
				return (false);
			}
		}
		else
		{
			return (false);
		}
	
	}

	/// <summary>
	/// Computes the displayed stat range for one target at one evolution level. The base comes from
	/// the dupes table for this rarity and the target's category, and is 0 when the table or its
	/// row is missing. For example, a base of 5 with increases of 2 and 4 gives 7 and 9. Any
	/// fractional part is dropped by the int cast. An evo_level out of range, or an unknown target,
	/// yields 0 and 0.
	/// </summary>
	public void GetEvolutionMinMax(int evo_level, string target_id, out int min, out int max)
	{
		int baseStatIncrease = 0;
		min = 0;
		max = 0;

		if(evo_level < evolutionLevels.Count)
		{
			EvolutionLevel evoLevel = evolutionLevels[evo_level];
			EvolutionLevel.TargetData evoTargetData = evoLevel.targets.Find(x => (x.target as IConfigResource).Id == target_id);
			if (evoTargetData != null && EvoDupesRequirement.Instance != null)
			{
				EvoDupesRequirement.DupesRequirement dupesRequirement = EvoDupesRequirement.Instance.getDupes(CardRarity, evoTargetData.evolutionStatIncreaseCategory);
				if (dupesRequirement != null)
				{
					baseStatIncrease = dupesRequirement.statIncrease;
				}
			}
		
		
			if(evoTargetData != null)
			{
				min = (int)(baseStatIncrease + evoTargetData.MinStatIncrease);
				max = (int)(baseStatIncrease + evoTargetData.MaxStatIncrease);
			}
		}
	}
	#endregion


	#region ICardFeeder
	/// <summary>
	/// The design-data id shared by every copy of this card, or null when no ConfigId is set.
	/// PersistenceId is the per-copy GUID instead.
	/// </summary>
	public string Id {
		get { return configId == null ? null : configId.Value; }
	}

	/// <summary>
	/// Replaces the ConfigId object instead of editing it, so no other holder of the old instance
	/// sees the change.
	/// </summary>
	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	public string PersistenceId { get{ return(id); } set { id = value;}}

	public string FeederName { get { return (Title); } }
	public ECardElement FeederElement { get { return (CardElement); } }
	public ECardRarity FeederRarity { get { return (CardRarity); } }

	#endregion

	/// <summary>
	/// Unity calls Reset when the component is added or reset in the editor, so each new card
	/// starts with a fresh config id.
	/// </summary>
	void Reset()
	{
		ResetId();
	}

	/// <summary>
	/// With N total levels the top level index is N-1. For example, with N = 30, level 28 can still
	/// level up and level 29 cannot. It reads the raw field, not the clamped Level.
	/// </summary>
	public bool CanLevelUp
	{
		get { return CardManager.Instance.GetTotalLevels(CardRarity) - 1 > level; }
	}

	/// <summary>
	/// Only while onboarding holds the "HighLevelCardFeed" string. It warns at half progress or
	/// more: with 20 levels, Level 9 gives 10/20 = 0.5 and warns.
	/// </summary>
	public bool WarnHighLevel
	{
		get
		{
			if (Onboarding.OnboardingManager.Instance.HasString ("HighLevelCardFeed"))
			{
				float levelPerc = (float)(Level + 1)/(float)CardManager.Instance.GetTotalLevels(CardRarity);
				return levelPerc >= 0.5f;
			}	
			return false;
		}
	}

	/// <summary>
	/// Warns for Rare and every rarity above it, only while onboarding holds "RareCardFeed".
	/// </summary>
	public bool WarnRarity
	{
		get
		{
			if (Onboarding.OnboardingManager.Instance.HasString ("RareCardFeed") && CardRarity != Card.ECardRarity.Common && CardRarity != Card.ECardRarity.Uncommon)
			{
				return true;
			}
			
			return false;
		}
	}

	#region variables
	/// <summary>
	/// Never returns null or empty: an unset description yields a fixed placeholder sentence.
	/// </summary>
	public string Description
	{
		get
		{
			if (description == null || description==string.Empty)
			{
				return ("This card's description needs to be setup");
			}
			
			return description;
		}
	}

	/// <summary>
	/// Only hero deck cards are capped, and only while a CardManager exists. For example, a raw
	/// level of 35 with 30 total levels reads as 29. Other cards return the raw field, which may
	/// exceed the cap.
	/// </summary>
	public int Level
	{
		get
		{
			int l = level;
			if (CardManager.Instance && heroDeckCard)
			{
				int maxLevel = CardManager.Instance.GetTotalLevels(CardRarity) - 1;
				if (l > maxLevel)
				{
					l = maxLevel;
				}
			}
			return l;
		}
		set { level = value; }
	}

	/// <summary>
	/// Normalises after every write. Upward, with level 2, a cost of 100 at level 2 and 150 at
	/// level 3, writing 270 gives level 3 with 170, then level 4 with 20. At the cap the leftover
	/// stays even if it exceeds the cost. Downward, negative experience borrows from lower levels:
	/// at level 3 with -30 and a level-2 cost of 100, the card drops to level 2 with 70. At level 0
	/// a negative value stays.
	/// </summary>
	public int Experience
	{ 
		get { return experience; }
		set
		{ 
			experience = value;
			while (CanLevelUp && experience >= GetExperienceToNextLevel())
			{
				Debug.Log (String.Format ("Card {0} levelling up from level {1} to level {2}", Title, level, level + 1));
				experience -= GetExperienceToNextLevel();
				level++;
			}
			
			while (level > 0 && experience < 0)
			{
				level--;
				experience += GetExperienceToNextLevel();
			}
		}
	}

	/// <summary>
	/// The experience this card gives when fed into card; a matching element that is not Neutral
	/// applies the manager's scalar. For example, with 30 levels, a feed value of 500 at index 29,
	/// EvolutionLevel 2 and a feed value of 40 at the current level: 500*2+40 = 1040, and a scalar
	/// of 1.5 makes it 1560.
	/// </summary>
	public int GetExperienceFeedValue(Card card)
	{
		float scalar = 1f;

		if (CardElement != ECardElement.Neutral && CardElement == card.CardElement)
		{
			scalar = CardManager.Instance.MatchingCardElementFeederScalar;
		}

		// Despite its name, this holds the top level index, so each past evolution is valued as a
		// fully levelled card.
		int extraEvos = CardManager.Instance.GetTotalLevels(CardRarity) - 1;
		int xp = (experienceFeedLevels.ComputeLevelValue(extraEvos) * EvolutionLevel) + experienceFeedLevels.ComputeLevelValue(Level);

		xp = (int)(xp * scalar);

		return (xp);
	}

	public int GetResaleValue()
	{
		return (goldResaleLevels.ComputeLevelValue(Level));
	}

	/// <summary>
	/// Interpolates linearly between the manager's minimum and maximum percentages by raw level.
	/// For example, min 20, max 80, level 10 and 31 levels give 20 + 60*10/30 = 40.
	/// </summary>
	public int GetMaterialResalePercentage()
	{
		return (int) (CardManager.Instance.minResaleMaterialsPercentage + (CardManager.Instance.maxResaleMaterialsPercentage - CardManager.Instance.minResaleMaterialsPercentage) * (float)level / (CardManager.Instance.GetTotalLevels(CardRarity) - 1));
	}

	/// <summary>
	/// Experience ever spent on this copy: the current experience, plus the cost of every level
	/// below Level, plus, for each past evolution, the costs of all N level indices 0..N-1. For
	/// example, with costs 10, 20 and 30, one evolution, Level 1 and Experience 5: 5 + 10 + 60 =
	/// 75.
	/// </summary>
	public int GetTotalExperience()
	{
		int xp = Experience;

		for (int lvl = 0; lvl < Level; lvl++)
		{
			xp += experienceLevels.ComputeLevelValue(lvl);		
		}
		
		int totalLevels = CardManager.Instance.GetTotalLevels(CardRarity);
		for(int lvl = 0; lvl < EvolutionLevel; lvl++)
		{
			for (int lv = 0; lv < totalLevels; lv++)
			{
				xp += experienceLevels.ComputeLevelValue(lv);
			}
		}


		return (xp);
	}

	/// <summary>
	/// While the Black2 debug switch is on, every level costs 1 experience, which also speeds the
	/// Experience setter's loops.
	/// </summary>
	public int GetExperienceToNextLevel()
	{
		if (BMT.Menu.Black2)
			return 1;

		return (experienceLevels.ComputeLevelValue(Level));
	}
	
	/// <summary>
	/// Same as the parameterless overload, but for any level index rather than the current one.
	/// </summary>
	public int GetExperienceToNextLevel(int l)
	{
		if (BMT.Menu.Black2)
			return 1;

		return(experienceLevels.ComputeLevelValue(l));
		
	}
	
	public int GetFeedingCost()
	{
		return (goldFeedingCostLevels.ComputeLevelValue(Level));
	}
	
	/// <summary>
	/// A signed experience distance from the point (l, e) to the current point, positive when the
	/// card is ahead. For example, with costs of 100 at level 2 and 150 at level 3, current Level 4
	/// with Experience 30, and l = 2, e = 40: (100-40) + 150 + 30 = 240.
	/// </summary>
	public int GetExperienceDelta(int l, int e)
	{
		if (l == Level)
		{
			int diff = Experience - e;
			return (diff);
		}
		
		int delta = 0;
		int minLevel = Mathf.Min(Level, l);
		int maxLevel = Mathf.Max(Level, l);
		
		// e1 is the experience at the lower point and e2 at the higher one, whichever of the two
		// points each belongs to.
		int e1 = Level <= l ? Experience : e;
		int e2= Level >= l ? Experience : e;
		
		delta = experienceLevels.ComputeLevelValue(minLevel) - e1;
		
		for (int i = minLevel + 1 ; i < maxLevel; ++i)
		{
			delta += experienceLevels.ComputeLevelValue(i);
		}
		
		delta += e2;

		// The sum is always measured upward, so the sign is flipped when the current point is the
		// lower one.
		return Level <= l ? -delta : delta;
	}

	#endregion

	#region internals
	
	/// <summary>
	/// Does nothing when no ConfigPatchManager exists.
	/// </summary>
	public void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<CardConfig>(this, false);
		}
	}
	/// <summary>
	/// Defers to Init. Init's guard makes a direct Init call before Awake harmless, and
	/// EffectTarget's own Awake runs only through Init.
	/// </summary>
	protected override void Awake()
	{
		Init();
	}

	/// <summary>
	/// The steps run in order. Config patches come first so CardType and the other patched values
	/// are in place before effects are gathered and synced. The state is reset to Inactive, then
	/// the sequencer's targeting effects and their counter-attack triggered effects are collected,
	/// each object only once.
	/// </summary>
	public void Init()
	{
		if (hasDoneInit)
		{
			return;
		}

		ApplyConfigPatches ();

		if (EffectsToCast == null) {
			EffectsToCast = new List<GameObject> ();
		}

		CurrentState = ECardState.Inactive;
		base.Awake();
		
		// A CardSequencer on the same object is required, since the loop below reads its Sequencer
		// without a null check.
		_Sequencer = GetComponent<CardSequencer>();
		CardButton = GetComponentInChildren<CardButton>();
		
		foreach (CardSequenceElement cse in _Sequencer.Sequencer)
		{
			foreach (Targeting t in cse.targetEffects)
			{
				if (t && !EffectsToCast.Contains(t.gameObject))
				{
					EffectsToCast.Add(t.gameObject);
				}
				
				// A counter-attack response brings in the effect it triggers, so GetEffectsToCast
				// also finds that effect's components. GetValue relies on this to leave counter
				// damage out.
				CombatantAttackResponse car = t.gameObject.GetComponent<CombatantAttackResponse>();
				
				if (car)
				{
					if (car.TriggeredEffect && !EffectsToCast.Contains(car.TriggeredEffect.gameObject))
					{
						EffectsToCast.Add(car.TriggeredEffect.gameObject);
					}
				}
			}
		}
		
		// On attack cards whose primary effect hits a single enemy, every other single-enemy
		// CombatantTargeting is set to sync with it.
		if (CardType == ECardType.Attack)
		{
			Targeting target = GetPrimaryEffect ();
			
			CombatantTargeting targetEffect = target as CombatantTargeting;
			
			if (targetEffect && targetEffect.TargetFaction == Targeting.ETargetFaction.Enemy && targetEffect.TargetMode == Targeting.ETargetMode.Single)
			{
				
				List<CombatantTargeting> combatantTargets = GetEffectsToCast<CombatantTargeting>();
				
				for (int i = 0; i < combatantTargets.Count; ++i)
				{
					if (combatantTargets[i] != targetEffect && combatantTargets[i].TargetFaction == Targeting.ETargetFaction.Enemy && combatantTargets[i].TargetMode == Targeting.ETargetMode.Single)
					{
						combatantTargets[i].SyncWith = targetEffect;
					}
				}
			}
		}
		
		PerkActivator = GetComponent<PerkActivator>();
		// A placeholder until persistence or the AddedTime setter supplies the real value.
		addedTime = Int64.MaxValue;
		hasDoneInit = true;
	}

	/// <summary>
	/// Returns one component per effect object, the one GetComponent finds, in EffectsToCast order.
	/// Destroyed objects and objects without a T are skipped, and nothing found gives an empty
	/// list.
	/// </summary>
	public List<T> GetEffectsToCast<T>() where T: MonoBehaviour
	{
		List<T> effects = new List<T> ();
		
		foreach (GameObject effect in EffectsToCast)
		{
			if (effect)
			{
				T component = effect.GetComponent<T>();
				
				if (component)
				{
					effects.Add(component);
				}
			}
		}
		
		return (effects);
	}

	/// <summary>
	/// Starts play: the card moves from Inactive to Charging. A wrong state is only logged and the
	/// rest still runs. A perked-up activator that must announce its perk plays a sound and shows a
	/// floater on the owner. The sequencer then reports the effect targets, and the owner's
	/// performer starts charging against them before the OnCast trigger fires.
	/// </summary>
	public void OnCast()
	{
		if (CurrentState == ECardState.Inactive)
		{
			CurrentState = ECardState.Charging;
		}
		else
		{
			Debug.LogError("Trying to charge a card that isn't in the correct state (" + CurrentState + ") [" + Title + "]");
		}

		PerkActivator perk = GetComponent<PerkActivator>();

		if (perk && perk.PerkedUp && perk.NeedsToInformOfPerk)
		{
			SoundManager.Instance.PlaySound(SoundManager.ESound.PERK_ACTIVATED);
			CombatantLog.CreateFloater(Game.FloatyTextType.Generic, Owner, "EFFECT_PERK_ACTIVATE".Localise());
		}

		if (_Sequencer)
		{
			// call on card played to respo
			List<GameObject> effectTargets = _Sequencer.OnCardPlayed(Owner);

			// Needs an action instance, an owner and the owner's performer; otherwise no charging
			// animation starts, but the trigger still fires.
			if (ActionInstance && Owner && Owner.Performer)
			{
				// Go with details set by Owner via Performer
				List<Performer> targetPerformers = new List<Performer>();
				foreach(GameObject effectTarget in effectTargets)
				{
					if (effectTarget)
					{
						Combatant targetCombatant = effectTarget.GetComponent<Combatant>();
						if(targetCombatant != null && targetCombatant.Performer != null)
						{
							targetPerformers.Add(targetCombatant.Performer);
						}
					}
				}

				// When no target is a combatant, as when the card targets other cards, each target
				// card's owner performer is used instead.
				if(targetPerformers.Count == 0)
				{
					foreach(GameObject effectTarget in effectTargets)
					{
						if (effectTarget)
						{
							Card targetCard = effectTarget.GetComponent<Card>();
							if(targetCard != null && targetCard.Owner != null && targetCard.Owner.Performer != null)
							{
								targetPerformers.Add(targetCard.Owner.Performer);
							}
						}
					}
				}

				Owner.Performer.BeginChargingAction(ActionInstance, targetPerformers);
			}

			_Sequencer.FireCardTrigger(CardSequencer.TriggerType.OnCast);
		}
	}
	
	/// <summary>
	/// Moves the card from Charging to PerformingAction; a wrong state is only logged. Limit break
	/// cards show the announcement banner, with its sound only when the owner has an archetype,
	/// before the OnCharged trigger fires.
	/// </summary>
	public void PerformCardAction()
	{
		if (CurrentState == ECardState.Charging)
		{
			CurrentState = ECardState.PerformingAction;
		}
		else
		{
			Debug.LogError("Trying to cast a card that isn't in the correct state (" + CurrentState + ") [" + Title + "]");
		}

		if (LimitBreak && Game.Instance.LimitBreakAnnounce)
		{
            bool playSFX = false;
            if (Owner && Owner.Archetype != null)
            {
                playSFX = true;
            }

            Game.Instance.LimitBreakAnnounce.Show(playSFX, Title.Localise());
		}

		if (_Sequencer)
		{
			_Sequencer.FireCardTrigger(CardSequencer.TriggerType.OnCharged);
		}
	}
	
	/// <summary>
	/// Moves the card from PerformingAction to WaitingToFinish and hands it to the owner to wait
	/// on. Owner must be set here. The card's button is then detached from it.
	/// </summary>
	public void OnActionFinished()
	{
		if (CurrentState == ECardState.PerformingAction)
		{
			CurrentState = ECardState.WaitingToFinish;
		}
		else
		{
			Debug.LogError("Trying to finish a card from the wrong state (" + CurrentState + ") [" + Title + "]");
		}

		Owner.WaitForCardToFinish(this);
		if (CardButton)
		{
			CardButton.Card = null;
		}
	}
	
	/// <summary>
	/// Lets the sequencer react when the owning combatant dies.
	/// </summary>
	public void OnOwnerDestroyed()
	{
		if (_Sequencer)
		{
			_Sequencer.FireCardTrigger(CardSequencer.TriggerType.OnOwnerDeath);
		}
	}

	/// <summary>
	/// True only while Charging or PerformingAction.
	/// </summary>
	public bool IsActive()
	{
		return (CurrentState != ECardState.Inactive && CurrentState != ECardState.WaitingToFinish);
	}
	
	/// <summary>
	/// Uses the current, possibly capped, Level.
	/// </summary>
	public void GetValue(ref int base_value, ref int buffed_value, ref bool percentage_buff)
	{
		GetValue(Level, ref base_value, ref buffed_value, ref percentage_buff);
	}

	/// <summary>
	/// Computes the display numbers for the card's type, and leaves 0 for Action and Tactic. Attack
	/// values are negative sums of damage. Defense values add shields and heals, and Buff and
	/// DeBuff values add scaler and turn-speed values.
	/// </summary>
	public void GetValue(int card_level, ref int base_value, ref int buffed_value, ref bool percentage_buff)
	{
		// percentage_buff is not reset; only the Buff and DeBuff branch writes it.
		base_value = buffed_value = 0;
		
		if (CardType == ECardType.Attack)
		{
			List<DealDamage> damageEffects = GetEffectsToCast<DealDamage>();
			List<CombatantAttackResponse> counterEffects = GetEffectsToCast<CombatantAttackResponse>();
			
			foreach (DealDamage damage in damageEffects)
			{
				Charge charge = damage.GetComponent<Charge>();
				bool isFlurryCharge = (charge as FlurryCharge) != null;

				// NOTE: we're leaving in the charge checks here, eg., for flurry charge
				if (charge == null || isFlurryCharge)
				{
					// Charge-driven damage, other than flurry, and perk damage are left out.
					if (damage.GetComponent<Perk>() == null)
					{
						// don't shown damage dealt from counter-attacks, as it's not realistic
						if(counterEffects.Count == 0 || counterEffects.FindIndex(x => x.TriggeredEffect == damage) == -1)
						{
							// Damage accumulates as negative numbers: two hits of 30 and 20 give
							// -50.
							base_value = base_value - damage.GetValue(card_level);
							buffed_value = buffed_value - damage.GetBuffedValue(card_level);
						}
					}
				}
			}
			
			List<CombatantAttackUp> attackUbEffects = GetEffectsToCast<CombatantAttackUp>();

			for (int i = 0; i < attackUbEffects.Count; ++i)
			{
				if (attackUbEffects[i].UseCurrentShieldValue)
				{
					// NOTE: assuming this hasn't been intended for perks and update info display accordingly
					Perk perk = attackUbEffects[i].GetComponent<Perk>();
					PerkActivator activator = GetComponent<PerkActivator>();
					if (perk && (activator == null || activator.PerkedUp == false))
					{
						continue;
					}

					// Attack-up from the shield value raises only the buffed figure, so base and
					// buffed differ. Perk-owned ones count only while the card's activator is
					// perked up.
					buffed_value = buffed_value + attackUbEffects[i].GetAbsoluteOrShieldValue(card_level);
				}
			}
		}
		else if (CardType == ECardType.Defense)
		{
			// only take shield data
			List<Shield> shieldEffects = GetEffectsToCast<Shield>();
			List<Heal> healEffects = GetEffectsToCast<Heal>();
			
			// When a card both heals and shields, only the kind its primary effect belongs to is
			// shown.
			if (healEffects.Count > 0 && shieldEffects.Count > 0)
			{
				Targeting primaryTargeting = GetPrimaryEffect ();
				
				if (primaryTargeting)
				{
					CardEffectBase effectBase = primaryTargeting.GetComponent<CardEffectBase>();
					
					if (effectBase)
					{
						if (effectBase as Heal)
						{
							foreach (Heal heal in healEffects)
							{
								if (heal.GetComponent<Charge>() == null && heal.GetComponent<Perk>() == null)
								{
									base_value = base_value + heal.GetValue(card_level);
									buffed_value = buffed_value + heal.GetBuffedValue(card_level);
								}
							}
						}
						else if (effectBase as Shield)
						{
							foreach (Shield shield in shieldEffects)
							{
								base_value = base_value + shield.GetHealth(card_level);
								buffed_value = buffed_value + shield.GetBuffedHealth(card_level);
							}
							
						}
						
					}
				}
			}
			else
			{
				foreach (Shield shield in shieldEffects)
				{
					base_value = base_value + shield.GetHealth(card_level);
					buffed_value = buffed_value + shield.GetBuffedHealth(card_level);
				}
				
				// Heals without a charge or perk are preferred. If there are none, perk-free heals
				// are used even when they are charged.
				bool candidateFound = false;
				foreach (Heal heal in healEffects)
				{
					if (heal.GetComponent<Charge>() == null && heal.GetComponent<Perk>() == null)
					{
						candidateFound = true;
						base_value = base_value + heal.GetValue(card_level);
						buffed_value = buffed_value + heal.GetBuffedValue(card_level);
					}
				}
				
				if (!candidateFound)
				{
					foreach (Heal heal in healEffects)
					{
						if (heal.GetComponent<Perk>() == null)
						{
							base_value = base_value + heal.GetValue(card_level);
							buffed_value = buffed_value + heal.GetBuffedValue(card_level);
						}
					}
				}
			}
			
		}
		else if (CardType == ECardType.Buff || CardType == ECardType.DeBuff)
		{
			List<HealthModificationScaler> buffEffects = GetEffectsToCast<HealthModificationScaler>();
			foreach (HealthModificationScaler effect in buffEffects)
			{
				if (effect.UseAbsoluteOrShieldValue())
				{
					// Absolute and percentage values are rounded to whole numbers. percentage_buff
					// ends as the kind of the last scaler processed.
					base_value = base_value + (int)Mathf.Round(effect.GetAbsoluteOrShieldValue(card_level));
					buffed_value = buffed_value + (int)Mathf.Round(effect.GetAbsoluteOrShieldValue(card_level));
					percentage_buff = false;
				}
				else
				{
					base_value = base_value + (int)Mathf.Round(effect.GetPercentageValue(card_level));
					buffed_value = buffed_value + (int)Mathf.Round(effect.GetPercentageValue(card_level));
					percentage_buff = true;
				}
			}
			
			List<TurnSpeedModifier> turnSpeedChange = GetEffectsToCast<TurnSpeedModifier>();
			
			foreach (TurnSpeedModifier turnSpeedModifier in turnSpeedChange)
			{
				base_value = base_value + (int)Mathf.Round(turnSpeedModifier.GetValue(card_level));
				buffed_value = buffed_value + (int)Mathf.Round(turnSpeedModifier.GetValue(card_level));
			}
		}

	}

	/// <summary>
	/// Uppercase RRGGBB with alpha dropped; for example, (255, 128, 0) becomes "FF8000".
	/// </summary>
	public static String ColorToHex(Color32 color)
	{
		string hex = color.r.ToString("X2") + color.g.ToString("X2") + color.b.ToString("X2");
		return hex;
	}

	/// <summary>
	/// Limit break titles are framed with asterisks, as "* Name *".
	/// </summary>
	public String GetColouredTitle()
	{	
		if (LimitBreak)
		{
			return (String.Format ("* {0} *", Title.Localise()));
		}
		
		return Title.Localise();
	}
	
	/// <summary>
	/// Attack cards get the attack icon. Defense cards get the defend icon if any child, inactive
	/// ones included, has a Shield, otherwise the heal icon if one has a Heal. Every other case
	/// returns null.
	/// </summary>
	public Sprite GetCardTypeIcon()
	{
		if (CardType == ECardType.Attack)
		{
			return(CardManager.Instance.GetCardTypeIcon(ECardTypeIcon.Attack));
		}
		
		if (CardType == ECardType.Defense)
		{
			// double checking for poorly implemented code:
			Shield[] shields = GetComponentsInChildren<Shield>(true);
			
			if (shields.Length > 0)
			{
				return(CardManager.Instance.GetCardTypeIcon(ECardTypeIcon.Defend));
			}
			
			Heal[] heal = GetComponentsInChildren<Heal>(true);
			if (heal.Length > 0)
			{
				return(CardManager.Instance.GetCardTypeIcon(ECardTypeIcon.Heal));
			}
		}
		
		return null;
	}

	/// <summary>
	/// Adding or removing an effect on the card flags the owner to recompute its card values.
	/// </summary>
	public override void OnEffectAdded(GameObject effect)
	{
		base.OnEffectAdded(effect);
		if (Owner)
		{
			Owner.RefreshCardValues = true;
		}
	}

	public override void OnEffectRemoved(CardEffectBase effect)
	{
		base.OnEffectRemoved(effect);
		if (Owner)
		{
			Owner.RefreshCardValues = true;
		}
	}


	/// <summary>
	/// For an effect held by a NotchCharge, and only while this card is Inactive or Charging, tells
	/// whether the effect will have run out before this card fires. A current value below zero
	/// counts as 0. For example, an end value of 5 and a current value of 3 leave 2; if the card
	/// needs 3 modified notches, the effect expires. Owner must be set in that case.
	/// </summary>
	bool WillExpireBeforeCast(CardEffectBase effect)
	{
		NotchCharge charge = effect.GetComponent<NotchCharge>();
		if (charge)
		{
			// should only be used to calculate, before the card has already been charging
			if (CurrentState == ECardState.Inactive || CurrentState == ECardState.Charging)
			{
				int curValue = (int)charge.ChargeCounter.CurrentValue;
				if (curValue < 0) { curValue = 0; }
				int remainingValue = (int)(charge.ChargeCounter.EndValue - curValue);

				int notches = Owner.GetModifiedNotches(GetChargeNotches(), this);
				if (notches > remainingValue)
				{
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Recomputes the buff fields on every cast effect. Everything is reset to neutral first. Each
	/// damage effect then combines the outgoing health scalers and card stat modifiers that match
	/// it: factors multiply and absolutes add. Heals and shields use only matching card stat
	/// modifiers that will not expire first. Damage effects also get the modifier lists of active
	/// AddModifiers.
	/// </summary>
	public void UpdateBuffs()
	{
		// first ensure that no values are buffed
		List<HealthModifier> healthMods = GetEffectsToCast<HealthModifier>();

		for (int i = 0; i < healthMods.Count; ++i)
		{
			healthMods[i].BuffFactor = 1f;
			healthMods[i].BuffAbsolute = 0;
			// A fresh list each call keeps the AddRange below from piling up repeats across calls.
			healthMods[i].AdditionalModifiers = new List<string> ();
		}
		
		// Active card stat modifiers and AddModifiers are gathered once and shared by the damage,
		// heal and shield passes.
		List<CardStatsModifier> cardMods = GetActiveEffectsOfType<CardStatsModifier>(true);
		List<AddModifiers> addMods = GetActiveEffectsOfType<AddModifiers>(true);
		
		{
			List<DealDamage> effects = GetEffectsToCast<DealDamage>();

			foreach (DealDamage effect in effects)
			{
				List<HealthModificationScaler> calculatedHealthEffects = new List<HealthModificationScaler>();
				List<CardStatsModifier> calculatedCardEffects = new List<CardStatsModifier>();

				// Without an owner, a damage effect's match lists stay empty, so it gets whatever
				// the combine methods return for no modifiers.
				if (Owner)
				{
					List<HealthModificationScaler> healthEffects = GetActiveEffectsOfType<HealthModificationScaler>(true);

					foreach (HealthModificationScaler hme in healthEffects)
					{
						// A scaler that will lapse before this card fires is not counted toward
						// the preview.
						if (WillExpireBeforeCast(hme))
						{
							continue;
						}

						if (hme.Direction == HealthModificationScaler.EScalerDirection.Outgoing)
						{
							if (hme.Match(effect))
							{
								calculatedHealthEffects.Add(hme);
							}
							// NOTE: this will be inaccurate if there's a weapon-specific precedence required
							else if (Owner && hme.Match(Owner))
							{
								// When a scaler does not match the effect itself, a match on the
								// owner still counts.
								calculatedHealthEffects.Add(hme);
							}
						}
					}

					// Card stat modifiers for damage are not filtered by WillExpireBeforeCast,
					// unlike in the heal and shield passes.
					foreach (CardStatsModifier csm in cardMods)
					{
						if (csm.Match (effect.ModifierTypes))
						{
							calculatedCardEffects.Add (csm);
						}
					}
				}

				float combinedFactor = HealthModificationScaler.GetCombinedFactor (calculatedHealthEffects) * CardStatsModifier.GetCombinedFactor (calculatedCardEffects);
				int combinedAbsolute = HealthModificationScaler.GetCombinedAbsoluteValue (calculatedHealthEffects) + CardStatsModifier.GetCombinedAbsoluteValue (calculatedCardEffects);

				effect.BuffFactor = combinedFactor;
				effect.BuffAbsolute = combinedAbsolute;

				foreach(AddModifiers addMod in addMods)
				{
					effect.AdditionalModifiers.AddRange(addMod.Modifiers);
				}
			}

			{
				List<Heal> healEffects = GetEffectsToCast<Heal>();
				
				foreach (Heal effect in healEffects)
				{
					// This scaler list is never filled, so heals are shaped only by card stat
					// modifiers.
					List<HealthModificationScaler> calculatedHealthEffects = new List<HealthModificationScaler>();
					List<CardStatsModifier> calculatedCardEffects = new List<CardStatsModifier>();
					
					foreach (CardStatsModifier csm in cardMods)
					{
						if (WillExpireBeforeCast(csm))
						{
							continue;
						}
						
						if (csm.Match (effect.ModifierTypes))
						{
							calculatedCardEffects.Add (csm);
						}
					}
					
					float combinedFactor = HealthModificationScaler.GetCombinedFactor (calculatedHealthEffects) * CardStatsModifier.GetCombinedFactor (calculatedCardEffects);
					int combinedAbsolute = HealthModificationScaler.GetCombinedAbsoluteValue (calculatedHealthEffects) + CardStatsModifier.GetCombinedAbsoluteValue (calculatedCardEffects);
					
					effect.BuffFactor = combinedFactor;
					effect.BuffAbsolute = combinedAbsolute;
				}
			}
			
			{
				List<Shield> shieldEffects = GetEffectsToCast<Shield>();

				foreach (Shield effect in shieldEffects)
				{
					List<CardStatsModifier> calculatedCardEffects = new List<CardStatsModifier>();

					foreach (CardStatsModifier csm in cardMods)
					{
						if (WillExpireBeforeCast(csm))
						{
							continue;
						}

						if (csm.Match (effect.ModifierTypes))
						{
							calculatedCardEffects.Add (csm);
						}
					}

					float combinedFactor = CardStatsModifier.GetCombinedFactor (calculatedCardEffects);
					int combinedAbsolute = CardStatsModifier.GetCombinedAbsoluteValue (calculatedCardEffects);

					effect.BuffFactor = combinedFactor;
					effect.BuffAbsolute = combinedAbsolute;
				}
			}

		}
		
	}
	#endregion

	/// <summary>
	/// Builds the card's icon strip. A multi or random primary target adds a friendly icon for
	/// Defense and Buff cards, or an enemy icon for Attack and DeBuff cards. Flurry and each
	/// non-perk status effect with an icon in range add theirs. Distinct drops repeated sprites and
	/// keeps the first order.
	/// </summary>
	public List<Sprite> GetStatusIcons()
	{
		List<Sprite> icons = new List<Sprite>();
		
		Targeting primaryTargeting = GetPrimaryEffect ();

		if (primaryTargeting)
		{
			if (primaryTargeting.TargetMode == Targeting.ETargetMode.Multi)
			{
				if (CardType == ECardType.Defense || CardType == ECardType.Buff)
				{
					icons.Add (CardManager.Instance.MultiTargetFriendlyIcon);
				}
				else if (CardType == ECardType.Attack || CardType == ECardType.DeBuff)
				{
					icons.Add (CardManager.Instance.MultiTargetEnemyIcon);
				}
			}
			else if (primaryTargeting.IsRandom ())
			{
				if (CardType == ECardType.Defense || CardType == ECardType.Buff)
				{
					icons.Add (CardManager.Instance.RandomTargetFriendlyIcon);
				}
				else if (CardType == ECardType.Attack || CardType == ECardType.DeBuff)
				{
					icons.Add (CardManager.Instance.RandomTargetEnemyIcon);
				}
			}
		}

		List<CardEffectBase> effects = GetEffectsToCast<CardEffectBase>();

		foreach (CardEffectBase effect in effects)
		{
			// NOTE: bit of a hack
			if (effect.GetComponent<FlurryCharge>() != null)
			{
				// The flurry icon is added for any effect with a FlurryCharge, whatever its
				// StatusEffectType.
				Sprite flurryMiss = CardManager.Instance.PerkIcons[(int)Card.ECardEffect.Flurry];
				
				if (flurryMiss)
				{
					icons.Add (flurryMiss);
				}
			}
			
			// The index is bounds-checked against PerkIcons, so a status type without an icon adds
			// nothing.
			if (effect.GetComponent<Perk>() == null  && effect.StatusEffectType != ECardEffect.None && effect.GetComponent<Perk>() == null && (int) effect.StatusEffectType < CardManager.Instance.PerkIcons.Length)
			{
				Sprite sprite = CardManager.Instance.PerkIcons[(int) effect.StatusEffectType];
				
				if (sprite)
				{
					icons.Add (sprite);
				}
			}
		}

		return (icons.Distinct().ToList());
	}

	/// <summary>
	/// Shows the perk icon when the activator is perked up, or whenever the card has no owner, as
	/// long as a perk type is set.
	/// </summary>
	public Sprite GetPerkIcon()
	{
		PerkActivator activator = GetComponent<PerkActivator>();
		if (activator)
		{
			if (activator.PerkedUp  || Owner == null)
			{
				// display the icon to the player in case it has become perked up from another card
				if (activator.perkType != ECardEffect.None)
				{
					return CardManager.Instance.PerkIcons[(int)activator.perkType];
				}
			}
		}
		
		return null;
	}
	
	/// <summary>
	/// Fills two lists for the info panel, at the top level or the current Level. It adds the
	/// card's own effect lines, primary effect first, then the perk section. Then come status
	/// effects on the card and matching effects on the owner, then the guild war brag bonus.
	/// card_effects is finally cut to one entry per description text.
	/// </summary>
	public void GetInfoItems(ref List<InfoItem> card_effects, ref List<InfoItem> status_effects, bool card_in_play = false, bool maxed_out = false)
	{
		int level_to_use = 0;
		if (maxed_out)
		{
			level_to_use = CardManager.Instance.GetTotalLevels(CardRarity) - 1;
		}
		else
		{
			level_to_use = Level;
		}

		List<CardEffectBase> effects = GetEffectsToCast<CardEffectBase>();

		Targeting primaryEffect = GetPrimaryEffect ();

		if (primaryEffect)
		{
			CardEffectBase effect = primaryEffect.GetComponent<CardEffectBase>();

			if (effect && effects.Count > 0)
			{
				int currentPrimaryEffectIdx = -1;
				for (int i = 0; i < effects.Count; ++i)
				{
					if (effects[i] == effect)
					{
						currentPrimaryEffectIdx = i;
					}
				}

				// An index of 0 is already first and -1 means not found, so only a later position
				// is moved.
				if (currentPrimaryEffectIdx > 0) // must be ahead of zero index
				{
					effects.RemoveAt(currentPrimaryEffectIdx);
					effects.Insert(0, effect);
				}
			}
		}

		foreach (CardEffectBase effect in effects)
		{
			GetInfoItemCardEffect_Internal(ref card_effects, effect, level_to_use);
		}
		
		PerkActivator perkActivator = GetComponent<PerkActivator>();

		if (perkActivator)
		{
			if (Owner)
			{
				// In play, and only when perked up, a header is added. Then the first perk effect
				// with a status type supplies the perk line and stops the scan. Critical-capable
				// effects met before it each add a critical line to status_effects.
				if (perkActivator.PerkedUp)
				{
					card_effects.Add(new InfoItem(null, "EFFECT_PERK_INFO".Localise()));
					
					Sprite sprite = null;
					string description = string.Empty;
					
					
					foreach (CardEffectBase effect in effects)
					{
						if (effect.StatusEffectType != ECardEffect.None && CardManager.Instance && effect.GetComponent<Perk>())
						{
							Targeting targeting = effect.GetComponent<Targeting>();
							description = effect.GetEffectInfo(targeting, level_to_use);
							
							if (effect.StatusEffectType != ECardEffect.None && CardManager.Instance)
							{
								sprite = CardManager.Instance.PerkIcons[(int)effect.StatusEffectType];
							}
							break;
						}
						
						HealthModifier hm = effect as HealthModifier;
						if (hm && hm.CanCritical)
						{
							description = "EFFECT_CRITICALHIT_INFO".Localise();
							
							if (CardManager.Instance)
							{
								sprite = CardManager.Instance.PerkIcons[(int)ECardEffect.CriticalHit];
							}
							if (description != string.Empty)
							{
								status_effects.Add(new InfoItem (sprite, description));
							}
						}
						
						Shield shield = effect as Shield;
						if (shield && shield.CanCritical)
						{
							description = "EFFECT_CRITICALHIT_INFO".Localise();
							
							if (CardManager.Instance)
							{
								sprite = CardManager.Instance.PerkIcons[(int)ECardEffect.CriticalHit];
							}
							if (description != string.Empty)
							{
								status_effects.Add(new InfoItem (sprite, description));
							}
						}
					}
					
					// if not effect is being displayed, we need to display the perk icon manually with it's own description

					if (description != string.Empty)
					{
						// If no perk effect was found but a critical effect was, the critical text
						// lands in card_effects as well as in status_effects.
						card_effects.Add (new InfoItem (sprite, description));
					}
					else if (perkActivator.perkType == ECardEffect.Leech)
					{
						// A Leech perk with no effect of its own gets a fixed description and the
						// Leech icon.
						description = "EFFECT_LEECH_PERK_ACTIVE".Localise();
						
						if (CardManager.Instance)
						{
							sprite = CardManager.Instance.PerkIcons[(int)ECardEffect.Leech];
						}
						card_effects.Add(new InfoItem (sprite, description));
					}
				}
			}
			else
			{
				// Outside play, the perk is described with its probability by GetInfoItemPerk.
				InfoItem item = GetInfoItemPerk(maxed_out);
				if (item != null)
				{
					card_effects.Add(item);
				}
			}
		}

		
		string cardEffString = string.Empty;
		List<CardEffectBase> statusEffects = GetActiveEffectsOfType<CardEffectBase>(false);
		foreach (CardEffectBase effect in statusEffects)
		{
			if (effect)
			{
				Targeting targeting = effect.GetComponent<Targeting>(); 
				// The card's own status effects are described at level 0, with the third argument
				// true.
				cardEffString = effect.GetEffectInfo(targeting, 0, true);
				
				if (cardEffString != string.Empty)
				{
					if (effect.Card)
					{
						// The effect text comes first and the source card's title follows in
						// brackets, as "text (Title)".
						cardEffString = String.Format ("{1} ({0})", effect.Card.Title.Localise (), cardEffString);
					}
					
					Sprite sprite = null;
					
					if (effect.StatusEffectType != ECardEffect.None && CardManager.Instance)
					{
						sprite = CardManager.Instance.PerkIcons[(int)effect.StatusEffectType];
					}
					
					status_effects.Add(new InfoItem(sprite, cardEffString));
				}
			}
		}
		
		Tags tags = GetComponent<Tags>();
		
		if (Owner)
		{
			List<CardEffectBase> statusEffects2 = Owner.GetActiveEffectsOfType<CardEffectBase>(false);
			
			foreach (CardEffectBase effect in statusEffects2)
			{
				if (effect)
				{
					bool match = false;

					// An owner effect counts for this card when a card stat modifier matches the
					// card's tags, or when a health scaler matches its tags or its owner.
					CardStatsModifier cardMod = effect as CardStatsModifier;
					if (cardMod && tags && cardMod.Match (tags.Names))
					{
						match = true;
					}

					HealthModificationScaler hms = effect as HealthModificationScaler;
					if (hms)
					{
						bool include=true;
						// outgoing health modifiers only apply to attack cards
						if (hms.Direction == HealthModificationScaler.EScalerDirection.Outgoing && CardType != ECardType.Attack)
						{
							// Outgoing health scalers count only for attack cards.
							include= false;
						}
						
						if(include && tags && hms.Match(tags.Names))
						{
							match=true;
						}
						
						if (Owner)
						{
							if(include && hms.Match(Owner))
							{
								match=true;
							}
						}
					}

					if (match)
					{
						// The effect is described at its source ability's level, else its source
						// card's level, else 0.
						int level = 0;

						if (effect.Ability)
						{
							level = effect.Ability.Level;
						}
						else if (effect.Card)
						{
							level = effect.Card.Level;
						}
						
						Targeting targeting = effect.GetComponent<Targeting>();
						
						cardEffString = effect.GetEffectInfo(targeting, level, true);
						
						if (cardEffString != string.Empty)
						{
							
							if (effect.Card)
							{
								cardEffString = String.Format ("{1} ({0})", effect.Card.Title.Localise (), cardEffString);
							}
							else if (effect.Ability)
							{
								cardEffString = String.Format ("{1} ({0})", effect.Ability.abilityName.Localise (), cardEffString);
							}
							
							Sprite sprite = null;
							
							if (effect.StatusEffectType != ECardEffect.None && CardManager.Instance)
							{
								sprite = CardManager.Instance.PerkIcons[(int)effect.StatusEffectType];
							}
							
							status_effects.Add(new InfoItem(sprite, cardEffString));
						}
					}
				}
			}
		}


		// Applies only while a guild war event is active and its brag card has this card's config
		// id.
		if (GuildWarController.Instance != null && GuildWarController.Instance.ActiveGuildWarEvent != null && GuildWarController.Instance.ActiveGuildWarEvent.bragCard.Id == Id)
		{
			card_effects.Add(new InfoItem(null, string.Format("GW_BRAG_CARD_INFO".Localise(), GuildWarController.Instance.ActiveGuildWarEvent.bragCardBonusPointsPercentage, GuildWarController.Instance.ActiveGuildWarEvent.eventName.Localise())));
		}
		// InfoItemCompare treats two items as equal when their descriptions match, so the first
		// one wins and its icon is kept.
		card_effects = (card_effects.Distinct(new InfoItemCompare()).ToList());
	}
	
	
	/// <summary>
	/// Equality and hash both use only Description; icons are ignored.
	/// </summary>
	public class InfoItemCompare : IEqualityComparer<InfoItem>
	{
		public bool Equals(InfoItem x, InfoItem y)
		{
			if (x.Description == y.Description)
			{
				return true;
			}
			
			return false;
		}
		
		public int GetHashCode(InfoItem obj)
		{
			return obj.Description.GetHashCode();
		}
	}
	
	public partial class InfoItem 
	{
		public InfoItem(Sprite icon, string desc)
		{
			Icon = icon;
			Description = desc;
		}
	}
	
	/// <summary>
	/// Adds one effect's lines. Non-perk effects add their text, with an icon except for
	/// ShieldPierce, ShieldBreak and PerfectShot. Flurry adds a miss-chance line, and those three
	/// special types add a dedicated line with their icon. Perk effects add no main line but may
	/// still add the flurry and special lines.
	/// </summary>
	void GetInfoItemCardEffect_Internal(ref List<InfoItem> card_effects, CardEffectBase card_effect,int level_to_use, bool maxed_out= false)
	{
		InfoItem item=null;
		
		if (card_effect)
		{
			string description = string.Empty;
			Sprite sprite = null;
			Perk perk = card_effect.GetComponent<Perk>();
			
			if (perk == null)
			{
				Targeting targeting = card_effect.GetComponent<Targeting>();
				description = card_effect.GetEffectInfo(targeting, level_to_use, false, maxed_out);
				
				if (card_effect.StatusEffectType != ECardEffect.None && CardManager.Instance)
				{
					sprite = CardManager.Instance.PerkIcons[(int)card_effect.StatusEffectType];
				}
				
				if (card_effect.StatusEffectType == ECardEffect.ShieldPierce ||
				    card_effect.StatusEffectType == ECardEffect.ShieldBreak ||
				    card_effect.StatusEffectType == ECardEffect.PerfectShot)
				{
					sprite = null;
				}
			}
			
			if (description != string.Empty)
			{
				item = new InfoItem(sprite, description);
				card_effects.Add(item);
			}
			
			FlurryCharge flurryCharge = card_effect.GetComponent<FlurryCharge>();

			if (flurryCharge)
			{
				// The miss chance is the complement of chanceToHit: a hit chance of 75 shows as
				// 25.
				int flurryMiss = 100 - (int)flurryCharge.chanceToHit;
				
				description = string.Format("CARD_EFFECT_FLURRY_MISS".Localise(), flurryMiss);

				if (CardManager.Instance)
				{
					sprite = CardManager.Instance.PerkIcons[(int)Card.ECardEffect.Flurry];
				}

				item = new Card.InfoItem(sprite, description);
				card_effects.Add(item);
			}
			
			if (card_effect.StatusEffectType == ECardEffect.ShieldPierce ||
			    card_effect.StatusEffectType == ECardEffect.ShieldBreak ||
			    card_effect.StatusEffectType == ECardEffect.PerfectShot)
			{
				sprite = null;
				
				if (CardManager.Instance)
				{
					sprite = CardManager.Instance.PerkIcons[(int)card_effect.StatusEffectType];
				}
				
				// For example, ShieldBreak gives the key "EFFECT_SHIELDBREAK_INFO".
				item = new InfoItem(sprite,("EFFECT_" + card_effect.StatusEffectType.ToString ().ToUpper () + "_INFO").Localise());
				card_effects.Add(item);
			}
		}
	}
	
	/// <summary>
	/// Describes one effect, and adds nothing if that effect is not among this card's cast effects.
	/// Unlike GetInfoItems, it passes maxed_out on to the internal builder.
	/// </summary>
	public void GetInfoItemCardEffect(ref List<InfoItem> card_effects, CardEffectBase card_effect, bool maxed_out = false)
	{
		
		int level_to_use = 0;
		if (maxed_out)
		{
			level_to_use = CardManager.Instance.GetTotalLevels(CardRarity) - 1;
		}
		else
		{
			level_to_use = Level;
		}
		
		List<CardEffectBase> effects = GetEffectsToCast<CardEffectBase>();
		
		foreach (CardEffectBase effect in effects)
		{
			if (effect)
			{
				if (effect == card_effect)
				{
					GetInfoItemCardEffect_Internal(ref card_effects, card_effect, level_to_use, maxed_out);
				}
			}
		}
	}
	
	/// <summary>
	/// Describes the card's perk for display outside play, or returns null when there is no
	/// activator or nothing to say. The first perk effect with a status type drives the text and
	/// stops the scan. Without one, a set perkType gives a probability-only text, and failing that,
	/// the text from a critical-capable effect is used.
	/// </summary>
	public InfoItem GetInfoItemPerk(bool maxed_out = false)
	{
		InfoItem item = null;
		int level_to_use = 0;
		
		if (maxed_out)
		{
			level_to_use = CardManager.Instance.GetTotalLevels(CardRarity) - 1;
		}
		else
		{
			level_to_use = Level;
		}
		
		PerkActivator perkActivator = GetComponent<PerkActivator>();
		
		if (perkActivator)
		{
			List<CardEffectBase> effects = GetEffectsToCast<CardEffectBase>();
			
			string description = string.Empty;
			Sprite sprite = null;
			CardEffectBase foundEffect = null;
			
			// first check for exiting perk effects
			foreach (CardEffectBase effect in effects)
			{
				// Critical-capable effects met before the perk effect set a critical description
				// and icon, but the text is replaced below when a perk effect is found.
				if (effect.StatusEffectType != ECardEffect.None && effect.GetComponent<Perk>())
				{
					foundEffect = effect;
					
					if (CardManager.Instance)
					{
						sprite = CardManager.Instance.PerkIcons[(int)effect.StatusEffectType];
					}
					break;
				}
				
				Shield shield = effect as Shield;
				
				if (shield && shield.CanCritical)
				{
					description = "EFFECT_CRITICALHIT_INFO".Localise();
					
					if (CardManager.Instance)
					{
						sprite = CardManager.Instance.PerkIcons[(int)ECardEffect.CriticalHit];
					}
				}
				
				HealthModifier healthModifier = effect as HealthModifier;
				
				if (healthModifier && healthModifier.CanCritical)
				{
					description = "EFFECT_CRITICALHIT_INFO".Localise();
					
					if (CardManager.Instance)
					{
						sprite = CardManager.Instance.PerkIcons[(int)ECardEffect.CriticalHit];
					}
				}
			}
			
			if (foundEffect)
			{
				 
				string effectInfo = perkActivator.perkType.ToString().ToUpper();

				HealthModificationScaler scaler = foundEffect as HealthModificationScaler;
				// A DefenceUp perk whose scaler names exactly one element gets that element in its
				// key, as "EFFECT_DEFENCEUP_FIRE_PERK".
				if (scaler != null && perkActivator.perkType == ECardEffect.DefenceUp)
				{
					List<ECardElement> elements = new List<ECardElement>();
					foreach (BuffType buffType in scaler.BuffTypes)
					{
						if (buffType.IsElement())
						{
							elements.Add(buffType.Element);
						}
					}

					if (elements.Count == 1)
					{
						effectInfo = effectInfo + "_" + elements[0].ToString().ToUpper();
					}
				}

				string formatString = string.Format("EFFECT_{0}_PERK", effectInfo.ToUpper());
				string effectInfoValue = foundEffect.GetEffectInfoValue(level_to_use);

				Charge charge = foundEffect.GetComponent<Charge>();
				if (charge)
				{
					// TurnCharge perks use the "_ACTIONS" key and every other charge the "_TURNS"
					// key. The format receives the probability, the charge's end value and the
					// effect value as {0}, {1} and {2}.
					if (charge as TurnCharge != null)
					{
						formatString = formatString + "_ACTIONS";
					}
					else
					{
						formatString = formatString + "_TURNS";
					}

					description = string.Format(formatString.Localise(), perkActivator.GetProbability(level_to_use), charge.EndValue, effectInfoValue);
				}
				else
				{
					description = string.Format(formatString.Localise(), perkActivator.GetProbability(level_to_use), effectInfoValue);
				}
			}
			else if (perkActivator.perkType != ECardEffect.None)
			{
				string formatString = string.Format("EFFECT_{0}_PERK", perkActivator.perkType.ToString().ToUpper());
				description = string.Format(formatString.Localise(), perkActivator.GetProbability(level_to_use));
				
				// The perk type's own icon is used only when no critical icon was picked up during
				// the scan.
				if (sprite == null && CardManager.Instance)
				{
					sprite = CardManager.Instance.PerkIcons[(int)perkActivator.perkType];
				}
			}
			
			if (description != string.Empty)
			{
				item = new InfoItem(sprite, description);
			}
		}

		return (item);
	}

	/// <summary>
	/// Previews the health change this card would cause to target_combatant. It uses every
	/// HealthModifier in the children, inactive ones included, not just EffectsToCast.
	/// Charge-dependent ones are skipped. Enemy-targeting damage on an enemy goes through the
	/// target's buff handling; allied-targeting values on an ally are added as they are. Owner must
	/// be set.
	/// </summary>
	public int GetPreviewHealthDelta(Combatant target_combatant)
	{
		int delta = 0;
		
		bool isEnemy = target_combatant.Faction != Owner.Faction;
		HealthModifier[] hms = GetComponentsInChildren<HealthModifier>(true);
		
		foreach (HealthModifier hm in hms)
		{
			// only if it's not a charge dependent value
			if (hm.GetComponent<Charge>() == null)
			{
				// A modifier without CombatantTargeting adds nothing, and neither does one aimed
				// at the other faction.
				CombatantTargeting targeting = hm.GetComponent<CombatantTargeting>();
				
				if (targeting)
				{
					if (isEnemy && targeting.TargetFaction == Targeting.ETargetFaction.Enemy)
					{
						delta += target_combatant.GetDamageWithBuffs(hm.GetBuffedValue(Level), hm.ModifierTypes);
					}
					else if (!isEnemy && targeting.TargetFaction == Targeting.ETargetFaction.Allied)
					{
						delta += hm.GetBuffedValue(Level);
					}
					
				}
			}
		}

		return (delta);
	}

	public static string GetCardTypeNameForMission(ECardType card_type)
	{
		switch (card_type)
		{
			case ECardType.Attack:
				return ("MISSION_ATTACK_CARDS".Localise());
			case ECardType.Defense:
				return ("MISSION_DEFENSE_CARDS".Localise());
			case ECardType.Buff:
				return ("MISSION_BUFF_CARDS".Localise());
			case ECardType.DeBuff:
				return ("MISSION_DEBUFF_CARDS".Localise());
		}
		
		// Types without their own key, such as Action and Tactic, get the generic key.
		return( "MISSION_CARDS".Localise());
	}
	
	/// <summary>
	/// Raises the card to full evolution and its level cap, recording a gain of 1 for every target
	/// at every evolution level. Experience is left untouched.
	/// </summary>
	public void SetAllMaxedOut()
	{
		EvolutionLevel = evolutionLevels.Count;
		
		for( int eLevel = 0; eLevel < EvolutionLevel; eLevel++ )
		{
			EvolutionLevel evoLevel = evolutionLevels[eLevel];
			foreach( EvolutionLevel.TargetData target in evoLevel.targets )
			{
				AddEvolutionResult((target.target as IConfigResource).Id, eLevel, 1);
			}
		}
		
		Level = CardManager.Instance.GetTotalLevels(CardRarity) - 1;
	}

	/// <summary>
	/// Raw fields go to zero and the recorded gains are dropped. Experience is written last, so its
	/// setter sees level 0.
	/// </summary>
	public void ResetLevels()
	{
		EvolutionLevel = 0;
		evolutionResults.Clear();
		Level = 0;
		Experience = 0;
	}

	/// <summary>
	/// Clamps the request to 0..evolutionLevels.Count. Because gains stack, a decrease wipes
	/// everything and replays from 0, while an increase adds only the new levels. For example, with
	/// 3 levels defined, going from 1 to 5 clamps to 3 and records gains at levels 1 and 2. Level
	/// always ends at 0.
	/// </summary>
	public void SetEvolutionLevel(int newEvoLevel)
	{
		newEvoLevel = Mathf.Clamp(newEvoLevel, 0, evolutionLevels.Count);
		bool evoLevelDecreased = newEvoLevel < EvolutionLevel;

		if (evoLevelDecreased)
		{
			// Reset all evolution levels, due to the fact that they stack on each other.
			ResetLevels();
		}

		for (int i = EvolutionLevel; i < newEvoLevel; ++i)
		{
			EvolutionLevel evoLevel = evolutionLevels[i];
			foreach( EvolutionLevel.TargetData target in evoLevel.targets )
			{
				int level = i;
				AddEvolutionResult((target.target as IConfigResource).Id, level, 1);
			}
		}
		
		EvolutionLevel = newEvoLevel;
		Level = 0;
	}

	/// <summary>
	/// Needs EvolutionLevel below evolutionLevels.Count, since the current level's entry is indexed
	/// directly. It records gains of 1 for that level, sets the level cap, then raises
	/// EvolutionLevel by one.
	/// </summary>
	public void SetAllMaxedOutForNextEvoLevel()
	{
		EvolutionLevel evoLevel = evolutionLevels[EvolutionLevel];
		foreach( EvolutionLevel.TargetData target in evoLevel.targets )
		{
			AddEvolutionResult((target.target as IConfigResource).Id, EvolutionLevel, 1);
		}
		Level = CardManager.Instance.GetTotalLevels(CardRarity) - 1;
		EvolutionLevel += 1;
	}

	/// <summary>
	/// For attack cards, the first targeting in EffectsToCast order that is not multi-target and
	/// aims at enemies; null if none qualifies, even when other targetings exist. For every other
	/// type, simply the first targeting.
	/// </summary>
	public Targeting GetPrimaryEffect()
	{
		Targeting retVal = null;
		List<Targeting> targetingEffects = GetEffectsToCast<Targeting>();

		if (targetingEffects.Count > 0)
		{
			if (CardType == ECardType.Attack)
			{
				for (int i = 0; i < targetingEffects.Count; ++i)
				{
					// find a single target
					if (targetingEffects[i].TargetMode != Targeting.ETargetMode.Multi && 
						targetingEffects[i].TargetFaction == Targeting.ETargetFaction.Enemy)
					{
						retVal = targetingEffects[i];
						break;
					}
				}
			}
			else
			{
				retVal = targetingEffects[0];
			}
		}

		return retVal;
	}

	#region enums
	// Numeric order matters: CardManager's per-rarity lists and the rarity icon arrays are indexed
	// by (int)rarity, and ShopPack walks down from Mythic to Common.
	public enum ECardRarity
	{
		Common,
		Uncommon,
		Rare,
		SuperRare,
		SSRare,
		Mythic
	}

	// Neutral is index 0 of ElementSprites (left out of the element tint cycle) and the five
	// elements follow; the order of the five is a guess. All (a boss of every element) has no
	// sprite of its own. None and the upper-case spellings name the same "no element" value.
	public enum ECardElement
	{
		Neutral,
		Fire,
		Earth,
		Air,
		Spirit,
		Water,
		All,
		None = Neutral,
		NEUTRAL = Neutral,
		NONE = Neutral
	}

	// CombatantAI loops from 0 up to NumCardTypes, so NumCardTypes stays last; the order of the
	// others is a guess.
	public enum ECardType
	{
		Attack,
		Defense,
		Buff,
		DeBuff,
		Action,
		Tactic,
		NumCardTypes
	}

	// Indexes CardManager.PerkIcons and damageOverTimeRampStartPercent, so None is 0; the order
	// of the rest is a guess.
	public enum ECardEffect
	{
		None,
		Bleed,
		Burn,
		Chill,
		Poison,
		Shock,
		Drown,
		Sap,
		Regen,
		Leech,
		Counter,
		CriticalHit,
		DefenceUp,
		Flurry,
		PerfectShot,
		Recoil,
		ShieldBreak,
		ShieldPierce,
		Splash,
		Extend_Bleed,
		Extend_Burn,
		Extend_Chill,
		Extend_Poison,
		Extend_Shock
	}

	/// <summary>
	/// Play order is Inactive, Charging, PerformingAction, WaitingToFinish; OnCast,
	/// PerformCardAction and OnActionFinished each advance one step.
	/// </summary>
	public enum ECardState
	{
		Inactive,
		Charging,
		PerformingAction,
		WaitingToFinish
	}

	// Indexes CardManager.CardTypeGraphics.
	public enum ECardTypeIcon
	{
		Attack,
		Defend,
		Heal
	}

	public enum ECardDefenseType
	{
		None,
		Shield,
		Heal
	}

	// Only Actionless is named by the game's code; Action is the ordinary case.
	public enum ECardAttackType
	{
		Action,
		Actionless
	}

	// Normal is the ordinary case; the others are the special damage kinds the combat code tests.
	public enum ECardDamageType
	{
		Normal,
		Pierce,
		ShieldSmash,
		PerfectShot
	}

	// Indexes CardManager.BuffDirectionIcons.
	public enum EBuffDirection
	{
		Plus,
		Minus
	}

	/// <summary>
	/// Element names used by ability code; an ability's element is a card element, and None means
	/// the ability has none of its own.
	/// </summary>
	public static class EAbilityElement
	{
		public const ECardElement None = ECardElement.None;
	}

	/// <summary>
	/// Older names for card states: a card "in the deck" is one that is not being played.
	/// </summary>
	public static class State
	{
		public const ECardState InDeck = ECardState.Inactive;
		public const ECardState Deck = ECardState.Inactive;
	}

	/// <summary>
	/// Debug menu switches. While Black2 is on, every card level costs 1 experience.
	/// </summary>
	public static class BMT
	{
		public static class Menu
		{
			public static bool Black2;
		}
	}
	#endregion

	#region fields
	/// <summary>
	/// Design-data identity, read through Id and replaced by ResetId.
	/// </summary>
	[SerializeField]
	private ConfigId configId;

	public string Title;
	/// <summary>
	/// "Custom" makes GetChargeNotches use ChargeTurns; any other name goes to CardSpeeds.
	/// </summary>
	public string CardSpeed;
	public int ChargeTurns;
	public bool LimitBreak;
	public bool Brag;
	public ECardType CardType;
	public ECardRarity CardRarity;
	public ECardElement CardElement;
	public Archetype.Class archetypeClass;
	public ECardAttackType AttackType;
	public ECardDefenseType DefenseType;
	public EBuffDirection BuffDirection;
	public string BuffText;
	public string RelevantSRConfigId;
	public string RelevantSSRConfigId;
	[SerializeField]
	private string description;
	public LevelUpDataWithBaseIntValue experienceLevels;
	public LevelUpDataWithBaseIntValue experienceFeedLevels;
	public LevelUpDataWithBaseIntValue goldFeedingCostLevels;
	public LevelUpDataWithBaseIntValue goldResaleLevels;
	/// <summary>
	/// Indexed by evolution count: entry i describes the targets and materials of evolution i.
	/// </summary>
	public List<EvolutionLevel> evolutionLevels = new List<EvolutionLevel>();
	/// <summary>
	/// The card's effects that evolution recipes improve; index 1 is shown as the card bonus.
	/// </summary>
	public List<CardEffectBase> evolutionRecipeTargets = new List<CardEffectBase>();
	public bool heroDeckCard;
	public bool availableInShop;
	/// <summary>
	/// Set on cards that abilities play rather than the hero's deck.
	/// </summary>
	public bool AbilityCard;

	public OnDemandSprite OnDemandIconImage;
	public OnDemandGameObject onDemandWeaponPrefab;

	public bool Disabled { get; set; }
	public Combatant Owner { get; set; }
	public GameObject Prefab { get; set; }
	public ActionBase ActionInstance { get; set; }
	public CardButton CardButton { get; set; }
	public PerkActivator PerkActivator { get; private set; }
	public ECardState CurrentState { get; private set; }
	public List<GameObject> EffectsToCast { get; private set; }

	/// <summary>
	/// Set in Init and read by the play methods and the Sequencer property.
	/// </summary>
	private CardSequencer _Sequencer;
	/// <summary>
	/// Guards Init so it runs once per instance.
	/// </summary>
	private bool hasDoneInit;

	// persistent state
	private string id;
	/// <summary>
	/// The raw level; Level may report less for hero deck cards.
	/// </summary>
	private int level;
	private int experience;
	private int evolutionLevel;
	/// <summary>
	/// Int64.MaxValue after Init until a real value is loaded or set.
	/// </summary>
	private long addedTime;
	private bool isNew;
	/// <summary>
	/// The stat gains rolled at each evolution, per evolution target.
	/// </summary>
	[NonSerialized]
	public List<EvolutionResult> evolutionResults = new List<EvolutionResult>();
	#endregion

	public partial class EvolutionResult
	{
		/// <summary>
		/// Matches an evolution target's config id.
		/// </summary>
		public string target;
		public Levels statIncreases;
	}

	public partial class CardPersistence
	{
		/// <summary>
		/// The card's design id, beside the per-copy id below.
		/// </summary>
		public string configId;
		public string id;
		public int level;
		public int experience;
		public int evolutionLevel;
		public long addedTime;
		public bool isNew;
		/// <summary>
		/// Target id, then evolution level, then gain: the flattened form of evolutionResults.
		/// </summary>
		public Dictionary<string, Dictionary<int, float>> evolutionResults;
	}

	private partial class CardConfig
	{
		/// <summary>
		/// Mirrors the card's public design fields one for one; GetConfig and LoadConfig copy them
		/// across.
		/// </summary>
		public string cardSpeed;
		public int chargeTurns;
		public bool limitBreak;
		public bool brag;
		public string title;
		public ECardType cardType;
		public ECardRarity cardRarity;
		public string relevantSRConfigId;
		public string relevantSSRConfigId;
		public EBuffDirection buffDirection;
		public string buffText;
		public Archetype.Class archetypeClass;
		public ECardElement cardElement;
		public ECardAttackType attackType;
		public ECardDefenseType defenseType;
		public string description;
		public LevelUpDataWithBaseIntValue experienceLevels;
		public LevelUpDataWithBaseIntValue experienceFeedLevels;
		public LevelUpDataWithBaseIntValue goldFeedingCostLevels;
		public LevelUpDataWithBaseIntValue goldResaleLevels;
		public List<EvolutionLevel> evolutionLevels;
		public bool heroDeckCard;
		public bool availableInShop;
	}

	public partial class InfoItem
	{
		/// <summary>
		/// May be null; several builders add text-only items.
		/// </summary>
		public Sprite Icon;
		/// <summary>
		/// Acts as the identity of an item for de-duplication.
		/// </summary>
		public string Description;
	}
}
