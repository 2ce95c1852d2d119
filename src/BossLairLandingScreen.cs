/*
 * Builds the boss lair landing screen from BossLairManager state: an optional seasonal add-on
 * prefab, card-offer availability, which of the fight, hunt-minions and second-wind buttons shows,
 * the next milestone reward and a row of boss weakness cards. On Refresh a slot keeps its card
 * when that card is still among the weaknesses, and any other slot is emptied. The empty slots
 * then take the remaining weaknesses from the front of the list, and a coroutine builds each card
 * object once its card has loaded. The button handlers only send events to the BossLairUI state
 * machine.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using TMPro;

using System;

public class BossLairLandingScreen : BossLairUIElement
{
	private const string PERCENT_DAMAGE_LOC_KEY = "BL_CARD_OFFER_BOOST";
	private const string BOSS_VUNERABLE_LOC_KEY = "BL_VULNERABLE_TO_CARDS";

	[SerializeField]
	private BossLairBossDetailsPanel bossDetails;
	[SerializeField]
	private Button fightButton;
	[SerializeField]
	private Button secondWindButton;
	[SerializeField]
	private Button huntMinionsButton;
	[SerializeField]
	private GameObject[] bossWeaknessCardPositions;
	[SerializeField]
	private GameObject[] bossWeaknessCardNotLoadedImages;
	[SerializeField]
	private TextMeshProUGUI[] bossWeaknessTexts;
	[SerializeField]
	private TextMeshProUGUI vunerabilityText;
	[SerializeField]
	private GameObject offerAvalibleObject;
	[SerializeField]
	private GameObject offerUnavalibleObject;
	[SerializeField]
	private GameObject bossRewardPanel;
	[SerializeField]
	private MilestoneRewardUI reward_ui;

	/// <summary>
	/// Event id of the add-on now built, compared with the boss's eventId so a new event rebuilds
	/// the add-on.
	/// </summary>
	private string seaonalAddOnEventId;
	private GameObject seasonalAddOn;
	/// <summary>
	/// One entry per weakness position, sized in Awake; null means the slot is empty or its card is
	/// still loading.
	/// </summary>
	private Card[] displayedCards;
	private string rawPercentText;
	private string rawVunerableString;

	private void Awake()
	{
		rawPercentText = PERCENT_DAMAGE_LOC_KEY.Localise();
		rawVunerableString = BOSS_VUNERABLE_LOC_KEY.Localise();

		displayedCards = new Card[bossWeaknessCardPositions.Length];
	}

	public override void Refresh()
	{
		//Try to setup the UI addon
		BossEvent boss = Singleton<BossLairManager>.Instance.CurrBossEvent;
		if(boss == null)
		{
			// With no current boss any add-on is removed; a boss whose seasonalEvent is 0 leaves
			// an existing add-on as it is.
			if(seasonalAddOn != null)
			{
				ClearSeasonalAddOn();
			}
		}
		else if(boss.seasonalEvent != 0)
		{
			// The seasonal event enum value indexes seasonalEventData; the add-on is rebuilt only
			// when none exists or the event id changed, so repeated refreshes keep the same
			// instance.
			BossLairSeasonalEventData data = Singleton<BossLairManager>.Instance.seasonalEventData[(int)boss.seasonalEvent];
			if(data.bossLairUIAddOn != null)
			{
				if(seasonalAddOn == null || seaonalAddOnEventId != boss.eventId)
				{
					ClearSeasonalAddOn();
					AddSeasonalEventUIAddon(boss.eventId, data.bossLairUIAddOn);
				}
			}
		}

		offerAvalibleObject.SetActive(Singleton<BossLairManager>.Instance.CanBuyCardOffer);
		offerUnavalibleObject.SetActive(!Singleton<BossLairManager>.Instance.CanBuyCardOffer);

		bool isBossOnCooldown = Singleton<BossLairManager>.Instance.IsBossOnCooldown;
		bool hasCompletedBoss = Singleton<BossLairManager>.Instance.HasCompletedBossEvent;

		bossRewardPanel.SetActive(!hasCompletedBoss);

		vunerabilityText.text = string.Format(rawVunerableString, Singleton<BossLairManager>.Instance.BossLocName);

		// Completed boss: only second wind, if available. Not completed: hunt minions while on
		// cooldown, otherwise fight.
		secondWindButton.gameObject.SetActive(hasCompletedBoss && Singleton<BossLairManager>.Instance.IsSecondWindAvalible);
		fightButton.gameObject.SetActive(!isBossOnCooldown && !hasCompletedBoss);
		huntMinionsButton.gameObject.SetActive(isBossOnCooldown && !hasCompletedBoss);

		MilestoneReward boss_reward = Singleton<BossLairManager>.Instance.NextMilestoneReward;
		if(boss_reward != null && !hasCompletedBoss)
		{
			reward_ui.gameObject.SetActive(true);
			reward_ui.doLargeWildcards = true;
			reward_ui.SetPointsIcon(Singleton<Globals>.Instance.bossLairPointsIcon);
			reward_ui.MilestoneReward = boss_reward;
			reward_ui.Populate();
			// The reward title shows the milestone's score.
			reward_ui.title.text = boss_reward.score.ToString();
		}
		else
		{
			reward_ui.gameObject.SetActive(false);
		}

		List<SpecialWeakness> cardWeaknesses = Singleton<BossLairManager>.Instance.BossWeaknessCards;
		// Half the time the weakness order is reversed, so which weakness lands in which position
		// can differ between refreshes.
		if(UnityEngine.Random.value > 0.5f)
		{
			cardWeaknesses.Reverse();
		}
		for(int cardIdx = 0; cardIdx < bossWeaknessCardPositions.Length; cardIdx++)
		{
			SpecialWeakness foundPreviousWeakness = null;
			if(displayedCards[cardIdx] != null)
			{
				// A slot whose shown card id is still listed keeps its card, and that weakness is
				// removed so the second pass does not place it twice.
				foundPreviousWeakness = cardWeaknesses.Find((SpecialWeakness weakness) => 
				{
					return weakness.cardId == displayedCards[cardIdx].Id;
				});
			}
			if(foundPreviousWeakness != null)
			{
				cardWeaknesses.Remove(foundPreviousWeakness);
				continue;
			}
			else
			{
				// Children are walked backwards and detached before Destroy, because Destroy waits
				// until the end of the frame and the second pass must already see childCount as 0.
				for(int idx = bossWeaknessCardPositions[cardIdx].transform.childCount - 1; idx >= 0; idx--)
				{
					Transform child = bossWeaknessCardPositions[cardIdx].transform.GetChild(idx);
					child.SetParent(null);
					Destroy(child.gameObject);
				}
			}
		}

		for(int cardIdx = 0; cardIdx < bossWeaknessCardPositions.Length; cardIdx++)
		{
			// Only empty positions are filled, each taking the front weakness; e.g. with three
			// positions where slot 1 kept its card, slots 0 and 2 take the two remaining entries
			// in order.
			if(bossWeaknessCardPositions[cardIdx].transform.childCount <= 0)
			{ 
				// A weakness that is neither loading nor holding a card is still taken off the
				// list, and its position is left blank.
				if(cardWeaknesses.Count > 0 && (cardWeaknesses[0].IsLoading || cardWeaknesses[0].card != null))
				{
					// The slot stays null with the not-loaded image shown until the coroutine
					// records the card.
					displayedCards[cardIdx] = null;
					bossWeaknessCardNotLoadedImages[cardIdx].gameObject.SetActive(true);

					StartCoroutine(SetUpWeaknessCard(bossWeaknessCardPositions[cardIdx], bossWeaknessCardNotLoadedImages[cardIdx], cardWeaknesses[0], cardIdx));
					bossWeaknessTexts[cardIdx].gameObject.SetActive(true);
					// The damage modifier is floored before formatting, e.g. 25.7 shows as "25".
					bossWeaknessTexts[cardIdx].text = string.Format(rawPercentText, Mathf.FloorToInt(Singleton<BossLairManager>.Instance.GetDamageModifier(cardWeaknesses[0].cardId)).ToString());
					cardWeaknesses.RemoveAt(0);
				}
				else
				{
					if(cardWeaknesses.Count > 0)
					{
						cardWeaknesses.RemoveAt(0);
					}
					displayedCards[cardIdx] = null;
					bossWeaknessTexts[cardIdx].gameObject.SetActive(false);
					bossWeaknessCardNotLoadedImages[cardIdx].gameObject.SetActive(false);
				}
			}
		}
	}

	private void ClearSeasonalAddOn()
	{
		Destroy(seasonalAddOn);
		seasonalAddOn = null;
		seaonalAddOnEventId = string.Empty;
	}

	private void AddSeasonalEventUIAddon(string eventId, GameObject uiAddonPrefab)
	{
		seasonalAddOn = Instantiate(uiAddonPrefab);
		//Add relative to the first child of this object
		seasonalAddOn.transform.parent = transform.GetChild(0);
		seasonalAddOn.transform.SetAsFirstSibling();
		seasonalAddOn.transform.localPosition = Vector3.zero;
		seasonalAddOn.transform.localEulerAngles = Vector3.zero;
		seasonalAddOn.transform.localScale = Vector3.one;

		RectTransform rectTransform = (RectTransform)seasonalAddOn.transform;
		if(rectTransform != null)
		{
			// Zero offsets put the add-on's edges on its anchors.
			rectTransform.offsetMin = Vector2.zero;
			rectTransform.offsetMax = Vector2.zero;
		}

		// Optional hook that gives the add-on a reference to this screen.
		BossLairSeasonalUIBase uiBase = seasonalAddOn.GetComponent<BossLairSeasonalUIBase>();
		if(uiBase != null)
		{
			uiBase.Initialise(this);
		}
	}

	public void OnCardOfferPressed()
	{
		BossLairUI.SM.SendEvent("Purchase");
	}

	public void OnFightPressed()
	{
		BossLairUI.SM.SendEvent("ChooseTeam");
	}

	public void OnMilestoneRewardsPressed()
	{
		BossLairUI.SM.SendEvent("ShowRewards");
	}

	public void OnHuntMinionsPressed()
	{
		// Collects the ids of the current boss's minions for the dungeon picker, whose callback
		// deactivates the boss lair UI.
		Combatant[] minions = Singleton<BossLairManager>.Instance.GetCurrentBoss().relatedBossMinions;
		List<string> minionIds = new List<string>();
		for(int idx = 0; idx < minions.Length; idx++)
		{
			minionIds.Add(minions[idx].Id);
		}
		GoToRelevantDungeonUI.Open(()=>
		{ 
			BossLairUI.SM.SendEvent("Deactivate"); 
		}, minionIds.ToArray());
	}

	public void OnSecondWindPressed() {
		BossLairUI.SM.SendEvent("Refresh");
	}
	
	//IEnumerator as we have to wait for the card to load before we try to configure and display it
	private IEnumerator SetUpWeaknessCard(GameObject container, GameObject notLoadedContainer, SpecialWeakness cardWeakness, int index)
	{
		// Polls once per end of frame until the weakness has finished loading, then shows the
		// card.
		while(cardWeakness.IsLoading)
		{
			yield return new WaitForEndOfFrame();
		}

		notLoadedContainer.gameObject.SetActive(false);
		// The card is recorded only now, so a later Refresh can match it in its first pass.
		displayedCards[index] = cardWeakness.card;
		GameObject go = RewardCollection.CreateCardGO(cardWeakness.card, cardWeakness.card.CardRarity, true, true, 1);
		go.transform.SetParent(container.transform, false);
		go.transform.localPosition = Vector3.zero;
		go.transform.localScale = Vector3.one;
		go.transform.localRotation = Quaternion.identity;
		
		Card cardComponent = go.GetComponentInChildren<Card>();
		if(cardComponent != null)
		{
			cardComponent.SetEvolutionLevel(cardWeakness.startEvoLevel);
		}
		CardButton card_button = go.GetComponentInChildren<CardButton>();
		if(card_button != null && card_button.Button != null)
		{
			// The appearance is updated and then the Button component is destroyed, so the card is
			// shown but cannot be pressed.
			card_button.UpdateAppearance(false, true);
			Destroy(card_button.Button);
		}
	}
}
