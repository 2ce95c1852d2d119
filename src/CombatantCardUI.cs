/*
 * Drives one hero's on-screen hand during combat: SetUpUI builds a card slot for each card in the
 * hand, CreateCard and RemoveCard fill and empty those slots, and the per-frame methods move the
 * cards, decide which can be played and draw the limit break meter. Showing and hiding go through
 * an Animator when one is enabled. Otherwise iTween tweens move the parts and CurrentState steps
 * Hidden, Appearing, Showing, Hiding and back to Hidden through the OnAppear and OnHidden
 * callbacks. Update chooses when to show or hide and sets the meter and what the player can press.
 * LateUpdate eases each card inside its slot and adds camera-shake jitter. Awake has to run first,
 * because it caches the resting positions that every hide and show offsets from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public partial class CombatantCardUI : AnimationStateManager
{
	/// <summary>
	/// HeroInfo moves this far to the left of its cached resting x when hidden.
	/// </summary>
	public float HeroInfoOffscreenPos = 500f;

	/// <summary>
	/// LimitBreakContainer drops this far below its cached resting y when hidden.
	/// </summary>
	public float LimitBreakOffscreenPos = 500f;

	/// <summary>
	/// DoHideAnimation moves each filled slot to y = -CardOffScreenPos, so -500 with this default.
	/// </summary>
	public float CardOffScreenPos = 500f;

	public float BoardBGOffscreenPos = 600f;

	/// <summary>
	/// Lerp rate for the fill in Update's percentage mode: a factor of deltaTime*2 closes about 3%
	/// of the remaining gap each frame at 60 fps.
	/// </summary>
	public float TraitFillSpeed = 2f;

	/// <summary>
	/// New cards start at this y when dealt or when the hand is hidden, and LateUpdate sends cards
	/// here when their slot should not be shown.
	/// </summary>
	public float CardOffscreenPos = -800f;

	/// <summary>
	/// Scales the time and position fed to Perlin noise, so a higher value makes the jitter faster.
	/// </summary>
	public float ShakeSpeed = 50f;

	/// <summary>
	/// The noise minus 0.5 is roughly within ±0.5, so a camera shake of 1 moves a card by up to
	/// about ±50 units with this default.
	/// </summary>
	public float ShakeMagnitude = 100f;

	/// <summary>
	/// Maximum tilt factor: with the noise centred at zero, a camera shake of 1 gives about ±5
	/// degrees.
	/// </summary>
	public float ShakeRotation = 10f;

	/// <summary>
	/// Seconds for the show tweens and for the HeroInfo and board hide tweens; the limit break
	/// container hides in a quarter of this time.
	/// </summary>
	public float AppearTime = 0.2f;

	/// <summary>
	/// Fraction of AppearTime added as delay per slot: 0.2 × 0.25 makes slots start at 0, 0.05,
	/// 0.1… seconds.
	/// </summary>
	public float AppearOverlap = 0.25f;

	/// <summary>
	/// Read by IsInState only when no enabled Animator exists. LateUpdate reads it directly
	/// whatever the case. It holds Inactive until SetHidden in Awake sets it to Hidden.
	/// </summary>
	private State CurrentState { get; set; }

	/// <summary>
	/// Registers the two animator state names used by IsInState, then caches default positions
	/// before SetHidden offsets them; reversing that order would make the offsets apply twice.
	/// </summary>
	public override void Awake()
	{
		base.Awake();
		IdleStateID = RegisterState("Base Layer.Idle");
		HiddenStateID = RegisterState("Base Layer.Hidden");
		HeroInfoDefaultPos = HeroInfo.transform.localPosition;
		LimitBreakInfoDefaultPos = LimitBreakContainer.transform.localPosition;
		BoardBGDefaultPos = BoardBG.transform.localPosition;
		// The charging effect is created once, parented to the fill image so it sits on the meter,
		// and afterwards Update only plays and stops it.
		GameObject chargingEffect = UnityEngine.Object.Instantiate(LimitBreakChargingPrefab);
		chargingEffect.transform.SetParent(LimitBreakChargeFill.transform, false);
		chargingEffect.transform.localPosition = Vector3.zero;
		LimitBreakChargingParticles = chargingEffect.GetComponent<ParticleSystemAutoDestroy>();
		LimitBreakChargingParticles.DontActuallyDestroy = true;
		if (LimitBreakChargeFill)
		{
			LimitBreakChargeFill.fillAmount = 0f;
		}
		if (LimitBreakChargeText)
		{
			LimitBreakChargeText.text = "0%";
		}
		// Snaps the panels off-screen and sets CurrentState to Hidden, so a hand without an
		// animator starts hidden.
		SetHidden();
		CardListCG = CardList.GetComponent<CanvasGroup>();
	}

	/// <summary>
	/// Called by Update each time the limit break becomes ready; Update drops the reference when
	/// readiness ends, so every ready period gets a fresh effect.
	/// </summary>
	private void CreateLimitBreakChargedParticles()
	{
		GameObject chargedEffect = UnityEngine.Object.Instantiate(LimitBreakChargedPrefab);
		chargedEffect.transform.SetParent(LimitBreakChargeFill.transform, false);
		chargedEffect.transform.localPosition = Vector3.zero;
		LimitBreakChargedParticles = chargedEffect.GetComponent<ParticleSystemAutoDestroy>();
	}

	public void ResetValues()
	{
	}

	private void PlayShowHideAudio()
	{
		if (ShowHideAudio)
		{
			ShowHideAudio.PlayOneShot(ShowHideAudio.clip);
		}
	}

	/// <summary>
	/// Rebuilds the slots from scratch. A null member gives handSize 0, so the old slots are
	/// destroyed and none are made. The limit break check and the board sprite read the Combatant
	/// field, not member, so Combatant must already be set.
	/// </summary>
	public void SetUpUI(CombatTeamMember member)
	{
		int handSize = 0;
		if (member != null)
		{
			handSize = member.Combatant.HandSize;
			if (member.Archetype)
			{
				HeroIcon.sprite = member.Archetype.archetypeIcon;
				PlayerName.text = member.Archetype.archetypeName.Localise();
			}
		}
		// Moves this hand last among its siblings so it draws above them.
		base.transform.SetAsLastSibling();
		if (CardSlots == null)
		{
			CardSlots = new List<CardSlot>();
		}
		foreach (CardSlot cardSlot in CardSlots)
		{
			cardSlot.Destroy();
		}
		CardSlots.Clear();
		for (int i = 0; i < handSize; i++)
		{
			CardSlot newSlot = new CardSlot();
			newSlot.SlotContainer = (GameObject)UnityEngine.Object.Instantiate(CardSlotPrefab);
			// The first Image found, including inactive ones, becomes the placeholder that
			// LateUpdate toggles.
			Image[] slotImages = newSlot.SlotContainer.GetComponentsInChildren<Image>(true);
			if (slotImages.Length > 0)
			{
				newSlot.EmptyImage = slotImages[0].gameObject;
			}
			if (i < handSize)
			{
				newSlot.SlotContainer.transform.SetParent(CardList.transform, false);
			}
			CardSlots.Add(newSlot);
			// Cards parent under this bare object. The show and hide tweens move Slot, while
			// LateUpdate eases the card inside it, so the two motions add up.
			newSlot.Slot = new GameObject();
			newSlot.Slot.transform.SetParent(newSlot.SlotContainer.transform, false);
		}
		// Hides the whole limit break section for combatants without a limit break card prefab.
		if (Combatant.GetLimitBreakCardPrefab() == null)
		{
			LimitBreakContent.SetActive(false);
		}
		BoardBG.GetComponent<Image>().sprite = Combatant.Archetype.archetypeBoard;
	}

	/// <summary>
	/// Returns the first slot, in list order, whose LimitBreak flag matches and which holds no
	/// card; returns null when none does.
	/// </summary>
	public CardSlot GetFreeSlot(bool limit_break = false)
	{
		foreach (CardSlot cardSlot in CardSlots)
		{
			if (cardSlot.LimitBreak == limit_break && cardSlot.CardUI == null)
			{
				return cardSlot;
			}
		}
		return null;
	}

	/// <summary>
	/// Returns the first slot whose card object shows this card, or null.
	/// </summary>
	public CardSlot FindSlot(Card card)
	{
		foreach (CardSlot cardSlot in CardSlots)
		{
			if (cardSlot.CardUI && cardSlot.CardUI.Card == card)
			{
				return cardSlot;
			}
		}
		return null;
	}

	public bool HasFreeSlot(bool limit_break = false)
	{
		return GetFreeSlot(limit_break) != null;
	}

	/// <summary>
	/// Limit break cards never take a slot: they only restyle the limit break panel with the
	/// archetype's title, colours and art. Other cards go into the first free normal slot, and an
	/// error is logged when the hand is full.
	/// </summary>
	public void CreateCard(Card c, bool deal_card = true)
	{
		if (c.LimitBreak)
		{
			LimitBreakName.text = c.Title.Localise();
			LimitBreakName.color = Combatant.Archetype.textColor;
			LimitBreakBanner.sprite = Combatant.Archetype.achetypeBanner;
			LimitBreakChargeFill.sprite = Combatant.Archetype.limitBreakChargeFill;
			LimitBreakChargeFillDesat.sprite = Combatant.Archetype.limitBreakChargeFill;
			LimitBreakButton.GetComponent<Image>().sprite = Combatant.Archetype.limitBreakBorder;
			return;
		}
		CardSlot freeSlot = GetFreeSlot(c.LimitBreak);
		if (freeSlot != null)
		{
			CreateCardInSlot(c, freeSlot, deal_card);
		}
		else
		{
			UnityEngine.Debug.LogError("Creating a card when there is no free slot");
		}
	}

	/// <summary>
	/// Instantiates a card, registers its CardButton in the slot and gives the slot a random
	/// SpeedModifier between 0.75 and 1.25, so cards settle at different vertical speeds. If the
	/// prefab lacks a CardButton, the object is still created but the slot stays free.
	/// </summary>
	private void CreateCardInSlot(Card c, CardSlot slot, bool deal_card)
	{
		if (slot.Slot)
		{
			GameObject cardObject = UnityEngine.Object.Instantiate(CardPrefab);
			cardObject.AddComponent<CardButtonMovement>();
			CardButton cardButton = cardObject.GetComponent<CardButton>();
			if (cardButton)
			{
				cardButton.SetCard(c);
				cardButton.levelAndXP.SetActive(false);
				slot.CardUI = cardButton;
			}
			cardObject.transform.SetParent(slot.Slot.transform, false);
			cardObject.transform.localPosition = Vector3.zero;
			slot.SpeedModifier = UnityEngine.Mathf.Lerp(0.75f, 1.25f, UnityEngine.Random.value);
			float y = 0f;
			// A dealt card, or any card while hidden, starts at y = -800 and LateUpdate eases it
			// up to 0 once showing; otherwise it appears in place.
			if (deal_card || IsInState(State.Hidden))
			{
				y = CardOffscreenPos;
			}
			cardObject.transform.localPosition = new Vector3(0f, y, 0f);
			if (c.LimitBreak)
			{
				cardObject.SetActive(false);
				LimitBreakName.text = c.Title;
				LimitBreakName.color = Combatant.Archetype.textColor;
				LimitBreakBanner.sprite = Combatant.Archetype.achetypeBanner;
				LimitBreakChargeFill.sprite = Combatant.Archetype.limitBreakChargeFill;
				LimitBreakChargeFillDesat.sprite = Combatant.Archetype.limitBreakChargeFill;
			}
		}
		else
		{
			UnityEngine.Debug.LogError("Card slot not set up correctly");
		}
	}

	/// <summary>
	/// Destroys the card object in every slot holding c, not only the first, and frees those slots;
	/// the slot objects stay.
	/// </summary>
	public void RemoveCard(Card c)
	{
		foreach (CardSlot cardSlot in CardSlots)
		{
			if (cardSlot.CardUI && cardSlot.CardUI.Card == c)
			{
				UnityEngine.Object.Destroy(cardSlot.CardUI.gameObject);
				cardSlot.CardUI = null;
			}
		}
	}

	/// <summary>
	/// Empties every slot but keeps the slots themselves for reuse.
	/// </summary>
	public void DestroyCards()
	{
		foreach (CardSlot cardSlot in CardSlots)
		{
			if (cardSlot.CardUI)
			{
				UnityEngine.Object.Destroy(cardSlot.CardUI.gameObject);
				cardSlot.CardUI = null;
			}
		}
	}

	/// <summary>
	/// Runs after Update each frame. It refills empty slots while the hand is ready and showing,
	/// then eases, scales and tilts every card that is still parented to its slot.
	/// </summary>
	public override void LateUpdate()
	{
		base.LateUpdate();
		if (!CardList || !Combatant)
		{
			return;
		}
		int slotIndex = 0;
		foreach (CardSlot cardSlot in CardSlots)
		{
            bool readyToPlay = Game.Instance.IsCombatantReadyToPlayCard(Combatant) && IsInState(State.Showing);
			if (readyToPlay && cardSlot.CardUI == null)
			{
				// The tween right after the draw runs only if the draw has already put a card into
				// this slot.
				Combatant.TakeCardFromDeck();
				if (cardSlot.CardUI)
				{
					iTween.MoveTo(cardSlot.Slot.gameObject, iTween.Hash("position", new Vector3(0f, 0f, 0f), "time", AppearTime, "delay", 0f, "easetype", iTween.EaseType.easeOutBack, "islocal", true));
				}
			}
			// Cards moved to another parent are skipped, so this code never fights other code that
			// is moving them.
			if (cardSlot.CardUI && cardSlot.Slot && cardSlot.CardUI.transform.parent == cardSlot.Slot.transform)
			{
				float cameraShake = GameCamera.GetCameraShake();
				Vector3 targetPosition = Vector3.zero;
				// Two Perlin samples with different constant offsets give independent x and y
				// noise, and feeding in the card's world position keeps cards from jittering in
				// step; subtracting 0.5 centres them on zero.
				Vector3 shakeNoise = new Vector3((UnityEngine.Mathf.PerlinNoise((Time.timeSinceLevelLoad + cardSlot.CardUI.transform.position.x) * ShakeSpeed, (Time.timeSinceLevelLoad + 10f + cardSlot.CardUI.transform.position.y) * ShakeSpeed) - 0.5f, UnityEngine.Mathf.PerlinNoise(((Time.timeSinceLevelLoad + 66f + cardSlot.CardUI.transform.position.x) * ShakeSpeed), ((Time.timeSinceLevelLoad + 101f + cardSlot.CardUI.transform.position.y) * ShakeSpeed)) - 0.5f, 0f));
				targetPosition += shakeNoise * ShakeMagnitude * cameraShake;
				// The card currently shown in the info box rises 30 units.
				if (InfoBoxUI.Instance && cardSlot.CardUI.Card == InfoBoxUI.Instance.InfoCard)
				{
					targetPosition.y += 30f;
				}
				Vector3 localPosition = cardSlot.CardUI.transform.localPosition;
				// A lerp factor of deltaTime*10 closes about a sixth of the gap per frame at 60
				// fps; x moves at twice that rate and y is scaled by the slot's SpeedModifier.
				float easeSpeed = 10f;
				// slotIndex is the slot index. A slot the game should not show sends its card off-screen
				// and shows the empty placeholder instead.
				if (!Game.Instance.GameManager.ShouldShowCard(slotIndex))
				{
					cardSlot.EmptyImage.SetActive(true);
					targetPosition = new Vector3(0f, CardOffscreenPos, 0f);
				}
				else
				{
					cardSlot.EmptyImage.SetActive(false);
				}
				// Position and front face ease only when CurrentState is Showing; scale and tilt
				// below update in every state.
				if (CurrentState == State.Showing)
				{
					localPosition.x = UnityEngine.Mathf.Lerp(localPosition.x, targetPosition.x, Time.deltaTime * easeSpeed * 2f);
					localPosition.y = UnityEngine.Mathf.Lerp(localPosition.y, targetPosition.y, Time.deltaTime * easeSpeed * cardSlot.SpeedModifier);
					localPosition.z = UnityEngine.Mathf.Lerp(localPosition.z, targetPosition.z, Time.deltaTime * easeSpeed);
					cardSlot.CardUI.transform.localPosition = localPosition;
					if (cardSlot.CardUI.Card)
					{
						PerkActivator perkActivator = cardSlot.CardUI.Card.GetComponent<PerkActivator>();
						// The perk notice fires once: the card must be perked and still flagged,
						// and both the card and its front face must lie within 1 unit of their
						// targets (squared distance under 1). Clearing the flag stops repeats.
						if (perkActivator && perkActivator.PerkedUp && perkActivator.NeedsToInformOfPerk && (localPosition - targetPosition).sqrMagnitude < 1f && cardSlot.CardUI.Front.transform.localPosition.sqrMagnitude < 1f)
						{
							perkActivator.NeedsToInformOfPerk = false;
							Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.PERK_ACTIVATED);
							cardSlot.CardUI.ShowPerked();
							Vector3 position = cardSlot.CardUI.transform.position + Vector3.up * 120f;
							CombatantLog.InstantiateFloater(null, position, Game.FloatyTextType.Generic, "EFFECT_PERK_ACTIVATE".Localise(), 0f, 0.3f, 0.7f, 0.3f);
						}
					}
					cardSlot.CardUI.Front.transform.localPosition = Vector3.Lerp(cardSlot.CardUI.Front.transform.localPosition, Vector3.zero, Time.deltaTime * easeSpeed);
				}
				// The info-box card grows to 1.1 scale; every other card eases back to 1.
				Vector3 targetScale = Vector3.one;
				if (InfoBoxUI.Instance && cardSlot.CardUI.Card == InfoBoxUI.Instance.InfoCard)
				{
					targetScale = Vector3.one * 1.1f;
				}
				cardSlot.CardUI.transform.localScale = Vector3.Lerp(cardSlot.CardUI.transform.localScale, targetScale, Time.deltaTime * easeSpeed);
				float tiltAngle = cameraShake * ShakeRotation * (UnityEngine.Mathf.PerlinNoise((Time.timeSinceLevelLoad + 36f + cardSlot.CardUI.transform.position.x) * ShakeSpeed, (Time.timeSinceLevelLoad + 191f + cardSlot.CardUI.transform.position.y) * ShakeSpeed) - 0.5f);
				cardSlot.CardUI.transform.localRotation = Quaternion.AngleAxis(tiltAngle, Vector3.forward);
			}
			// Counts empty slots too, so the index passed to ShouldShowCard matches the slot's
			// place in the list.
			slotIndex++;
		}
	}

    /// <summary>
    /// Runs in this order: switch-hero button, show/hide triggers, interactivity, the main limit
    /// break meter, the charged effect, and then per-slot destroy effects and limit break slots.
    /// </summary>
    public override void Update()
	{
		base.Update();
		if (!CardList || !Combatant)
		{
			return;
		}
		bool active = false;
		// The switch-hero button appears only with more than one player hero, more than one
		// combatant ready, and this hand showing.
		if (Singleton<DungeonFlow>.Instance.PlayerTeam.GetNumberPlayerControlledHeroes() > 1 && Game.Instance.GameManager.GetNumberOfCombatantsReadyToPlayCards() > 1 && IsInState(State.Showing))
		{
			active = true;
		}
		SwitchHeroButton.gameObject.SetActive(active);
		bool readyToPlay = Game.Instance.GameManager.IsCombatantReadyToPlayCard(Combatant);
		// A hidden hand that is ready shows only once every other player hero's hand reports
		// hidden. Without an animator, Appearing and Hiding count as neither hidden nor showing,
		// so no trigger fires mid-tween.
		if (IsInState(State.Hidden))
		{
			if (readyToPlay)
			{
				bool otherHandsHidden = true;
				List<CombatTeamMember> playerControlledHeroes = Singleton<DungeonFlow>.Instance.PlayerTeam.GetPlayerControlledHeroes();
				using (List<CombatTeamMember>.Enumerator enumerator = playerControlledHeroes.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						CombatTeamMember hero = enumerator.Current;
						if (hero.Combatant != Combatant && hero.Combatant.CardUI && !hero.Combatant.CardUI.IsInState(State.Hidden))
						{
							otherHandsHidden = false;
						}
					}
				}
				if (otherHandsHidden)
				{
					SetTrigger("Show");
				}
			}
			else if (!Game.Instance.GameManager.IsTeamMatePlayingCard(Combatant) && Game.Instance.GameManager.IsAllyWhoseHandShouldBeShown(Combatant) && Game.Instance.GameManager.ShouldShowCards())
			{
				SetTrigger("Show");
			}
		}
		else if (IsInState(State.Showing) && !readyToPlay && (Game.Instance.GameManager.IsTeamMatePlayingCard(Combatant) || !Game.Instance.GameManager.IsAllyWhoseHandShouldBeShown(Combatant) || !Game.Instance.GameManager.ShouldShowCards()))
		{
			SetTrigger("Hide");
		}
		if (readyToPlay && IsInState(State.Showing))
		{
			if (Singleton<DungeonFlow>.Instance.PlayerTeam.GetNumberPlayerControlledHeroes() > 1)
			{
				Board.SetActive(true);
			}
			if (CardListCG != null)
			{
				CardListCG.alpha = 1f;
				CardListCG.blocksRaycasts = true;
			}
			int playableCount = 0;
			bool cardsInteractable = true;
			// Until the "DragCard" onboarding step is complete, no card and no limit break button
			// can be pressed.
			if (!Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("DragCard"))
			{
				cardsInteractable = false;
			}
			LimitBreakButton.interactable = cardsInteractable;
			foreach (CardSlot cardSlot in CardSlots)
			{
				CardButton cardUI = cardSlot.CardUI;
				if (cardUI)
				{
					cardUI.WantsToShowDeckEffect = false;
				}
				if (cardUI && cardUI.Card != null)
				{
					Button button = cardUI.Button;
					if (!cardsInteractable)
					{
						button.interactable = false;
					}
					else if (DraggedCard == null || DraggedCard == cardUI.Card)
					{
						if (cardUI.Card.IsDisabled())
						{
							if (cardUI.Card.CardButton)
							{
								cardUI.Card.CardButton.Desaturate = true;
							}
							button.interactable = false;
						}
						else
						{
							if (cardUI.Card.CardButton)
							{
								cardUI.Card.CardButton.Desaturate = false;
							}
							button.interactable = true;
							playableCount++;
						}
					}
					else
					{
						if (cardUI.Card.CardButton)
						{
							cardUI.Card.CardButton.Desaturate = true;
						}
						button.interactable = false;
					}
				}
			}
			// Sent on every frame on which more than one card is playable.
			if (playableCount > 1)
			{
				Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("CardsReady");
			}
		}
		else
		{
			// Outside the ready-and-showing case nothing can be pressed; desaturation is cleared
			// only while hidden.
			LimitBreakButton.interactable = false;
			foreach (CardSlot cardSlot in CardSlots)
			{
				if (cardSlot.CardUI)
				{
					Button button = cardSlot.CardUI.Button;
					if (button)
					{
						if (IsInState(State.Hidden) && cardSlot.CardUI && cardSlot.CardUI.Card && cardSlot.CardUI.Card.CardButton)
						{
							cardSlot.CardUI.Card.CardButton.Desaturate = false;
						}
						button.interactable = false;
					}
				}
			}
		}
        bool LimitBreakCharge = false;
        float TimeUntilLimitBreakCharged = 0f;
        int RemainingCharge = 0;
        // Returns the target fill and sets three out values. Below, the bool selects percentage
        // display; otherwise the text shows the float to one decimal when it is non-zero and the
        // int when it is zero.
        float limitBreakCharge = this.Combatant.GetLimitBreakCharge(ref LimitBreakCharge, ref TimeUntilLimitBreakCharged, ref RemainingCharge);
		// Charging particles play while the target is more than 0.01 above the shown fill, that is
		// while the bar is still rising.
		if (limitBreakCharge > this.LimitBreakChargeFill.fillAmount + 0.01f)
		{
			if (this.LimitBreakChargingParticles.isStopped)
			{
				this.LimitBreakChargingParticles.Play();
			}
		}
		else if (!this.LimitBreakChargingParticles.isStopped)
		{
			this.LimitBreakChargingParticles.Stop();
		}
		if (LimitBreakChargeFill)
		{
			// In percentage mode a positive target is approached at TraitFillSpeed, while zero or
			// below snaps at once; the other two branches lerp at rate 10.
			if (LimitBreakCharge)
			{
				if (limitBreakCharge > 0f)
				{
					LimitBreakChargeFill.fillAmount = UnityEngine.Mathf.Lerp(LimitBreakChargeFill.fillAmount, limitBreakCharge, Time.deltaTime * TraitFillSpeed);
				}
				else
				{
					LimitBreakChargeFill.fillAmount = limitBreakCharge;
				}
			}
			else if (limitBreakCharge >= 1f)
			{
				LimitBreakChargeFill.fillAmount = UnityEngine.Mathf.Lerp(LimitBreakChargeFill.fillAmount, limitBreakCharge, Time.deltaTime * 10f);
			}
			else
			{
				LimitBreakChargeFill.fillAmount = UnityEngine.Mathf.Lerp(LimitBreakChargeFill.fillAmount, limitBreakCharge, Time.deltaTime * 10f);
			}
			// Lerp only nears its target, so once above 0.99 the fill snaps to 1; without this,
			// Floor(0.995 × 100) would show 99%.
			if (limitBreakCharge >= 1f && LimitBreakChargeFill.fillAmount > 0.99f)
			{
				LimitBreakChargeFill.fillAmount = 1f;
			}
			if (LimitBreakCharge)
			{
				// Floors the shown fill: 0.456 becomes "45%".
				LimitBreakChargeText.text = (int)Mathf.Floor(LimitBreakChargeFill.fillAmount * 100f) + "%";
			}
			else if (TimeUntilLimitBreakCharged == 0f)
			{
				LimitBreakChargeText.text = string.Format("{0}", RemainingCharge);
			}
			else
			{
				// Formats to one decimal: 2.34 becomes "2.3".
				LimitBreakChargeText.text = string.Format(format: "{0:0.0}", arg0: TimeUntilLimitBreakCharged);
			}
			// At full charge in percentage mode, or at any time outside it, the meter shows the
			// icon sprite. The text is cleared in percentage mode or while a limit break card is
			// in play.
			if (LimitBreakCharge && limitBreakCharge >= 1f || !LimitBreakCharge)
			{
				if (Combatant && Combatant.Archetype)
				{
					LimitBreakChargeFill.sprite = Combatant.Archetype.limitBreakIcon;
					LimitBreakChargeFillDesat.sprite = Combatant.Archetype.limitBreakIcon;
				}
				if (LimitBreakCharge || Combatant.CardInPlay && Combatant.CardInPlay.LimitBreak)
				{
					LimitBreakChargeText.text = string.Empty;
				}
			}
			else
			{
				LimitBreakChargeFill.sprite = Combatant.Archetype.limitBreakChargeFill;
				LimitBreakChargeFillDesat.sprite = Combatant.Archetype.limitBreakChargeFill;
			}
		}
		bool limitBreakReady = false;
		// Ready means percentage mode, a full charge and this combatant ready to play. Entering
		// ready creates the effect and plays the sound once; leaving it stops and drops the
		// effect.
		if (LimitBreakCharge && limitBreakCharge >= 1f && readyToPlay)
		{
			limitBreakReady = true;
		}
		if (limitBreakReady)
		{
			if (LimitBreakChargedParticles == null)
			{
				CreateLimitBreakChargedParticles();
				LimitBreakChargedParticles.Play();
				Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.TRAIT_READY);
			}
		}
		else if (LimitBreakChargedParticles)
		{
			LimitBreakChargedParticles.Stop();
			LimitBreakChargedParticles = null;
		}
		// Each slot's destroy effects advance every frame, and the perk badge is hidden while any
		// is active.
		foreach (CardSlot cardSlot in CardSlots)
		{
			if (!cardSlot.CardUI || !cardSlot.Slot)
			{
				continue;
			}
			List<DestroyCard> activeEffectsOfType = cardSlot.CardUI.Card.GetActiveEffectsOfType<DestroyCard>(false);
			for (int i = 0; i < activeEffectsOfType.Count; i++)
			{
				activeEffectsOfType[i].UpdateDestruction();
				cardSlot.CardUI.HidePerked();
			}
			// Only limit break slots whose card has a Charge component go on. They write the same
			// fill and text as above, so they override this frame's values and only play or stop
			// an existing charged effect.
			if (!cardSlot.LimitBreak)
			{
				continue;
			}
			Charge charge = cardSlot.CardUI.Card.GetComponent<Charge>();
			if (!charge)
			{
				continue;
			}
			bool LimitBreakCharge2 = false;
			float TimeUntilLimitBreakCharged2 = 0f;
			int RemainingCharge2 = 0;
			float slotLimitBreakCharge = this.Combatant.GetLimitBreakCharge(ref LimitBreakCharge2, ref TimeUntilLimitBreakCharged2, ref RemainingCharge2);
			if (LimitBreakChargeFill)
			{
				if (LimitBreakCharge2)
				{
					if (slotLimitBreakCharge > 0f)
					{
						LimitBreakChargeFill.fillAmount = UnityEngine.Mathf.Lerp(LimitBreakChargeFill.fillAmount, slotLimitBreakCharge, Time.deltaTime * 10f);
					}
					else
					{
						LimitBreakChargeFill.fillAmount = slotLimitBreakCharge;
					}
				}
				else if (slotLimitBreakCharge >= 1f)
				{
					LimitBreakChargeFill.fillAmount = UnityEngine.Mathf.Lerp(LimitBreakChargeFill.fillAmount, slotLimitBreakCharge, Time.deltaTime * 10f);
				}
				else
				{
					LimitBreakChargeFill.fillAmount = UnityEngine.Mathf.Lerp(LimitBreakChargeFill.fillAmount, slotLimitBreakCharge, Time.deltaTime * 10f);
				}
				if (slotLimitBreakCharge >= 1f && LimitBreakChargeFill.fillAmount > 0.99f)
				{
					LimitBreakChargeFill.fillAmount = 1f;
				}
				if (LimitBreakCharge2)
				{
					LimitBreakChargeText.text = (int)Mathf.Floor(LimitBreakChargeFill.fillAmount * 100f) + "%";
				}
				else if (TimeUntilLimitBreakCharged2 == 0f)
				{
					LimitBreakChargeText.text = string.Format("{0}", RemainingCharge2);
				}
				else
				{
					LimitBreakChargeText.text = string.Format(format: "{0:0.0}", arg0: TimeUntilLimitBreakCharged2);
				}
			}
			bool slotLimitBreakReady = false;
			if (LimitBreakCharge2 && slotLimitBreakCharge >= 1f && readyToPlay)
			{
				slotLimitBreakReady = true;
			}
			if (slotLimitBreakReady)
			{
				if (LimitBreakChargedParticles && LimitBreakChargedParticles.isStopped)
				{
					LimitBreakChargedParticles.Play();
				}
			}
			else if (LimitBreakChargedParticles && !LimitBreakChargedParticles.isStopped)
			{
				LimitBreakChargedParticles.Stop();
			}
		}
	}

	protected override void OnAnimationStateChanged(int prev_state, int new_state)
	{
	}

	/// <summary>
	/// Creates UI for every Card under the combatant that is in the Inactive state: limit break
	/// cards restyle the panel, the rest fill slots in order, and an error is logged once slots run
	/// out.
	/// </summary>
	public void TakeControlOfCards()
	{
		if (!Combatant)
		{
			return;
		}
		List<Card> inactiveCards = Combatant.GetComponentsInChildren<Card>().ToList();
		inactiveCards.RemoveAll((Card x) => x.CurrentState != Card.ECardState.Inactive);
		foreach (Card card in inactiveCards)
		{
			CreateCard(card);
		}
	}

	/// <summary>
	/// With an enabled Animator, Hidden maps to the "Base Layer.Hidden" state and Showing to "Base
	/// Layer.Idle", and any other state returns false. Without one, CurrentState is compared
	/// directly.
	/// </summary>
	public bool IsInState(State state)
	{
		if (Animator && Animator.enabled)
		{
			switch (state)
			{
			case State.Hidden:
				return IsInState(HiddenStateID);
			case State.Showing:
				return IsInState(IdleStateID);
			}
		}
		else
		{
			return CurrentState == state;
		}
		return false;
	}

	/// <summary>
	/// With an enabled Animator the trigger is passed on. Otherwise "Show" plays a sound and tweens
	/// in, "Hide" tweens out, and other names do nothing.
	/// </summary>
	public override void SetTrigger(string trigger)
	{
		if (Animator && Animator.enabled)
		{
			base.SetTrigger(trigger);
		}
		else if (trigger == "Show")
		{
			Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.CARDS_APPEAR);
			DoAppearAnimation();
		}
		else if (trigger == "Hide")
		{
			DoHideAnimation();
		}
	}

	/// <summary>
	/// Moves the panels off-screen instantly, with no tween, and makes the board transparent.
	/// </summary>
	private void SetHidden()
	{
		HeroInfo.transform.localPosition = HeroInfoDefaultPos - new Vector3(HeroInfoOffscreenPos, 0f, 0f);
		LimitBreakContainer.transform.localPosition = LimitBreakInfoDefaultPos - new Vector3(0f, LimitBreakOffscreenPos, 0f);
		UpdateBoardAlpha(0f);
		OnHidden();
	}

	/// <summary>
	/// CurrentState stays Appearing until the limit break container tween ends and calls OnAppear,
	/// so LateUpdate starts easing cards only after that.
	/// </summary>
	private void DoAppearAnimation()
	{
		float delay = 0f;
		iTween.MoveTo(HeroInfo, iTween.Hash("position", HeroInfoDefaultPos, "islocal", true, "easetype", iTween.EaseType.easeInOutCubic, "time", AppearTime));
		iTween.ValueTo(BoardBG, iTween.Hash("from", 0f, "to", 1f, "time", AppearTime, "onupdate", "UpdateBoardAlpha", "onupdatetarget", base.gameObject, "easetype", iTween.EaseType.easeInOutCubic));
		foreach (CardSlot cardSlot in CardSlots)
		{
			if (cardSlot.CardUI)
			{
				iTween.MoveTo(cardSlot.Slot.gameObject, iTween.Hash("position", new Vector3(0f, 0f, 0f), "time", AppearTime, "delay", delay, "easetype", iTween.EaseType.easeOutBack, "islocal", true));
			}
			// The delay grows for empty slots too, so gaps in the hand keep their place in the
			// stagger.
			delay += AppearTime * AppearOverlap;
		}
		iTween.MoveTo(LimitBreakContainer, iTween.Hash("position", LimitBreakInfoDefaultPos, "islocal", true, "easetype", iTween.EaseType.easeOutBack, "time", AppearTime, "oncomplete", "OnAppear", "oncompletetarget", base.gameObject));
		CurrentState = State.Appearing;
	}

	private void OnAppear()
	{
		CurrentState = State.Showing;
	}

	/// <summary>
	/// CurrentState becomes Hiding at once and Hidden when the limit break container's tween
	/// (AppearTime × 0.25) calls OnHidden, before the AppearTime-long HeroInfo and board tweens
	/// end.
	/// </summary>
	private void DoHideAnimation()
	{
		CurrentState = State.Hiding;
		float delay = 0f;
		iTween.MoveTo(HeroInfo, iTween.Hash("position", HeroInfoDefaultPos - new Vector3(HeroInfoOffscreenPos, 0f, 0f), "time", AppearTime, "easetype", iTween.EaseType.easeInOutExpo, "islocal", true, "oncompletetarget", base.gameObject));
		iTween.ValueTo(BoardBG, iTween.Hash("from", 1f, "to", 0f, "time", AppearTime, "onupdate", "UpdateBoardAlpha", "onupdatetarget", base.gameObject, "easetype", iTween.EaseType.easeInOutCubic));
		float time = 0f;
		foreach (CardSlot cardSlot in CardSlots)
		{
			if (cardSlot.CardUI)
			{
				iTween.MoveTo(cardSlot.Slot.gameObject, iTween.Hash("position", new Vector3(0f, 0f - CardOffScreenPos, 0f), "time", time, "delay", delay, "easetype", iTween.EaseType.easeInSine, "islocal", true));
			}
			delay += time * AppearOverlap;
		}
		iTween.MoveTo(LimitBreakContainer, iTween.Hash("position", LimitBreakInfoDefaultPos - new Vector3(0f, LimitBreakOffscreenPos, 0f), "easetype", iTween.EaseType.easeInOutExpo, "islocal", true, "time", AppearTime * 0.25f, "oncomplete", "OnHidden", "oncompletetarget", base.gameObject));
	}

	/// <summary>
	/// Called by name from the board ValueTo tweens, so renaming it or changing its float parameter
	/// breaks the board fade.
	/// </summary>
	public void UpdateBoardAlpha(float alpha)
	{
		if (BoardBG)
		{
			CanvasGroup boardCanvasGroup = BoardBG.GetComponent<CanvasGroup>();
			if (boardCanvasGroup)
			{
				boardCanvasGroup.alpha = alpha;
			}
		}
	}

	/// <summary>
	/// With a full charge in percentage mode and the combatant ready, it plays the sound and sends
	/// "UseCard" with the limit break card. It also spawns an activation effect at the meter if a
	/// charged effect exists. Otherwise it opens the info box for that card unless the box already
	/// shows it.
	/// </summary>
	public void DoLimitBreak()
	{
		if (Combatant.LimitBreakCard)
		{
			bool LimitBreakCharge = false;
			float TimeUntilLimitBreakCharged = 0f;
			int RemainingCharge = 0;
			float limitBreakCharge = Combatant.GetLimitBreakCharge(ref LimitBreakCharge, ref TimeUntilLimitBreakCharged, ref RemainingCharge);
			if (LimitBreakCharge && limitBreakCharge >= 1f && Game.Instance.GameManager.IsCombatantReadyToPlayCard(Combatant))
			{
				Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.TRAIT_ACTIVATED);
				Combatant.SendMessage("UseCard", Combatant.LimitBreakCard);
				if (LimitBreakChargedParticles)
				{
					GameObject activateEffect = UnityEngine.Object.Instantiate(LimitActivateParticlePrefab);
					activateEffect.transform.SetParent(Game.Instance.CardUI.transform, false);
					activateEffect.transform.position = LimitBreakChargeFill.transform.position;
				}
			}
			else if (!InfoBoxUI.Instance || InfoBoxUI.Instance.InfoCard != Combatant.LimitBreakCard)
			{
				InfoBoxUI.Show(Combatant.LimitBreakCard);
			}
		}
	}

	private void OnHidden()
	{
		CurrentState = State.Hidden;
	}

	/// <summary>
	/// True if any slot's card wants the effect; Update resets each card's flag while the hand is
	/// ready and showing.
	/// </summary>
	public bool WantsToShowDeckEffect()
	{
		foreach (CardSlot cardSlot in CardSlots)
		{
			if (cardSlot != null && cardSlot.CardUI != null && cardSlot.CardUI.WantsToShowDeckEffect)
			{
				return true;
			}
		}
		return false;
	}

	public partial class CardSlot
	{
		/// <summary>
		/// SpeedModifier starts at 1 until CreateCardInSlot randomises it.
		/// </summary>
		public CardSlot()
		{
			SpeedModifier = 1f;
		}

		/// <summary>
		/// The card object is a child of Slot, so destroying Slot removes it; the last call removes
		/// only the CardButton component.
		/// </summary>
		public void Destroy()
		{
			if (Slot != null)
			{
				UnityEngine.Object.Destroy(Slot);
			}
			if (SlotContainer != null)
			{
				UnityEngine.Object.Destroy(SlotContainer);
			}
			if (CardUI != null)
			{
				UnityEngine.Object.Destroy(CardUI);
			}
		}

		/// <summary>The slot's object in the card list, its placeholder image, and the object the card sits under.</summary>
		public GameObject SlotContainer;

		/// <summary>
		/// Taken from the first Image under SlotContainer; shown when the slot's card should be
		/// hidden.
		/// </summary>
		public GameObject EmptyImage;

		/// <summary>
		/// The object the tweens move; its card eases inside it.
		/// </summary>
		public GameObject Slot;

		/// <summary>The card shown in the slot; null while the slot is free.</summary>
		public CardButton CardUI;

		/// <summary>A slot kept for the limit break card.</summary>
		public bool LimitBreak;

		/// <summary>How fast the card settles into the slot, relative to the others.</summary>
		public float SpeedModifier;
	}

	/// <summary>Where the hand is, when it moves by tweens rather than by an animator.</summary>
	public enum State
	{
		/// <summary>
		/// CurrentState's default value before Awake calls SetHidden.
		/// </summary>
		Inactive,
		Hidden,
		/// <summary>
		/// Appearing and Hiding are passing states that last only while a tween runs.
		/// </summary>
		Appearing,
		Showing,
		Hiding
	}

	/// <summary>The hero whose hand this is.</summary>
	public Combatant Combatant;

	/// <summary>The card being dragged out of this hand, if any (one at a time).</summary>
	public Card DraggedCard { get; set; }

	/// <summary>
	/// Needs a CardButton for the slot to record the card.
	/// </summary>
	public GameObject CardPrefab;

	public GameObject CardSlotPrefab;

	/// <summary>
	/// Parent of the slot containers; the slot order here follows CardSlots.
	/// </summary>
	public GameObject CardList;

	/// <summary>
	/// Only turned on, when more than one player hero exists.
	/// </summary>
	public GameObject Board;

	/// <summary>
	/// Its sprite comes from the archetype board, and its alpha is set through its CanvasGroup by
	/// UpdateBoardAlpha.
	/// </summary>
	public GameObject BoardBG;

	public GameObject HeroInfo;

	public Image HeroIcon;

	public Text PlayerName;

	public Button SwitchHeroButton;

	public AudioSource ShowHideAudio;

	public GameObject LimitBreakContainer;

	public GameObject LimitBreakContent;

	public Button LimitBreakButton;

	public Image LimitBreakBanner;

	public Text LimitBreakName;

	/// <summary>
	/// Its fillAmount is the displayed charge; both particle effects are parented to it and the
	/// activation effect spawns at its position.
	/// </summary>
	public Image LimitBreakChargeFill;

	public Image LimitBreakChargeFillDesat;

	public Text LimitBreakChargeText;

	public GameObject LimitBreakChargingPrefab;

	public GameObject LimitBreakChargedPrefab;

	public GameObject LimitActivateParticlePrefab;

	/// <summary>
	/// List order is the order of the slots on screen and the index passed to ShouldShowCard.
	/// </summary>
	public List<CardSlot> CardSlots = new List<CardSlot>();

	/// <summary>
	/// Read from CardList in Awake and null if CardList has no CanvasGroup, hence the null check
	/// before use.
	/// </summary>
	private CanvasGroup CardListCG;

	private ParticleSystemAutoDestroy LimitBreakChargingParticles;

	/// <summary>
	/// Non-null only while the limit break is ready.
	/// </summary>
	private ParticleSystemAutoDestroy LimitBreakChargedParticles;

	private Vector3 HeroInfoDefaultPos;

	private Vector3 LimitBreakInfoDefaultPos;

	private Vector3 BoardBGDefaultPos;

	/// <summary>
	/// Animator state hash returned by RegisterState, compared by IsInState.
	/// </summary>
	private int IdleStateID;

	private int HiddenStateID;
}
