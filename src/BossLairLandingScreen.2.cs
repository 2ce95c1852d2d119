/*
 * Builds the boss lair landing view from the manager's current boss event: seasonal decoration,
 * card offer state, the fight, hunt and second-wind buttons, the next milestone reward and the
 * boss weakness cards. At most one seasonal add-on is kept, and it is rebuilt only when the event
 * id changes. Weakness cards are reconciled slot by slot against what each slot already shows.
 * Kept cards stay, the rest are destroyed, and empty slots are filled from the remaining list,
 * where a coroutine waits for each card to load. displayedCards, sized to the slot count in Awake,
 * records which card each slot shows.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class BossLairLandingScreen : BossLairUIElement
{
	void Awake()
	{
		rawPercentText = PERCENT_DAMAGE_LOC_KEY.Localise();
		rawVunerableString = BOSS_VUNERABLE_LOC_KEY.Localise();
		displayedCards = new Card[bossWeaknessCardPositions.Length];
	}

	override public void Refresh()
	{
		BossEvent currEvent = Singleton<BossLairManager>.Instance.CurrBossEvent;

		// With no event any leftover add-on is removed; a seasonal event looks up its data by the
		// enum's integer value.
		if (currEvent == null && seasonalAddOn != null)
		{
			ClearSeasonalAddOn();
		}
		else if (currEvent != null && currEvent.seasonalEvent != SEASONAL_TYPE.None)
		{
			var seasonalData = Singleton<BossLairManager>.Instance.seasonalEventData[(int)currEvent.seasonalEvent];
			if (seasonalData.bossLairUIAddOn != null)
			{
				// Rebuilds only when there is no add-on or it belongs to another event, so
				// repeated Refreshes keep the same instance.
				if (seasonalAddOn == null || seaonalAddOnEventId != currEvent.eventId)
				{
					ClearSeasonalAddOn();
					AddSeasonalEventUIAddon(currEvent.eventId, seasonalData.bossLairUIAddOn);
				}
			}
		}

		offerAvalibleObject.SetActive(Singleton<BossLairManager>.Instance.CanBuyCardOffer);
		offerUnavalibleObject.SetActive(!Singleton<BossLairManager>.Instance.CanBuyCardOffer);

		bool onCoolDown = Singleton<BossLairManager>.Instance.IsBossOnCooldown;
		bool finishedEvent = Singleton<BossLairManager>.Instance.HasCompletedBossEvent;

		bossRewardPanel.SetActive(!finishedEvent);

		vunerabilityText.text = string.Format(rawVunerableString, Singleton<BossLairManager>.Instance.BossLocName);

		// Second wind appears only after finishing; fight only when neither on cooldown nor
		// finished; hunt minions only on cooldown before finishing.
		secondWindButton.gameObject.SetActive(finishedEvent && Singleton<BossLairManager>.Instance.IsSecondWindAvalible);
		fightButton.gameObject.SetActive(!onCoolDown && !finishedEvent);
		huntMinionsButton.gameObject.SetActive(onCoolDown && !finishedEvent);

		MilestoneReward milestoneReward = Singleton<BossLairManager>.Instance.NextMilestoneReward;

		if (milestoneReward != null && !finishedEvent)
		{
			reward_ui.gameObject.SetActive(true);
			reward_ui.doLargeWildcards = true;
			reward_ui.SetPointsIcon(Singleton<Globals>.Instance.bossLairPointsIcon);
			reward_ui.MilestoneReward = milestoneReward;
			reward_ui.Populate();
			reward_ui.title.text = milestoneReward.score.ToString();
		}
		else
		{
			reward_ui.gameObject.SetActive(false);
		}

		// Weakness Cards
		var weaknesses = Singleton<BossLairManager>.Instance.BossWeaknessCards;
		// Half the time the list order is reversed, which changes which weakness fills the first
		// empty slot.
		if (UnityEngine.Random.value > 0.5f)
			weaknesses.Reverse();

		for (int i = 0; i < bossWeaknessCardPositions.Length; i++)
		{
			SpecialWeakness curWeakness = null;
			// A slot keeps its card if that card's id is still a weakness; the match is removed
			// from the list so it can't be placed twice.
			if (displayedCards[i] != null)
				curWeakness = weaknesses.Find(weakness => weakness.cardId == displayedCards[i].Id);

			if (curWeakness != null)
			{
				weaknesses.Remove(curWeakness);
			}
			else
			{
				// destroy all children
				for (int j = bossWeaknessCardPositions[i].transform.childCount - 1; j >= 0; j--)
				{
					Transform child = bossWeaknessCardPositions[i].transform.GetChild(j);
					// Detaching first matters because Destroy takes effect at the end of the
					// frame, and the fill loop below would otherwise still count the child and
					// skip the slot.
					child.SetParent(null);
					Destroy(child.gameObject);
				}
			}
		}

		// fill any empty slots
		for (int i = 0; i < bossWeaknessCardPositions.Length; i++)
		{
			if (bossWeaknessCardPositions[i].transform.childCount > 0)
				continue;

			// Only a weakness that is loading or already has a card is shown; others are discarded
			// and the slot cleared. With 3 slots and slot 1 kept, slot 0 takes the first remaining
			// weakness and slot 2 takes the next.
			if (weaknesses.Count > 0 && (weaknesses[0].IsLoading || weaknesses[0].card != null))
			{
				// The slot stays null until the coroutine records the loaded card.
				displayedCards[i] = null;
				bossWeaknessCardNotLoadedImages[i].gameObject.SetActive(true);
				StartCoroutine(SetUpWeaknessCard(bossWeaknessCardPositions[i], bossWeaknessCardNotLoadedImages[i], weaknesses[0], i));
				bossWeaknessTexts[i].gameObject.SetActive(true);
				// The damage modifier is floored before formatting, so 37.9 shows as 37.
				bossWeaknessTexts[i].text = string.Format(rawPercentText, Mathf.FloorToInt(Singleton<BossLairManager>.Instance.GetDamageModifier(weaknesses[0].cardId)).ToString());
				weaknesses.RemoveAt(0);
			}
			else
			{
				if (weaknesses.Count > 0)
					weaknesses.RemoveAt(0);
				
				displayedCards[i] = null;
				bossWeaknessTexts[i].gameObject.SetActive(false);
				bossWeaknessCardNotLoadedImages[i].gameObject.SetActive(false);
			}
		}
	}

	void ClearSeasonalAddOn()
	{
		Destroy(seasonalAddOn);
		seasonalAddOn = null;
		seaonalAddOnEventId = string.Empty;
	}

	void AddSeasonalEventUIAddon(string eventId, GameObject uiAddonPrefab)
	{
		// The instance is parented under the first child and made its first sibling, so it sits
		// behind the other children; zero offsets stretch it to the parent's anchors.
		seasonalAddOn = Instantiate(uiAddonPrefab);
		seasonalAddOn.transform.parent = transform.GetChild(0);
		seasonalAddOn.transform.SetAsFirstSibling();
		seasonalAddOn.transform.localPosition = Vector3.zero;
		seasonalAddOn.transform.localEulerAngles = Vector3.zero;
		seasonalAddOn.transform.localScale = Vector3.one;

		var rectTransform = seasonalAddOn.transform as RectTransform;
		if (rectTransform != null)
		{
			rectTransform.offsetMin = Vector2.zero;
			rectTransform.offsetMax = Vector2.zero;
		}

		var layerBase = seasonalAddOn.GetComponent<BossLairSeasonalUIBase>();
		if (layerBase != null)
		{
			layerBase.Initialise(this);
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
		// Gathers the current boss's minion ids; the callback deactivates the boss lair UI.
		Combatant[] relevantMinions = Singleton<BossLairManager>.Instance.GetCurrentBoss().relatedBossMinions;
		List<string> relevantMinionIds = new List<string>();

		for (int i = 0; i < relevantMinions.Length; i++)
			relevantMinionIds.Add(relevantMinions[i].Id);

		GoToRelevantDungeonUI.Open(() => BossLairUI.SM.SendEvent("Deactivate"), relevantMinionIds.ToArray());
	}

	public void OnSecondWindPressed()
	{
		BossLairUI.SM.SendEvent("Refresh");
	}

	IEnumerator SetUpWeaknessCard(GameObject container, GameObject notLoadedContainer, SpecialWeakness cardWeakness, int index)
	{
		// Polls once per end of frame until loading finishes, then builds the card, applies its
		// starting evolution level and destroys its button so the card is display-only.
		while (cardWeakness.IsLoading)
			yield return new WaitForEndOfFrame();

		notLoadedContainer.gameObject.SetActive(false);

		displayedCards[index] = cardWeakness.card;
		GameObject go = RewardCollection.CreateCardGO(cardWeakness.card, cardWeakness.card.CardRarity, true, true, 1);
		go.transform.SetParent(container.transform, false);
		go.transform.localPosition = Vector3.zero;
		go.transform.localScale = Vector3.one;
		go.transform.localRotation = Quaternion.identity;
		Card cardComponent = go.GetComponentInChildren<Card>();
		if (cardComponent != null)
			cardComponent.SetEvolutionLevel(cardWeakness.startEvoLevel);

		CardButton card_button = go.GetComponentInChildren<CardButton>();
		if (card_button != null && card_button.Button != null)
		{
			card_button.UpdateAppearance(false, true);
			Destroy(card_button.Button);
		}
	}
}
