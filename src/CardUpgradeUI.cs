using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The card upgrade panel of card management: the player feeds feeder cards and spare copies of
/// cards to the chosen card, which gains their experience and levels up. Feeding costs gold (the
/// feeding cost of each feeder). The panel shows the level the card would reach before the
/// player confirms.
/// </summary>
public class CardUpgradeUI : MonoBehaviour
{
	/// <summary>
	/// Where the card being upgraded is shown.
	/// </summary>
	public GameObject cardButtonPosition;

	/// <summary>
	/// Everything the player can feed: one button per feeder card and per spare card. Tapping
	/// one puts it to use (it greys out); tapping it again takes it back.
	/// </summary>
	public Transform collection;

	public Button confirmButton;
	public TextMeshProUGUI levelText;
	public TextMeshProUGUI goldCostText;
	public Image experienceBar;
	public Image previewExperienceBar;

	/// <summary>
	/// The card being upgraded; null while the panel is closed.
	/// </summary>
	public Card Card { get; private set; }

	private CardButton cardButton;
	private readonly List<FeederCard> usedFeederCards = new List<FeederCard>();
	private readonly List<Card> usedCards = new List<Card>();

	private void Start()
	{
		if (confirmButton)
		{
			confirmButton.onClick.RemoveAllListeners();
			confirmButton.onClick.AddListener(Confirm);
		}
	}

	public void Open(Card card)
	{
		Card = card;
		usedFeederCards.Clear();
		usedCards.Clear();

		if (cardButton == null && cardButtonPosition != null)
		{
			GameObject go = Instantiate(Singleton<Globals>.Instance.cardPrefab);
			go.transform.SetParent(cardButtonPosition.transform, false);
			cardButton = go.GetComponent<CardButton>();
		}

		if (cardButton != null && Card != null)
		{
			cardButton.SetCard(Card);
			cardButton.UpdateAppearance(false, true);
		}

		PopulateCollection();
		Refresh();
	}

	public void Close()
	{
		usedFeederCards.Clear();
		usedCards.Clear();
		ClearCollection();
		Card = null;
	}

	/// <summary>
	/// New cards or feeder cards came in (e.g. from a sale or a pack) while the panel is open;
	/// the choice is rebuilt from what the player now holds.
	/// </summary>
	public void OnAddCards(List<Card> cards, List<FeederCard> feeder_cards)
	{
		if (Card == null)
		{
			return;
		}

		usedFeederCards.Clear();
		usedCards.Clear();
		PopulateCollection();
		Refresh();
	}

	/// <summary>
	/// The card shown here is only being looked at, so its battle effects (buffed, targeted, ...)
	/// are switched off.
	/// </summary>
	public void TurnOffParticleEffects()
	{
		if (cardButton == null)
		{
			return;
		}

		foreach (string name in new List<string>(cardButton.Particles.Keys))
		{
			cardButton.ShutdownParticleEffect(name, true);
		}
	}

	public bool HasUsedAnyCards()
	{
		return usedFeederCards.Count > 0 || usedCards.Count > 0;
	}

	/// <summary>
	/// The experience the card gains from everything put to use.
	/// </summary>
	public int ExperienceGain
	{
		get
		{
			int xp = 0;
			foreach (FeederCard feeder in usedFeederCards)
			{
				xp += feeder.GetExperienceFeedValue(Card);
			}
			foreach (Card card in usedCards)
			{
				xp += card.GetExperienceFeedValue(Card);
			}
			return xp;
		}
	}

	public int GoldCost
	{
		get
		{
			int gold = 0;
			foreach (FeederCard feeder in usedFeederCards)
			{
				gold += feeder.GetFeedingCost();
			}
			foreach (Card card in usedCards)
			{
				gold += card.GetFeedingCost();
			}
			return gold;
		}
	}

	private void ClearCollection()
	{
		if (collection == null)
		{
			return;
		}

		foreach (Transform child in collection)
		{
			Destroy(child.gameObject);
		}
	}

	private void PopulateCollection()
	{
		ClearCollection();
		if (Card == null || collection == null)
		{
			return;
		}

		Player player = Singleton<Session>.Instance.Player;

		foreach (FeederCard feeder in player.FeederCards)
		{
			FeederCard feeder_copy = feeder;
			GameObject go = Instantiate(Singleton<Globals>.Instance.feederCardPrefab);
			go.transform.SetParent(collection, false);
			go.GetComponent<FeederCardButton>().Card = feeder;
			AddToggle(go, in_use => Toggle(usedFeederCards, feeder_copy, in_use));
		}

		// Spare copies can be fed too; the card itself and cards in a deck cannot.
		List<Card> cards_in_decks = player.GetCardsInDecks();
		foreach (Card spare in Singleton<CardManagement>.Instance.Duplicates)
		{
			if (spare == Card || cards_in_decks.Contains(spare))
			{
				continue;
			}

			Card spare_copy = spare;
			GameObject go = Instantiate(Singleton<Globals>.Instance.cardPrefab);
			go.transform.SetParent(collection, false);
			go.GetComponent<CardButton>().SetCard(spare);
			AddToggle(go, in_use => Toggle(usedCards, spare_copy, in_use));
		}
	}

