using UnityEngine;
using Rand = System.Random;       //Avoids the ambiguity with UnityEngine.Random
using System.Linq;
using System.Collections.Generic;

public partial class PreviewableCraftingMaterialReward : MonoBehaviour, IConfigResource
{
	//============For Editor Only==============
	//For (!hidden)
	bool IsSpecificElement()
	{
		return specificElement;
	}

	bool IsEvoMaterial()
	{
		return materialType == CraftingMaterial.MaterialType.EvolutionMaterial;
	}

	bool IsNotHeroCrystal()
	{
		return !(materialType == CraftingMaterial.MaterialType.HeroCrystal);
	}
	//==========================================

	[SerializeField] private ConfigId configId;

	/// <summary>Percent chance (before the player's loot multiplier) that the reward drops.</summary>
	public float probability = 100f;

	/// <summary>How many materials are picked.</summary>
	public int quantity = 1;

	public CraftingMaterial.MaterialType materialType;

	/// <summary>Only used for evolution materials.</summary>
	public Card.ECardRarity rarity;

	/// <summary>Restrict the pick to materials of element.</summary>
	public bool specificElement;

	public Card.ECardElement element;

	[System.Serializable]
	private class PreviewableCraftingMaterialRewardConfig : ConfigBase
	{
		public int quantity;
		public float probability;
		public CraftingMaterial.MaterialType materialType;
		public Card.ECardRarity rarity;
		public bool specificElement;
		public Card.ECardElement element;
	}

	/// <summary>
	/// IConfigResource interface
	/// PreviewableCraftingMaterialReward Item, generic one for any type of Mat.
	/// </summary>
	/// <param name="o">O.</param>
	public void GetConfig(ref ConfigBase o)
	{
		o = new PreviewableCraftingMaterialRewardConfig();

		PreviewableCraftingMaterialRewardConfig config = o as PreviewableCraftingMaterialRewardConfig;

		config.quantity = quantity;
		config.probability = probability;
		config.materialType = materialType;
		config.rarity = rarity;
		config.specificElement = specificElement;
		config.element = element;
	}

	/// <summary>
	/// Loads the config.
	/// </summary>
	/// <param name="o">O.</param>
	public void LoadConfig(object o)
	{
		PreviewableCraftingMaterialRewardConfig config = o as PreviewableCraftingMaterialRewardConfig;

		quantity = config.quantity;
		probability = config.probability;
		materialType = config.materialType;
		rarity = config.rarity;
		specificElement = config.specificElement;
		element = config.element;
	}
	//========================================

	public string Id { get { return configId != null ? configId.Value : null; } }

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	private void Reset()
	{
		ResetId();
	}

	void Awake()
	{
		ApplyConfigPatches();
	}

