/*
 * A shop pack that vends crafting materials, saving per-type chances and per-type minimums in a
 * CraftingMaterialPackConfig alongside ShopPack's settings. GetContent first settles how many of
 * each material type the pack holds. It then pairs each unit with a rarity from GetRarities and
 * picks a random shop material of that type, preferring one of that rarity. The result maps each
 * chosen material to its number of copies.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class CraftingMaterialPack : ShopPack, IConfigResource
{
	/// <summary>
	/// The config is made before the base call so that ShopPack fills the derived type. The two
	/// lists are assigned, not copied, so the pack and the config share them.
	/// </summary>
	public override void GetConfig(ref ConfigBase o)
	{
        if (o == null)
        {
            o = new CraftingMaterialPackConfig();
        }

        base.GetConfig (ref o);

		CraftingMaterialPackConfig c = o as CraftingMaterialPackConfig;
		c.materialTypeProbabilities = materialTypeProbabilities;
		c.materialTypeMinimums = materialTypeMinimums;
	}

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        CraftingMaterialPackConfig c = o as CraftingMaterialPackConfig;
        this.materialTypeProbabilities = c.materialTypeProbabilities;
        this.materialTypeMinimums = c.materialTypeMinimums;
    }

    private partial class CraftingMaterialPackConfig : ShopPackConfig
	{
		public List<float> materialTypeProbabilities;
		public List<int> materialTypeMinimums;
    }

	/// <summary>Chance of each material type per random slot, indexed by (int)CraftingMaterial.MaterialType.</summary>
	public List<float> materialTypeProbabilities = new List<float>();

	/// <summary>Guaranteed count of each material type, indexed by (int)CraftingMaterial.MaterialType.</summary>
	public List<int> materialTypeMinimums = new List<int>();

    private void Awake()
    {
        this.ApplyConfigPatches();
    }

    public void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CraftingMaterialPackConfig>(this);
        }
    }

    public Dictionary<CraftingMaterial, int> GetContent ()
	{
		Dictionary<CraftingMaterial.MaterialType, int> material_type_distribution = new Dictionary<CraftingMaterial.MaterialType, int>();
		int total = 0;
		// Minimums seed the count of each type by list index, and total tracks how many units have
		// been placed.
		for (int i = 0; i < materialTypeMinimums.Count; ++i)
		{
			material_type_distribution [(CraftingMaterial.MaterialType)i] = materialTypeMinimums [i];
			total += materialTypeMinimums [i];
		}
		// When the minimums exceed quantity the random fill is skipped, and the check after it
		// logs as well.
		if (total > quantity)
		{
			Debug.LogError ("Crafting material pack badly setup: too many minimums!");
		}
		else
		{
			// Keyed by probability value, so two types with the same chance share one key, and the
			// higher index keeps it.
			Dictionary<float, CraftingMaterial.MaterialType> ordered_probabilities = new Dictionary<float, CraftingMaterial.MaterialType>();
			for (int i = 0; i < materialTypeProbabilities.Count; ++i)
			{
				ordered_probabilities [materialTypeProbabilities [i]] = (CraftingMaterial.MaterialType)i;
			}
			List<float> probabilities = new List<float>(ordered_probabilities.Keys);
			// With the list sorted ascending, each slot tests the smallest chance first, with a
			// fresh roll each time. For chances 0.1, 0.3 and 0.5, a slot takes the first type with
			// 10%, the second with 0.9 × 0.3 = 27%, and the third with 0.9 × 0.7 × 0.5 = 31.5%.
			probabilities.Sort ();
			for (int i = total; i < quantity; ++i)
			{
				bool has_matched = false;
				foreach (float v in probabilities)
				{
					if (Random.value < v)
					{
						material_type_distribution [ordered_probabilities [v]] += 1;
						++total;
						has_matched = true;
						break;
					}
				}

				// A slot that fails every roll goes to the type with the highest chance, so every
				// slot is filled.
				if (!has_matched)
				{
					material_type_distribution [ordered_probabilities [probabilities[probabilities.Count - 1]]] += 1;
					++total;
				}
			}
		}

		if (quantity != total)
		{
			Debug.LogError ("total != quantity!!!!");
		}

		List<Card.ECardRarity> random_rarities = GetRarities ();
		int index = 0;
		System.Random r = new System.Random();
		// Only materials that report AvailableInShop are candidates.
		List<CraftingMaterial> all_of_material_type_and_rarity = new List<CraftingMaterial>(Singleton<ConfigResourceManager>.Instance.GetResources<CraftingMaterial>()).FindAll(x => x.AvailableInShop());
		Dictionary<CraftingMaterial, int> result = new Dictionary<CraftingMaterial, int>();
		foreach (CraftingMaterial.MaterialType k in material_type_distribution.Keys)
		{
			for (int i = 0; i < material_type_distribution [k]; ++i)
			{
				// The list is reshuffled for each unit, so Find returns a random match rather than
				// the first one listed.
				all_of_material_type_and_rarity = all_of_material_type_and_rarity.OrderBy (x => r.Next ()).ToList ();
				CraftingMaterial m = all_of_material_type_and_rarity.Find(x => x.rarity == random_rarities[index] && x.materialType == k);
				if (m == null)
				{
					m = all_of_material_type_and_rarity.Find(x => x.materialType == k); // If you cannot find the exact special case, we got to just give them something
				}
				if (!result.ContainsKey (m))
				{
					result [m] = 0;
				}
				result [m] += 1;
				// index walks the rarity list once per unit across all types, so unit n uses the
				// n-th shuffled rarity.
				++index;
			}
		}
		return result;
	}

	public override string Description
	{
		get
		{
			string text = string.Format ("SHOP_X_MATERIALS".Localise(), quantity);
			text += "\n" + GetRaritiesDescription ("material");
			// Only one minimum line is added: the hero rune minimum when it is set, otherwise the
			// hero crystal one.
			if (materialTypeMinimums[(int)CraftingMaterial.MaterialType.UniqueHeroMaterial] > 0)
			{
				if (materialTypeMinimums[(int)CraftingMaterial.MaterialType.UniqueHeroMaterial]== 1)
				{
					text += "\n" + "Min 1 hero rune".Localise("SHOP_MIN_ONE_HERO_RUNE");
				}
				else
				{
					text += "\n" + string.Format ("Min {0} hero runes".Localise("SHOP_MIN_X_HERO_RUNES"), materialTypeMinimums [(int)CraftingMaterial.MaterialType.UniqueHeroMaterial]);
				}
			}
			else if (materialTypeMinimums[(int)CraftingMaterial.MaterialType.HeroMaterial] > 0)
			{
				if (materialTypeMinimums[(int)CraftingMaterial.MaterialType.HeroMaterial] == 1)
				{
					text += "\n" + "Min 1 hero crystal".Localise("SHOP_MIN_ONE_HERO_CRYSTAL");
				}
				else
				{
					text += "\n" + string.Format ("Min {0} hero crystals".Localise("SHOP_MIN_X_HERO_CRYSTAL"), materialTypeMinimums [(int)CraftingMaterial.MaterialType.HeroMaterial]);
				}
			}
			return text;
		}
	}
}