	/// <summary>
	/// The button keeps whether its item is in use: copies of a feeder card are one object, so
	/// the list alone cannot tell which button put one to use.
	/// </summary>
	private void AddToggle(GameObject go, System.Func<bool, bool> toggle)
	{
		Button button = go.GetComponent<Button>();
		if (button == null)
		{
			return;
		}

		bool used = false;
		button.onClick.RemoveAllListeners();
		button.onClick.AddListener(() =>
		{
			used = toggle(used);
			UIDesaturate desaturate = go.GetComponent<UIDesaturate>();
			if (desaturate == null)
			{
				desaturate = go.AddComponent<UIDesaturate>();
			}
			desaturate.SetDesaturation(used ? 1f : 0f);
			Refresh();
		});
	}

	/// <summary>
	/// Puts the item to use, or takes it back; true when it is now in use. Nothing more is taken
	/// once the card would reach its top level.
	/// </summary>
	private bool Toggle<T>(List<T> used, T item, bool in_use)
	{
		if (in_use)
		{
			used.Remove(item);
			return false;
		}

		int level;
		int experience;
		GetPreview(out level, out experience);
		if (level >= CardManager.Instance.GetTotalLevels(Card.CardRarity) - 1)
		{
			return false;
		}

		used.Add(item);
		return true;
	}

	/// <summary>
	/// The level and experience the card would have after the feeding, worked out the way the
	/// card's Experience setter levels up, and stopping at the top level.
	/// </summary>
	private void GetPreview(out int level, out int experience)
	{
		level = Card.Level;
		experience = Card.Experience + ExperienceGain;
		int top_level = CardManager.Instance.GetTotalLevels(Card.CardRarity) - 1;
		while (level < top_level && experience >= Card.GetExperienceToNextLevel(level))
		{
			experience -= Card.GetExperienceToNextLevel(level);
			level++;
		}
	}

	private void Refresh()
	{
		if (Card == null)
		{
			return;
		}

		int level;
		int experience;
		GetPreview(out level, out experience);

		if (levelText)
		{
			// Levels are shown counting from 1.
			levelText.text = level > Card.Level
				? string.Format("{0} -> {1}", Card.Level + 1, level + 1)
				: string.Format("{0}", Card.Level + 1);
		}

		if (experienceBar)
		{
			experienceBar.fillAmount = Card.CanLevelUp ? (float)Card.Experience / Card.GetExperienceToNextLevel() : 1f;
		}

		if (previewExperienceBar)
		{
			int top_level = CardManager.Instance.GetTotalLevels(Card.CardRarity) - 1;
			previewExperienceBar.fillAmount = level < top_level ? (float)experience / Card.GetExperienceToNextLevel(level) : 1f;
		}

		int gold = GoldCost;
		if (goldCostText)
		{
			goldCostText.text = Singleton<Session>.Instance.Player.Gold < gold
				? string.Format("<color=#ff0000>{0}</color>", gold)
				: string.Format("{0}", gold);
		}

		if (confirmButton)
		{
			confirmButton.interactable = HasUsedAnyCards();
		}
	}

	/// <summary>
	/// Pays the feeding cost, then feeds everything put to use to the card and tells the server
	/// (feed_card) the card's new state and what was used up.
	/// </summary>
	private void Confirm()
	{
		if (Card == null || !HasUsedAnyCards())
		{
			return;
		}

		Card card = Card;
		List<FeederCard> feeders = new List<FeederCard>(usedFeederCards);
		List<Card> cards = new List<Card>(usedCards);
		int xp = ExperienceGain;

		Singleton<Session>.Instance.Player.SpendGold(GoldCost, () =>
		{
			int previous_level = card.Level;
			card.Experience = card.Experience + xp;

			List<string> feeder_ids = new List<string>();
			foreach (FeederCard feeder in feeders)
			{
				feeder_ids.Add(feeder.Id);
				Singleton<Session>.Instance.Player.RemoveFeederCard(feeder);
			}

			List<Card.CardPersistence> used_cards = new List<Card.CardPersistence>();
			foreach (Card used in cards)
			{
				used_cards.Add(used.GetPersistentData());
			}

			Singleton<ConnectingUI>.Instance.Push();
			CommandManager.Command command = new CommandManager.Command();
			command.cmd = "feed_card";
			command.args.Add("card", card.GetPersistentData());
			command.args.Add("feeder_cards", feeder_ids);
			command.args.Add("used_cards", used_cards);
			CommandManager.Packet packet = new CommandManager.Packet();
			packet.commands.Add(command);
			packet.validate = response =>
			{
				Singleton<ConnectingUI>.Instance.Pop();
				Debug.Log("Server  response: " + response);
				return true;
			};
			Singleton<CommandManager>.Instance.AddPacket(packet);

			foreach (Card used in cards)
			{
				Singleton<Session>.Instance.Player.RemoveCard(used);
			}
			Singleton<CardManagement>.Instance.OnRemoveCards(cards);

			if (card.Level > previous_level)
			{
				Singleton<QuestManager>.Instance.OnUpgradeCard(card, card.Level - previous_level);
			}

			usedFeederCards.Clear();
			usedCards.Clear();
			if (cardButton != null)
			{
				cardButton.UpdateAppearance(false, true);
			}
			PopulateCollection();
			Refresh();
		});
	}
}