	public void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<PreviewableCraftingMaterialRewardConfig>(this, false);
		}
	}

	/// <summary>
	/// Sprites the icon for crafting mat when not just a crafting mat
	/// </summary>
	public Sprite SmallSprite {
		get
		{
			// Hero crystals get a fixed preview icon whatever their element or rarity.
			if (materialType == CraftingMaterial.MaterialType.HeroCrystal)//This is so heroCrystals also have previewable icons, even if they aren't added to random rewards
			{
				return Singleton<Globals>.Instance.previewableHeroCrystalIcon;
			}
			else if (materialType == CraftingMaterial.MaterialType.HeroRune)
			{
				if (specificElement)
				{
					// The icon arrays are indexed by the enum's numeric value. Without a specific
					// element, the entry at index 0 is shown.
					return Singleton<Globals>.Instance.previewableElementSpecificHeroRuneIcons[(int)element];
				}
				else
				{
					return Singleton<Globals>.Instance.previewableElementSpecificHeroRuneIcons[0];
				}
			}
			else
			{
				if (specificElement)
				{
					// Indexed first by rarity and then by element.
					return Singleton<Globals>.Instance.previewableElementSpecificEvoMaterialIcons[(int)rarity].icons[(int)element];
				}
				else
				{
					return Singleton<Globals>.Instance.previewableEvoMaterialIcons[(int)rarity];
				}
			}
		}
	}

	/// <summary>
	/// probability is a percent scaled by the player's loot multiplier. With probability 25 and
	/// multiplier 2 the threshold is 0.5, so about half of the calls give nothing. A product of 100
	/// or more always gives, and 0 never does.
	/// </summary>
	public void GiveReward(string giver)
	{
		//Random roll for probability check for mat's drop rate. Not always necessary to give the mat.
		if (Random.value >= probability * Singleton<Session>.Instance.Player.LootMultiplier / 100f)
			return;

		//Every material (can't be anything else)
		var available_materials = Singleton<ConfigResourceManager>.Instance.GetResources<CraftingMaterial>();
		//Only materials of the given type that are available in random rewards
		available_materials = available_materials.FindAll(delegate(CraftingMaterial x) { return x.materialType == materialType && x.AvailableInRandomRewards(); });

		//Evolution materials are also filtered by rarity
		if (materialType == CraftingMaterial.MaterialType.EvolutionMaterial)
			available_materials = available_materials.FindAll(delegate(CraftingMaterial x) { return x.rarity == rarity; });
		//Element is specific (cant be anything else)
		if (specificElement)
			available_materials = available_materials.FindAll(delegate(CraftingMaterial x) { return x.element == element; });

		//If what found by parameters doesn't exist
		if (available_materials.Count == 0)
		{
			// No material matched the type, rarity and element filters, so nothing is given.
			Debug.LogError("No materials found for given criteria: " + gameObject);
			return;
		}

		// Each unit of quantity is picked on its own, with repeats allowed, so a quantity of 3 can
		// come out as 2 of one material and 1 of another. Random.Range with ints excludes the
		// upper bound.
		Rand rnd = new Rand();
		available_materials = available_materials.OrderBy(x => rnd.Next()).ToList();

		//Emptying reward mat in preparation of a new one
		Dictionary<CraftingMaterial, int> materials = new Dictionary<CraftingMaterial, int>();

		//Picking materials by quantity.
		for (int i = 0; i < quantity; ++i)
		{
			//Picking an avaliableMaterial in materialType by random
			CraftingMaterial reward = available_materials[Random.Range(0, available_materials.Count)];

			//Counting the picked material
			if (!materials.ContainsKey(reward))
			{
				// Picks are merged so that each distinct material is granted once, with its total.
				materials[reward] = 0;
			}
			materials[reward] += 1;
		}

		//Loop thru materials found.
		foreach (CraftingMaterial material in materials.Keys)
		{
			//Add to Player Inventory
			Singleton<Session>.Instance.Player.AddCraftingMaterials(material, materials[material]);
			//Add to Received Rewards Lis (for last match rewards)
			Singleton<ReceivedRewardsManager>.Instance.AddCraftingMaterialReward(giver, material, materials[material]);
			//Quest Processing
			Singleton<QuestManager>.Instance.OnCollectCraftingMaterial(material, materials[material]);
			//Processing rewarded crafting material through the CommandManager
			CommandManager.Command command = new CommandManager.Command();
			// Each distinct material goes to the server in its own packet, after the local
			// inventory, received list and quests have been updated.
			command.cmd = "add_crafting_materials";
			command.args.Add("material", material.Id);
			command.args.Add("quantity", materials[material]);

			CommandManager.Packet packet = new CommandManager.Packet();
			packet.commands.Add(command);
			// Any response counts as valid.
			packet.validate = delegate(object response)
			{
				return true;
			};
			Singleton<CommandManager>.Instance.AddPacket(packet);
			//Analytics
			Analytics.OnGiveMaterialReward(material, materials[material], giver);
		}
	}

	//For Debug Log.
	public string GetInfoString()
	{
		string element_string = string.Empty;
		if (specificElement)
		{
			element_string = element.ToString();
		}

		// Reads as the probability percent, then rarity, material type, the element (empty unless
		// specific) and the quantity.
		string probability_string = string.Format("{4}%: {0} {1} {2} = {3}", rarity.ToString(), materialType.ToString(), element_string, quantity, probability);

		return probability_string;
	}
}
