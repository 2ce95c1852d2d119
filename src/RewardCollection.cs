using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A row of reward views (currencies, materials, cards, feeder cards, wildcards, premium time)
/// built under this object, laid out and revealed one by one. The static Create*GO helpers build a
/// single reward view for other screens.
/// </summary>
public class RewardCollection : MonoBehaviour, IOnDemandDisplayStatus
{
	/// <summary>Played as each reward pops in.</summary>
	public AudioClip rewardAudio;

	/// <summary>How long one reward takes to pop in, and the pause before the next starts.</summary>
	public float RewardAppearTime = 0.3f;
	public float PerRewardDelay = 0.2f;

	/// <summary>Gap between rewards when no layout group arranges them.</summary>
	public float spacing = 20f;

	private readonly List<GameObject> items = new List<GameObject>();

	/// <summary>Bumped by Clear and Reveal, so a reveal still running from before stops.</summary>
	private int revealGeneration;

	/// <summary>
	/// Ready once every reward view that streams its graphics has them.
	/// </summary>
	public bool isReadyToDisplay
	{
		get
		{
			foreach (GameObject item in items)
			{
				if (item == null)
				{
					continue;
				}
				foreach (IOnDemandDisplayStatus status in item.GetComponentsInChildren<IOnDemandDisplayStatus>())
				{
					if (!status.isReadyToDisplay)
					{
						return false;
					}
				}
			}
			return true;
		}
	}

	/// <summary>Removes every reward view.</summary>
	public void Clear()
	{
		revealGeneration++;
		foreach (Transform child in transform)
		{
			Destroy(child.gameObject);
		}
		// Detached now, so views added in the same frame start from an empty row.
		transform.DetachChildren();
		items.Clear();
	}

	/// <summary>
	/// Adds a view for each reward given. Any list may be null. Amounts of -1 mark rewards that
	/// may drop without a fixed amount: they show the icon only. Plain rewards are added first,
	/// then cards, feeder cards, wildcards, materials and premium time.
	/// </summary>
	public void Initialise(
		Dictionary<Reward.RewardType, int> rewards,
		Dictionary<PreviewableCardReward, int> previewCardRewards,
		Dictionary<FeederCard, int> feederCards,
		Dictionary<Wildcard, int> wildcards,
		Dictionary<PreviewableFeederCardReward, int> previewFeederCardRewards,
		Dictionary<CraftingMaterial, int> craftingMaterials,
		Dictionary<Card, int> cards = null,
		List<PreviewableCraftingMaterialReward> previewCraftingMaterialRewards = null,
		List<CraftingMaterialReward> craftingMaterialRewardsShownAsOne = null,
		Dictionary<PremiumTimeItem, int> premiumTimeItems = null,
		bool addBG = true,
		bool showQuantities = true,
		bool large = true)
	{
		if (rewards != null)
		{
			foreach (KeyValuePair<Reward.RewardType, int> pair in rewards)
			{
				Add(CreateGenericRewardGO(pair.Key, showQuantities, large, pair.Value), addBG);
			}
		}

		if (cards != null)
		{
			foreach (KeyValuePair<Card, int> pair in cards)
			{
				Add(CreateCardGO(pair.Key, pair.Key.CardRarity, showQuantities, large, pair.Value), addBG);
			}
		}

		if (previewCardRewards != null)
		{
			foreach (KeyValuePair<PreviewableCardReward, int> pair in previewCardRewards)
			{
				// A random card is shown by its rarity.
				Card card = pair.Key.giveSpecificCard ? pair.Key.card : null;
				Card.ECardRarity rarity = card != null ? card.CardRarity : pair.Key.rarity;
				Add(CreateCardGO(card, rarity, showQuantities, large, pair.Value), addBG);
			}
		}

		if (feederCards != null)
		{
			foreach (KeyValuePair<FeederCard, int> pair in feederCards)
			{
				Add(CreateFeederCardGO(pair.Key, showQuantities, large, pair.Value), addBG);
			}
		}

		if (previewFeederCardRewards != null)
		{
			foreach (KeyValuePair<PreviewableFeederCardReward, int> pair in previewFeederCardRewards)
			{
				if (pair.Key.giveSpecificCard && pair.Key.card != null)
				{
					Add(CreateFeederCardGO(pair.Key.card, showQuantities, large, pair.Value), addBG);
				}
				else
				{
					Add(CreateRarityRewardGO(pair.Key.rarity, showQuantities, pair.Value), addBG);
				}
			}
		}

		if (wildcards != null)
		{
			foreach (KeyValuePair<Wildcard, int> pair in wildcards)
			{
				Add(CreateWildcardGO(pair.Key, showQuantities, large, pair.Value), addBG);
			}
		}

		if (craftingMaterials != null)
		{
			foreach (KeyValuePair<CraftingMaterial, int> pair in craftingMaterials)
			{
				Add(CreateMaterialGO(pair.Key, showQuantities, large, pair.Value), addBG);
			}
		}

		if (previewCraftingMaterialRewards != null)
		{
			foreach (PreviewableCraftingMaterialReward reward in previewCraftingMaterialRewards)
			{
				Add(CreateIconRewardGO(reward.SmallSprite, showQuantities, reward.quantity), addBG);
			}
		}

		if (craftingMaterialRewardsShownAsOne != null)
		{
			foreach (CraftingMaterialReward reward in craftingMaterialRewardsShownAsOne)
			{
				// The amount drops at random, so only the icon is shown.
				Add(CreateIconRewardGO(reward.SmallSprite, showQuantities, -1), addBG);
			}
		}

		if (premiumTimeItems != null)
		{
			foreach (KeyValuePair<PremiumTimeItem, int> pair in premiumTimeItems)
			{
				Add(CreateGenericRewardGO(Reward.RewardType.PremiumTimeItem, showQuantities, large, pair.Value), addBG);
			}
		}
	}

