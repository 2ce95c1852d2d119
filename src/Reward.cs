using UnityEngine;

public class Reward : MonoBehaviour, IConfigResource
{
	public enum RewardType { Gold, Gems, Fame, CraftingMaterial, DungeonKey, RaidKey, Fragments, PremiumTimeItem, Gem }
	public string Id { get { return null; } } public void GetConfig(ref ConfigBase o) {} public void LoadConfig(object o) {} public void ResetId() {}
}
