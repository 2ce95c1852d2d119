using System;
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// One evolution step of a card: the stats it can raise (each an EvolutionTarget on the card) and
/// the crafting materials each one takes. Targets and materials are saved by id; the card resolves
/// them again when its config is loaded.
/// </summary>
[Serializable]
public class EvolutionLevel
{
	[Serializable]
	public class MaterialRequirement
	{
		[JsonIgnore]
		public CraftingMaterial material;
		public string materialId;
		/// <summary>
		/// The least of this material the evolution takes; the player may add more, up to max,
		/// to push the result toward the top of the stat range.
		/// </summary>
		public int min;
		public int max;
	}

	[Serializable]
	public class TargetData
	{
		[JsonIgnore]
		public EvolutionTarget target;
		public string targetId;
		/// <summary>
		/// Names the row of CardManager's evolution stat table that gives this target's range.
		/// </summary>
		public string evolutionStatIncreaseCategory;
		public List<MaterialRequirement> materialRequirements = new List<MaterialRequirement>();

		[JsonIgnore]
		public int MinStatIncrease
		{
			get { return CardManager.Instance.GetEvolutionMinStatIncrease(evolutionStatIncreaseCategory); }
		}

		[JsonIgnore]
		public int MaxStatIncrease
		{
			get { return CardManager.Instance.GetEvolutionMaxStatIncrease(evolutionStatIncreaseCategory); }
		}
	}

	public List<TargetData> targets = new List<TargetData>();
}