	private void Add(GameObject go, bool addBG)
	{
		if (go == null)
		{
			return;
		}

		go.transform.SetParent(transform, false);
		RewardUI ui = go.GetComponent<RewardUI>();
		if (ui && ui.BG)
		{
			ui.BG.gameObject.SetActive(addBG);
		}
		items.Add(go);
	}

	/// <summary>
	/// Places the rewards: through the object's layout group when it has one, otherwise in one
	/// row centred on this object.
	/// </summary>
	public void Layout()
	{
		RectTransform rect = transform as RectTransform;
		if (GetComponent<LayoutGroup>() != null && rect != null)
		{
			LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
			return;
		}

		float total = 0f;
		foreach (GameObject item in items)
		{
			total += Width(item);
		}
		total += spacing * Mathf.Max(0, items.Count - 1);

		// For example two 100-wide rewards with spacing 20 sit at -60 and 60.
		float x = -total * 0.5f;
		foreach (GameObject item in items)
		{
			float w = Width(item);
			item.transform.localPosition = new Vector3(x + w * 0.5f, 0f, 0f);
			x += w + spacing;
		}
	}

	private static float Width(GameObject item)
	{
		RectTransform rect = item.transform as RectTransform;
		return rect != null ? rect.rect.width * item.transform.localScale.x : 0f;
	}

	/// <summary>
	/// Pops the rewards in one after another: after start_delay, each grows from nothing over
	/// appear_time, perRewardDelay apart, playing audio and, when effect_parent is given, the card
	/// flip effect there at the reward's position. on_complete runs when the last has appeared.
	/// </summary>
	public void Reveal(float appear_time, float per_reward_delay, AudioClip audio, Transform effect_parent, Action on_complete, float start_delay = 0f)
	{
		revealGeneration++;
		StartCoroutine(RevealItems(revealGeneration, appear_time, per_reward_delay, audio, effect_parent, on_complete, start_delay));
	}

	private IEnumerator RevealItems(int generation, float appear_time, float per_reward_delay, AudioClip audio, Transform effect_parent, Action on_complete, float start_delay)
	{
		List<GameObject> revealing = new List<GameObject>(items);
		List<Vector3> scales = new List<Vector3>();
		foreach (GameObject item in revealing)
		{
			scales.Add(item.transform.localScale);
			item.transform.localScale = Vector3.zero;
		}

		if (start_delay > 0f)
		{
			yield return new WaitForSeconds(start_delay);
		}

		for (int i = 0; i < revealing.Count; i++)
		{
			if (generation != revealGeneration)
			{
				yield break;
			}

			GameObject item = revealing[i];
			if (item == null)
			{
				continue;
			}

			iTween.ScaleTo(item, iTween.Hash("scale", scales[i], "time", appear_time, "easetype", iTween.EaseType.easeOutBack));

			if (audio != null)
			{
				SoundManager.PlayClip(audio);
			}

			if (effect_parent != null && Singleton<Globals>.Instance.cardFlipEffect != null)
			{
				GameObject effect = Instantiate(Singleton<Globals>.Instance.cardFlipEffect);
				effect.transform.SetParent(effect_parent, false);
				effect.transform.position = item.transform.position;
			}

			if (i < revealing.Count - 1 && per_reward_delay > 0f)
			{
				yield return new WaitForSeconds(per_reward_delay);
			}
		}

		yield return new WaitForSeconds(appear_time);
		if (generation != revealGeneration)
		{
			yield break;
		}

		// The tweens end at the original scales; set them outright in case a tween was cut short.
		for (int i = 0; i < revealing.Count; i++)
		{
			if (revealing[i] != null)
			{
				revealing[i].transform.localScale = scales[i];
			}
		}

		if (on_complete != null)
		{
			on_complete();
		}
	}

	#region Reward views

	/// <summary>A currency or key reward: its reward icon and amount.</summary>
	public static GameObject CreateGenericRewardGO(Reward.RewardType type, bool showQuantity, bool large, int quantity)
	{
		List<Sprite> sprites = Singleton<Globals>.Instance.rewardUISprites;
		Sprite sprite = (int)type < sprites.Count ? sprites[(int)type] : null;
		return CreateIconRewardGO(sprite, showQuantity, quantity);
	}

