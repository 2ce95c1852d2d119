/*
 * Holds the evolution table read from config: for each card rarity and evolution level, the
 * duplicates and gold needed and the stat increase granted. Awake applies config patches through
 * ConfigPatchManager, which fill the list via LoadConfig. The getDupes overloads then return the
 * first row matching a rarity together with either an evolution level or a stat category.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

public class EvoDupesRequirement : Singleton<EvoDupesRequirement>, IConfigResource
{
	#region Serialisation Classes

	[Serializable]
	public class DupesRequirement
	{
		public Card.ECardRarity rarity;
		public int evoLevel;
		public int numDupesRequired;
		public int goldCostToEvo;

		public string evolutionStatIncreaseCategory;
		public int statIncrease;

		public override string ToString()
		{
			return rarity.ToString() + " - Evo: " + evoLevel + " - Dupes: " + numDupesRequired + " - Cost: " + goldCostToEvo;
		}

		public string GetEvolveUpDescription(int value, string effects)
		{   
			// Builds a localisation key from the category, so effects "ATTACK" gives
			// "EVO_DUPES_ATTACK_INCREASE", then inserts value into the localised text.
			return string.Format(("EVO_DUPES_" + effects + "_INCREASE").Localise(), value);
		}
	}

	protected class EvoDupesRequirementConfig : ConfigBase
	{
		public List<DupesRequirement> dupesRequirements;
	}

	#endregion

	#region Variables

	public List<DupesRequirement> dupesRequirements;

	[SerializeField]
	private ConfigId configId;

	#endregion

	#region Unity Functions

	protected override void Awake()
	{
		base.Awake();

		ApplyConfigPatches();
	}

	#endregion

	#region Class Functions
	public DupesRequirement getDupes(Card.ECardRarity rarity, int evoLevel)
	{
		// The list stays null until config has been loaded, and callers then get null, as they do
		// when no row matches.
		if(dupesRequirements == null) return null;

		int index = dupesRequirements.FindIndex(x => x.rarity == rarity && x.evoLevel == evoLevel);

		if (index > -1)
			return dupesRequirements[index];
		return null;
	}

	public DupesRequirement getDupes(Card.ECardRarity rarity, string category)
	{
		if (dupesRequirements == null) 
			return null;

		int index = dupesRequirements.FindIndex(x => x.rarity == rarity && x.evolutionStatIncreaseCategory.Equals(category));

		if (index > -1)
			return dupesRequirements[index];
		return null;
	}
	#endregion

	#region IConfigResource Methods
	public void GetConfig(ref ConfigBase o)
	{
		o = new EvoDupesRequirementConfig();

		EvoDupesRequirementConfig config = o as EvoDupesRequirementConfig;

		// The config receives the same list reference, not a copy.
		config.dupesRequirements = this.dupesRequirements;
	}

	public void LoadConfig(object o)
	{	
		EvoDupesRequirementConfig config = o as EvoDupesRequirementConfig;

		this.dupesRequirements = config.dupesRequirements;
	}
	#endregion

	#region IPatchResource Methods
	public void ApplyConfigPatches()
	{
		if(Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<EvoDupesRequirementConfig>(this, false);
		}
	}

	public string Id { get { return configId == null ? null : configId.Value; } }

	public void ResetId()
	{
		// A fresh ConfigId with a newly reset value; Unity calls Reset when the component is added
		// or reset in the editor.
		configId = new ConfigId();
		configId.ResetValue();
	}

	private void Reset()
	{
		ResetId();
	}
	#endregion
}
