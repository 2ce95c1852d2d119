using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// A plain reward: an amount of one currency (gold, gems, fame, keys, fragments) or of one
/// crafting material. Dungeons, quests, milestones and gifts carry these as components; the amount
/// can grow with a level (a dungeon's reward level) through levelUpData.
/// </summary>
public class Reward : MonoBehaviour, IConfigResource
{
	/// <summary>
	/// The order is the index into the reward icon lists of Globals (rewardUISprites,
	/// rewardSmallIcons); it is a guess. Gem is another name for Gems.
	/// </summary>
	public enum RewardType
	{
		Gold,
		Gems,
		Fame,
		CraftingMaterial,
		DungeonKey,
		RaidKey,
		Fragments,
		PremiumTimeItem,
		Gem = Gems
	}

	[SerializeField] private ConfigId configId;

	public RewardType rewardType;

	/// <summary>The amount at level 0, before levelUpData adds to it.</summary>
	public int baseAmountOffset;

	/// <summary>How the amount grows with level; its defaults (0, 0) keep it at baseAmountOffset.</summary>
	public LevelUpData levelUpData = new LevelUpData();

	/// <summary>The material given, for CraftingMaterial rewards.</summary>
	public CraftingMaterial craftingMaterial;

	private class RewardConfig : ConfigBase
	{
		public RewardType rewardType;
		public int baseAmountOffset;
		public LevelUpData levelUpData;
		public string craftingMaterial;

		public RewardConfig()
		{
			craftingMaterial = string.Empty;
		}
	}

	#region IConfigResource
	public string Id
	{
		get { return configId != null ? configId.Value : null; }
	}

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	private void Reset()
	{
		ResetId();
	}

	public void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new RewardConfig();
		}

		RewardConfig config = o as RewardConfig;
		config.rewardType = rewardType;
		config.baseAmountOffset = baseAmountOffset;
		config.levelUpData = levelUpData;
		config.craftingMaterial = ConfigBase.Save(craftingMaterial);
	}

	public void LoadConfig(object o)
	{
		RewardConfig config = o as RewardConfig;
		rewardType = config.rewardType;
		baseAmountOffset = config.baseAmountOffset;
		levelUpData = config.levelUpData ?? new LevelUpData();
		craftingMaterial = ConfigBase.Load<CraftingMaterial>(config.craftingMaterial);
	}

	private void Awake()
	{
		ApplyConfigPatches();
	}

	public void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<RewardConfig>(this, false);
		}
	}
	#endregion

	/// <summary>
	/// The amount at a level: levelUpData applied to baseAmountOffset, never below zero. At level
	/// 0 with default level data it is baseAmountOffset.
	/// </summary>
	public int GetReward(int level = 0)
	{
		int amount = levelUpData != null ? levelUpData.ComputeLevelValue(level, baseAmountOffset) : baseAmountOffset;
		return Mathf.Max(0, amount);
	}

	public bool IsCraftingMaterialReward()
	{
		return rewardType == RewardType.CraftingMaterial;
	}

	/// <summary>
	/// The plain rewards on an object in the order they are given and listed: fame first, then by
	/// type in declaration order; rewards of one type keep their component order.
	/// </summary>
	public static List<Reward> GetSortedRewards(GameObject go)
	{
		return go.GetComponents<Reward>()
			.OrderBy(x => x.rewardType == RewardType.Fame ? -1 : (int)x.rewardType)
			.ToList();
	}

	/// <summary>
	/// Credits the reward (its amount at the level) to the player, files it under the giver's
	/// category for the rewards screen, and tells the server with a give_reward command.
	/// </summary>
	public void GiveReward(string giver, bool applyLootMultiplier, bool countTowardsQuests = true, int level = 0)
	{
		int amount = GetAmount(applyLootMultiplier, level);
		Give(giver, amount, countTowardsQuests);

		// Runtime-made rewards (no id) cannot be named to the server.
		if (Id == null)
		{
			return;
		}

		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "give_reward";
		command.args.Add("reward", Id);
		command.args.Add("giver", giver);
		command.args.Add("amount", amount);

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = delegate(object response)
		{
			Debug.Log("Server  response: " + response);
			return true;
		};
		Singleton<CommandManager>.Instance.AddPacket(packet);
	}

	/// <summary>
	/// As GiveReward, for callers that report the reward to the server themselves (for example by
	/// listing reward ids in their own command).
	/// </summary>
	public void GiveRewardWithoutNotifyingServer(string giver, bool applyLootMultiplier, bool countTowardsQuests = true)
	{
		Give(giver, GetAmount(applyLootMultiplier), countTowardsQuests);
	}

	/// <summary>
	/// Credits a given amount of this reward's currency or material locally, records it for the
	/// rewards screen, and counts it for quests when asked.
	/// </summary>
	public void Give(string giver, int amount, bool countTowardsQuests)
	{
		Player player = Singleton<Session>.Instance.Player;

		switch (rewardType)
		{
			case RewardType.Gold:
				player.Gold += amount;
				player.TotalGoldEarned += amount;
				if (countTowardsQuests)
				{
					Singleton<QuestManager>.Instance.OnCollectGold(amount);
				}
				break;
			case RewardType.Gems:
				player.Gems += amount;
				player.TotalGemsEarned += amount;
				break;
			case RewardType.Fame:
				player.AddFame(amount);
				break;
			case RewardType.DungeonKey:
				player.AddStamina(amount);
				break;
			case RewardType.RaidKey:
				player.AddRaidKeys(amount);
				break;
			case RewardType.Fragments:
				player.Fragments += amount;
				break;
			case RewardType.CraftingMaterial:
				if (craftingMaterial == null)
				{
					Debug.LogError("Crafting material reward without a material: " + name);
					return;
				}
				player.AddCraftingMaterials(craftingMaterial, amount);
				Singleton<ReceivedRewardsManager>.Instance.AddCraftingMaterialReward(giver, craftingMaterial, amount);
				if (countTowardsQuests)
				{
					Singleton<QuestManager>.Instance.OnCollectCraftingMaterial(craftingMaterial, amount);
				}
				Analytics.OnGiveMaterialReward(craftingMaterial, amount, giver);
				return;
			default:
				// Premium time is given as a PremiumTimeItem (packs, offers), never as a plain
				// reward.
				Debug.LogError("Reward type " + rewardType + " cannot be given as a plain reward: " + name);
				return;
		}

		Singleton<ReceivedRewardsManager>.Instance.AddReward(giver, rewardType, amount);
	}

	private int GetAmount(bool applyLootMultiplier, int level = 0)
	{
		int amount = GetReward(level);
		if (applyLootMultiplier)
		{
			amount = Mathf.RoundToInt(amount * Singleton<Session>.Instance.Player.LootMultiplier);
		}
		return amount;
	}

	public override string ToString()
	{
		if (rewardType == RewardType.CraftingMaterial && craftingMaterial != null)
		{
			return craftingMaterial.materialName.Localise();
		}
		return rewardType.ToString();
	}
}