	/// <summary>A reward known only by its rarity (a random card): the rarity's reward icon.</summary>
	public static GameObject CreateRarityRewardGO(Card.ECardRarity rarity, bool showQuantity, int quantity)
	{
		List<Sprite> sprites = Singleton<Globals>.Instance.cardRewardRarityIcons;
		Sprite sprite = (int)rarity < sprites.Count ? sprites[(int)rarity] : null;
		return CreateIconRewardGO(sprite, showQuantity, quantity);
	}

	/// <summary>A reward view of the generic prefab showing the sprite and amount.</summary>
	public static GameObject CreateIconRewardGO(Sprite sprite, bool showQuantity, int quantity)
	{
		GameObject go = Instantiate(Singleton<Globals>.Instance.rewardUIPrefab);
		RewardUI ui = go.GetComponentInChildren<RewardUI>();
		if (ui && ui.icon)
		{
			ui.icon.sprite = sprite;
		}
		SetQuantity(go, showQuantity, quantity);
		return go;
	}

	/// <summary>A material tile showing the material and amount.</summary>
	public static GameObject CreateMaterialGO(CraftingMaterial material, bool showQuantity, bool large, int quantity)
	{
		GameObject go = Instantiate(Singleton<Globals>.Instance.craftingMaterialRewardUIPrefab);
		CraftingMaterialButton button = go.GetComponentInChildren<CraftingMaterialButton>();
		if (button)
		{
			button.Material = material;
		}
		else
		{
			// Without a material tile the icon streams straight into the reward view.
			RewardUI ui = go.GetComponentInChildren<RewardUI>();
			if (ui && ui.icon)
			{
				SpriteStreamer streamer = ui.icon.GetComponent<SpriteStreamer>();
				if (streamer == null)
				{
					streamer = ui.icon.gameObject.AddComponent<SpriteStreamer>();
				}
				streamer.Sprite = material.onDemandUISprite;
			}
		}
		SetQuantity(go, showQuantity, quantity);
		return go;
	}

	/// <summary>
	/// A card: a full card when large, otherwise the small card reward. A null card (a random card)
	/// is shown by its rarity.
	/// </summary>
	public static GameObject CreateCardGO(Card card, Card.ECardRarity rarity, bool showQuantity, bool large, int quantity)
	{
		if (card == null)
		{
			return CreateRarityRewardGO(rarity, showQuantity, quantity);
		}

		GameObject go;
		if (large)
		{
			go = Instantiate(Singleton<Globals>.Instance.cardPrefab);
			// The card is copied under the view with its effects switched off, as in pack opening.
			GameObject instance = Instantiate(card.gameObject);
			instance.transform.SetParent(go.transform);
			foreach (CardEffectBase effect in instance.GetComponentsInChildren<CardEffectBase>())
			{
				effect.gameObject.SetActive(false);
			}
			CardButton button = go.GetComponentInChildren<CardButton>();
			if (button)
			{
				button.SetCard(instance.GetComponent<Card>());
			}
		}
		else
		{
			go = Instantiate(Singleton<Globals>.Instance.cardRewardUIPrefab);
			CardButton button = go.GetComponentInChildren<CardButton>();
			if (button)
			{
				button.SetCard(card);
			}
		}

		SetQuantity(go, showQuantity, quantity);
		return go;
	}

	/// <summary>A feeder card: card sized when large, otherwise the small feeder reward.</summary>
	public static GameObject CreateFeederCardGO(FeederCard feeder, bool showQuantity, bool large, int quantity)
	{
		GameObject go = Instantiate(large ? Singleton<Globals>.Instance.feederCardPrefab : Singleton<Globals>.Instance.feederCardRewardUIPrefab);
		FeederCardButton button = go.GetComponentInChildren<FeederCardButton>();
		if (button)
		{
			button.Card = feeder;
		}
		SetQuantity(go, showQuantity, quantity);
		return go;
	}

	/// <summary>A wildcard: card sized when large, otherwise the small wildcard reward.</summary>
	public static GameObject CreateWildcardGO(Wildcard wildcard, bool showQuantity, bool large, int quantity)
	{
		GameObject go = Instantiate(large ? Singleton<Globals>.Instance.wildcardPrefab : Singleton<Globals>.Instance.wildcardRewardUIPrefab);
		WildcardButton button = go.GetComponentInChildren<WildcardButton>();
		if (button)
		{
			button.Card = wildcard;
		}
		SetQuantity(go, showQuantity, quantity);
		return go;
	}

	/// <summary>
	/// Shows "x" and the amount on the view's RewardUI, or hides it when not wanted or when the
	/// amount is unknown (-1).
	/// </summary>
	private static void SetQuantity(GameObject go, bool showQuantity, int quantity)
	{
		RewardUI ui = go.GetComponentInChildren<RewardUI>();
		if (ui == null)
		{
			return;
		}

		bool show = showQuantity && quantity >= 0;
		ui.SetQuantityActive(show);
		if (show && ui.quantity)
		{
			ui.quantity.text = string.Format("x{0}", quantity);
		}
	}

	#endregion
}
