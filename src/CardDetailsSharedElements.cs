using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The part of a card details window that every such window shares: the large card, its name,
/// rarity, element, level and the list of what the card does. The window around it adds the
/// buttons for its own context (sell, upgrade, evolve, ...).
/// </summary>
public class CardDetailsSharedElements : MonoBehaviour
{
	/// <summary>
	/// Where the window is shown from. Outside Normal the card is only looked at, and MaxedOut
	/// shows the values the card has at its top level.
	/// </summary>
	public enum Mode
	{
		Normal,
		CardPackOpening,
		EvolutionResult,
		MaxedOut
	}

	public Mode mode = Mode.Normal;

	/// <summary>
	/// The large card is made here.
	/// </summary>
	public GameObject CardPrefabPosition;

	public TextMeshProUGUI titleText;
	public TextMeshProUGUI descriptionText;
	public TextMeshProUGUI rarityText;
	public TextMeshProUGUI elementText;
	public TextMeshProUGUI levelText;
	public Image elementIcon;

	/// <summary>
	/// One row (an icon and a text) per effect of the card, and per effect on it.
	/// </summary>
	public Transform cardEffectsList;
	public Transform statusEffectsList;
	public GameObject infoItemPrefab;

	public Card Card { get; set; }

	public CardButton cardButton { get; private set; }

	/// <summary>
	/// Shows the current Card. card_in_play is set when the card is in a battle, so the effects
	/// on it and on its owner are listed too.
	/// </summary>
	public void Refresh(bool card_in_play)
	{
		if (Card == null)
		{
			return;
		}

		bool maxed_out = mode == Mode.MaxedOut;

		if (cardButton == null && CardPrefabPosition != null)
		{
			GameObject go = Instantiate(Singleton<Globals>.Instance.cardPrefab);
			go.transform.SetParent(CardPrefabPosition.transform, false);
			cardButton = go.GetComponent<CardButton>();
		}

		if (cardButton != null)
		{
			cardButton.SetCard(Card);
			cardButton.UpdateAppearance(true, true);
			if (maxed_out)
			{
				cardButton.ShowMaxValueForCurrentEvoLevel();
			}
		}

		int total_levels = CardManager.Instance.GetTotalLevels(Card.CardRarity);

		if (titleText)
		{
			titleText.text = Card.GetColouredTitle();
		}

		if (descriptionText)
		{
			descriptionText.text = Card.Description.Localise();
		}

		if (rarityText)
		{
			rarityText.text = Card.GetRarityString(Card.CardRarity);
			if (CardManager.Instance.RarityTextColors != null && (int)Card.CardRarity < CardManager.Instance.RarityTextColors.Length)
			{
				rarityText.color = CardManager.Instance.RarityTextColors[(int)Card.CardRarity];
			}
		}

		if (elementText)
		{
			elementText.text = Card.GetElementString(Card.CardElement);
		}

		if (elementIcon)
		{
			elementIcon.sprite = CardManager.Instance.GetElementIcon(Card.CardElement);
		}

		if (levelText)
		{
			// Levels are shown counting from 1.
			int level = maxed_out ? total_levels : Card.Level + 1;
			levelText.text = string.Format("{0}/{1}", level, total_levels);
		}

		List<Card.InfoItem> card_effects = new List<Card.InfoItem>();
		List<Card.InfoItem> status_effects = new List<Card.InfoItem>();
		Card.GetInfoItems(ref card_effects, ref status_effects, card_in_play, maxed_out);

		FillList(cardEffectsList, card_effects);
		FillList(statusEffectsList, status_effects);
	}

	private void FillList(Transform list, List<Card.InfoItem> items)
	{
		if (list == null || infoItemPrefab == null)
		{
			return;
		}

		foreach (Transform t in list)
		{
			Destroy(t.gameObject);
		}

		list.gameObject.SetActive(items.Count > 0);

		foreach (Card.InfoItem item in items)
		{
			GameObject go = Instantiate(infoItemPrefab);
			go.transform.SetParent(list, false);

			// A row without an icon hides its image.
			Image icon = go.GetComponentInChildren<Image>(true);
			if (icon)
			{
				icon.sprite = item.Icon;
				icon.gameObject.SetActive(item.Icon != null);
			}

			TextMeshProUGUI text = go.GetComponentInChildren<TextMeshProUGUI>(true);
			if (text)
			{
				text.text = item.Description;
			}
		}
	}
}
