using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Game-wide prefabs, icons, materials and tuning values, set up with the startup scene.
/// </summary>
public class Globals : Singleton<Globals>
{
	public enum ECurrency
	{
		Gold,
		Gems,
		Fragments
	}

	public enum ESeasonalEventType
	{
		NO_SEASONAL_EVENT
	}

	/// <summary>One icon per element, for one rarity.</summary>
	[Serializable]
	public class ElementIcons
	{
		public Sprite[] icons;
	}

	[Serializable]
	public class NamedLevelUpData
	{
		public string name;
		public LevelUpData data;
	}

	[Serializable]
	public class BaseIntValue
	{
		public string category;
		public int value;
	}

	public static Material UIDesaturationMaterial;

	public static Material UIETC1Material;

	public static Material DiffuseDesaturationMaterial;

	public Material uiDesaturationMaterial;

	public Material uiETC1Material;

	public Material diffuseDesaturationMaterial;

	public GameObject cardPrefab;

	public GameObject wildcardPrefab;

	public GameObject feederCardPrefab;

	public GameObject cardRewardUIPrefab;

	public GameObject rewardUIPrefab;

	public GameObject craftingMaterialRewardUIPrefab;

	public GameObject wildcardRewardUIPrefab;

	public GameObject feederCardRewardUIPrefab;

	public GameObject specialOfferRewardsUIPrefab;

	public GameObject characterInfoUIPrefab;

	public GameObject goToRelevantDungeonUIPrefab;

	public GameObject ratingPromptPrefab;

	public GameObject cardDetailsWindow;

	public GameObject wildcardDetailsWindow;

	public GameObject cardFlipEffect;

	public GameObject genericBlockedEffectPrefab;

	public GameObject genericMissEffectPrefab;

	public AudioClip genericBlockedSound;

	public Sprite bossLairPointsIcon;

	public Sprite wildcardSmallIcon;

	public Sprite previewableHeroCrystalIcon;

	public List<Sprite> rewardUISprites = new List<Sprite>();

	public List<Sprite> rewardSmallIcons = new List<Sprite>();

	public List<Sprite> rewardRarityIcons = new List<Sprite>();

	public List<Sprite> cardRewardRarityIcons = new List<Sprite>();

	public List<Sprite> feederCardSmallIcons = new List<Sprite>();

	public List<Sprite> previewableEvoMaterialIcons = new List<Sprite>();

	public List<Sprite> previewableElementSpecificHeroRuneIcons = new List<Sprite>();

	public List<ElementIcons> previewableElementSpecificEvoMaterialIcons = new List<ElementIcons>();

	public Color disabledTextColor;

	public List<NamedLevelUpData> levelUpData = new List<NamedLevelUpData>();

	public List<BaseIntValue> baseIntValues = new List<BaseIntValue>();

	public static Globals GetGlobals()
	{
		return Instance;
	}

	/// <summary>
	/// The shared materials are reachable statically once the globals have woken.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		UIDesaturationMaterial = uiDesaturationMaterial;
		UIETC1Material = uiETC1Material;
		DiffuseDesaturationMaterial = diffuseDesaturationMaterial;
	}

	/// <summary>
	/// Null when no level-up curve has that name.
	/// </summary>
	public LevelUpData GetLevelUpData(string name)
	{
		NamedLevelUpData found = levelUpData.Find(x => x.name == name);
		return found == null ? null : found.data;
	}

	/// <summary>
	/// Sets value to the category's base value and says whether the category exists; an unknown
	/// category leaves value as it was.
	/// </summary>
	public bool GetBaseIntValue(string category, ref int value)
	{
		BaseIntValue found = baseIntValues.Find(x => x.category == category);
		if (found == null)
		{
			return false;
		}
		value = found.value;
		return true;
	}
}
