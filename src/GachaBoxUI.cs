/*
 * Runs the screen for drawing from a gacha box, driven by a state machine through the intro,
 * content, open and reveal states. Awake registers visibility rules for each panel, the draw
 * buttons and the intro host, and Update re-evaluates them each frame while it also refreshes
 * texts, moves the well and fades in the content preview. Entering GachaBoxOpen asks the shop to
 * open the box, and its callback places the prize below view. Once the prize's graphic is ready
 * and the well has arrived, Update starts the iTween animations that send Reveal and later fade in
 * the buttons under the prize.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine.UI;
using UnityEngine;


public partial class GachaBoxUI : MonoBehaviour
{
	#region Inspector

	// One panel per state: the intro, the box's content, the well while drawing, the revealed prize.
	public GameObject gachaBoxIntro;
	/// <summary>Shown on top of the intro when leaving does not return to the shop.</summary>
	public GameObject gachaBoxIntroNoShop;
	public GameObject gachaBoxContent;
	public GameObject gachaBoxOpen;
	public GameObject gachaBoxReveal;

	/// <summary>The draw buttons; hidden once the box is empty.</summary>
	public List<Button> dipButtons;
	/// <summary>Every label that shows the price of one draw.</summary>
	public List<TextMeshProUGUI> gachaBoxPrice;
	/// <summary>Every label that shows the time left before the box goes away.</summary>
	public List<TextMeshProUGUI> gachaBoxEndTime;

	// The host of the intro: the mentor for the wishing well, the guild master for a war box.
	public Image mentor;
	public Image guildMaster;
	public TextMeshProUGUI bubbleText;

	public TextMeshProUGUI introTitle;
	public TextMeshProUGUI previewTitle;
	public Image introPanel;
	public Image previewPanel;
	public Sprite wishingWellPanelSprite;
	public Sprite warBoxPanelSprite;

	/// <summary>Holds the box's best item on the intro.</summary>
	public GameObject bestItemContainer;
	/// <summary>Lays out the preview of every item left in the box.</summary>
	public LayoutGroup gachaBoxPreviewLayout;
	/// <summary>Fades the content in once every preview graphic is ready.</summary>
	public CanvasGroup gachaBoxContentFader;
	/// <summary>Shown while the content waits for its graphics.</summary>
	public GameObject contentSpinner;

	public Image wellSprite;
	/// <summary>Local y of the well when it is out of sight.</summary>
	public float wellOffscreenY;
	/// <summary>Parent of the drawn prize and its effect.</summary>
	public GameObject gachaBoxRevealedItemHolder;
	public GameObject pulledItemEffectPrefab;
	public GameObject pulledItemSplashEffectPrefab;
	/// <summary>The buttons under the revealed prize, faded in after it appears.</summary>
	public CanvasGroup prizeRevealButtonFader;

	/// <summary>Local y the prize starts from before it moves into view.</summary>
	public float prizeOffscreenY;
	public float prizeInitialScale;
	/// <summary>Seconds the prize takes to move, grow and spin into place.</summary>
	public float prizeAppearTime;
	/// <summary>Full turns the prize spins down from as it appears.</summary>
	public int prizeNumSpins;

	// Shown when the drawn card belongs to a hero the player has not hired.
	public GameObject unhiredHeroElements;
	public Image unhiredHeroIcon;
	public TextMeshProUGUI unhiredHeroText;

	#endregion

	#region Runtime state

	private ActivationController activation = new ActivationController();

	/// <summary>Preview graphics still loading; the content stays hidden until it is empty.</summary>
	private List<IOnDemandDisplayStatus> waitingForGraphics;

	/// <summary>The drawn prize and the effect that came with it.</summary>
	private GameObject prize;
	private GameObject effect;
	/// <summary>The prize's display; the prize is shown once it is ready.</summary>
	private IOnDemandDisplayStatus prizeDisplay;
	/// <summary>Set when the drawn card is legendary, for the onboarding event after the reveal.</summary>
	private bool ssrAwarded;

	#endregion

	#region Properties

	public GachaBox previewGachaBox
	{
		get;
		set;
	}

	public StateMachine SM
	{
		get;
		set;
	}

	public bool CanReturnToShop
	{
		get;
		set;
	}

	#endregion

	#region unity methods

	void Awake()
	{
		SM = GetComponent<StateMachine>();

		waitingForGraphics = new List<IOnDemandDisplayStatus>();

		activation.Add(gachaBoxIntro, () => SM.CurrentState == "GachaBoxIntro", false);
		// Both intro panels are active together when leaving would not return to the shop; within
		// this class CanReturnToShop is set only in the not-enough-gems callback.
		activation.Add(gachaBoxIntroNoShop, () => SM.CurrentState == "GachaBoxIntro" && !CanReturnToShop, false);
		activation.Add(gachaBoxContent, () => SM.CurrentState == "GachaBoxContent", false);
		// Stays active in both drawing states, so the revealed prize is shown over the well.
		activation.Add(gachaBoxOpen, () => SM.CurrentState == "GachaBoxOpen" || SM.CurrentState == "GachaBoxReveal", false);
		activation.Add(gachaBoxReveal, () => SM.CurrentState == "GachaBoxReveal", false);
		foreach (Button button_1x in dipButtons)
		{
			// Each lambda reads previewGachaBox when evaluated, so the buttons hide as soon as the
			// box has no items left, without registering again.
			activation.Add(button_1x.gameObject, () => previewGachaBox != null && previewGachaBox.totalItemsRemaining > 0, false);
		}
		activation.Add(mentor.gameObject, () => previewGachaBox != null && !previewGachaBox.warBox, false);
		activation.Add(guildMaster.gameObject, () => previewGachaBox != null && previewGachaBox.warBox, false);
		activation.Update();

		ssrAwarded = false;
	}

	void Start()
	{
	}

	void Update()
	{
		activation.Update();

		if (SM.CurrentState == "GachaBoxIntro" && previewGachaBox != null)
		{
			introTitle.text = !previewGachaBox.warBox ? "FEATURE_NAME_GACHA_BOX01".Localise() : "GW_WARBOX_TITLE".Localise();
			previewTitle.text = !previewGachaBox.warBox ? "FEATURE_NAME_GACHA_BOX01".Localise() : "GW_WARBOX_TITLE".Localise();

			// The war text needs an active guild war event; a war box outside one gets the same
			// intro line as the wishing well.
			if (GuildWarController.Instance.ActiveGuildWarEvent != null && previewGachaBox.warBox)
			{
				bubbleText.text = string.Format("GW_ARTHUR_WELL_SELL".Localise(), GuildWarController.Instance.ActiveGuildWarEvent.bragCardBonusPointsPercentage, GuildWarController.Instance.ActiveGuildWarEvent.eventName.Localise());
			}
			else
			{
				bubbleText.text = "GACHA_BOX_TOMLYN_INTRO".Localise();
			}

			introPanel.sprite = !previewGachaBox.warBox ? wishingWellPanelSprite : warBoxPanelSprite;
			previewPanel.sprite = !previewGachaBox.warBox ? wishingWellPanelSprite : warBoxPanelSprite;

		}

		if (SM.CurrentState == "GachaBoxIntro" || SM.CurrentState == "GachaBoxContent")
		{
			UpdateGachaEndTime();

			// A box that goes away while the intro or content is showing closes the screen and
			// refreshes the shop if it is open.
			if (previewGachaBox == null)
			{
				SM.SendEvent("Close");

				if (ShopUI.Instance != null && Shop.Instance.GetComponent<StateMachine>().CurrentState == "ShopOpen")
				{
					ShopUI.Instance.Refresh();
				}
			}
		}

		bool gachaSwirlHasArrived = false;
		if (SM.CurrentState == "GachaBoxOpen" || SM.CurrentState == "GachaBoxReveal")
		{
			// The target y is fixed at -768 while drawing and wellOffscreenY on reveal; the
			// arrival check below tests the same -768.
			Vector3 well_pos = SM.CurrentState == "GachaBoxOpen" ? new Vector3(0f, -768, 0f) : new Vector3(0f, wellOffscreenY, 0f);

			float delta_time = Time.deltaTime;
			// Capping the step at 1/15 s keeps a long frame from moving the well more than a third
			// of the remaining distance, since 1/15 × 5 ≈ 0.33.
			if (delta_time > 1f/15f)
			{
				delta_time = 1f/15f;
			}

			// Each frame covers a fraction of the remaining distance, so the well eases in and
			// never lands exactly, hence the one-unit tolerance below.
			wellSprite.transform.localPosition = Vector3.Lerp(wellSprite.transform.localPosition, well_pos, delta_time * 5f);

			if (Mathf.Abs(wellSprite.transform.localPosition.y + 768) < 1f)
			{
				gachaSwirlHasArrived = true;
			}
		}

		//Animates prize when revealed
		if (SM.CurrentState == "GachaBoxOpen" && prizeDisplay != null && prizeDisplay.isReadyToDisplay)
		{
			// The prize appears once its graphic is ready and the well is within one unit of -768,
			// whichever happens last.
			if (gachaSwirlHasArrived)
			{
				GameObject pulled_item_effect_go = Instantiate(pulledItemEffectPrefab);
				pulled_item_effect_go.transform.SetParent(gachaBoxRevealedItemHolder.transform, false);

				GameObject splash_effect = Instantiate(pulledItemSplashEffectPrefab);
				splash_effect.transform.SetParent(wellSprite.transform, false);
				// Parenting to the well first places the splash at the well; detaching with world
				// position kept leaves it there while the well moves on.
				splash_effect.transform.SetParent(null, true);

				ShowPrize();
			}
		}

		// Walked backwards so RemoveAt does not skip the entry that shifts into the removed slot.
		for (int i = waitingForGraphics.Count - 1; i >= 0; --i)
		{
			if (waitingForGraphics[i].isReadyToDisplay)
			{
				waitingForGraphics.RemoveAt(i);
			}
		}

		// The content stays transparent, with the spinner shown, while any preview graphic is
		// still loading; the fader moves toward the target by 10 × deltaTime of the gap per frame.
		float alpha = waitingForGraphics.Count == 0 ? 1f : 0f;
		gachaBoxContentFader.alpha = Mathf.Lerp(gachaBoxContentFader.alpha, alpha, Time.deltaTime * 10f);
		contentSpinner.SetActive(alpha == 0f);

		activation.Update();
	}

	#endregion

	#region Private methods

	private void ShowPrize()
	{
		// Three tweens share prizeAppearTime: the move runs the whole time, the scale starts after
		// a quarter and takes the rest, and the spin counts down from prizeNumSpins × 360 degrees,
		// e.g. 2 spins turn from 720 to 0 degrees.
		iTween.MoveTo(prize, iTween.Hash
		(
			"position", new Vector3(0f, 0f, 0f),
			"islocal", true,
			"time", this.prizeAppearTime,
			"easetype", iTween.EaseType.easeOutBack
		));

		iTween.ScaleTo(prize, iTween.Hash
		(
			"scale", Vector3.one,
			"time", this.prizeAppearTime * 0.75f,
			"delay", this.prizeAppearTime * 0.25f,
			"easetype", iTween.EaseType.easeOutBack
		));

		iTween.ValueTo(this.gameObject, iTween.Hash
		(
			"from", this.prizeNumSpins * 360f,
			"to", 0f,
			"time", this.prizeAppearTime,
			"onupdatetarget", this.gameObject,
			"onupdate", "OnUpdatePrizeSpin",
			"oncompletetarget", this.gameObject,
			"oncomplete", "OnPrizeShown",
			"easetype", iTween.EaseType.easeOutBack
		));

		// Sent as soon as the tweens start; OnPrizeShown runs only when the spin completes.
		SM.SendEvent("Reveal");
	}

	private void OnPrizeShown()
	{
		// The buttons are revealed only when an effect was found beside the prize. They stay
		// disabled during the fade, which starts after half of prizeAppearTime and lasts a quarter
		// of it, and OnButtonsFaded then enables them.
		if (effect)
		{
			effect.SetActive(true);

			prizeRevealButtonFader.gameObject.SetActive(true);
			prizeRevealButtonFader.alpha = 0f;

			if (prizeRevealButtonFader)
			{
				Button[] buttons = prizeRevealButtonFader.GetComponentsInChildren<Button>();
				foreach (Button b in buttons)
				{
					b.enabled = false;
				}
			}

			// Named so that entering GachaBoxOpen again can stop a fade still running from the
			// previous draw.
			iTween.ValueTo(gameObject, iTween.Hash
			(
				"name", "fadeButtons",
				"from", 0f,
				"to", 1f,
				"time", prizeAppearTime * .25f,
				"onupdatetarget", gameObject,
				"onupdate", "OnUpdateButtonFade",
				"delay", prizeAppearTime * .5f,
				"oncompletetarget", gameObject,
				"oncomplete", "OnButtonsFaded"
			));
		}

		// ssrAwarded is reset on each draw, so this event follows only a draw whose card is
		// legendary.
		if (ssrAwarded)
		{
			Onboarding.OnboardingManager.Instance.SendEvent("FirstLegendaryReceived");
		}
	}

	/// <summary>
	/// Writes one remaining-time string to every end-time label, and does nothing when no box is
	/// set.
	/// </summary>
	private void UpdateGachaEndTime()
	{
		if (previewGachaBox)
		{
			string time_string = previewGachaBox.GetTimeRemainingString();

			for (int i = 0; i < gachaBoxEndTime.Count; ++i)
			{
				gachaBoxEndTime[i].text = time_string;
			}
		}
	}

	#endregion

	#region Public methods

	public bool IsOpen()
	{
		return SM.CurrentState != "Inactive";
	}

	public bool IsShowingReward()
	{
		return SM.CurrentState == "GachaBoxOpen" || SM.CurrentState == "GachaBoxReveal";
	}

	public bool ShouldHideHeader()
	{
		return SM.CurrentState == "GachaBoxOpen";
	}

	#endregion

	#region State machine

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		// Skipped when the change comes from no state. A later return to Inactive closes the shop
		// as well, unless this screen may go back to it.
		if (change.To == "Inactive" && change.From != string.Empty)
		{
			if (!CanReturnToShop)
			{
				Shop.Instance.GetComponent<StateMachine>().SendEvent("Close");
			}
		}

		else if (change.To == "GachaBoxIntro")
		{
			if (previewGachaBox)
			{
				// An emptied box cannot be previewed, so the intro goes back and the open shop's
				// list is refreshed.
				if (previewGachaBox.totalItemsRemaining == 0)
				{
					SM.SendEvent("Back");

					if (ShopUI.Instance != null && Shop.Instance.GetComponent<StateMachine>().CurrentState == "ShopOpen")
					{
						ShopUI.Instance.Refresh();
					}
				}
				else
				{
					previewGachaBox.GetBestItem(bestItemContainer, false);

					foreach (TextMeshProUGUI gacha_price in gachaBoxPrice)
					{
						gacha_price.text = previewGachaBox.dipPrice.ToString();
					}

					UpdateGachaEndTime();
				}
			}
		}

		else if (change.To == "GachaBoxContent")
		{
			if (previewGachaBox)
			{
				if (previewGachaBox.totalItemsRemaining == 0)
				{
					SM.SendEvent("Back");
				}
				else if (gachaBoxContent && gachaBoxPreviewLayout)
				{
					// Content starts transparent; Update fades it in once every graphic in
					// waitingForGraphics, which PreviewContent receives by reference, is ready.
					gachaBoxContentFader.alpha = 0f;
					previewGachaBox.PreviewContent(gachaBoxPreviewLayout, ref waitingForGraphics);
				}
			}
		}

		else if (change.To == "GachaBoxReveal")
		{
			AudioSource dip_sound = gachaBoxOpen.GetComponent<AudioSource>();

			if (dip_sound)
			{
				dip_sound.Play();
			}
		}
			
		else if (change.To == "GachaBoxOpen")
		{
			// Clears the previous draw: its prize and effect, any running button fade, the
			// buttons, the well position and the prize state, before the shop is asked for a new
			// prize.
			foreach (Transform child_transform in gachaBoxRevealedItemHolder.transform)
			{
				Destroy(child_transform.gameObject);
			}
			activation.Update();
			iTween.StopByName(this.gameObject, "fadeButtons");
			prizeRevealButtonFader.alpha = 0f;
			prizeRevealButtonFader.gameObject.SetActive(false);

			wellSprite.transform.localPosition = new Vector3(0f, wellOffscreenY, 0f);

			unhiredHeroElements.SetActive(false);
			prizeDisplay = null;
			ssrAwarded = false;

			Shop.Instance.OpenGachaBox(previewGachaBox, (List<string> prize_ids, List<Card.CardPersistence> added_cards) =>
			{
				//We should only get 1 back from the server
                string prize_id = prize_ids[0];

                // CreateItem places the prize under the holder; another child found there is taken
                // as its effect, kept hidden until OnPrizeShown and stripped of its audio.
                prize = previewGachaBox.CreateItem(gachaBoxRevealedItemHolder.transform, prize_id, added_cards);

                if (prize)
                {
                    foreach (Transform child_transform in gachaBoxRevealedItemHolder.transform)
                    {
                        if (child_transform.gameObject != prize)
                        {
                            effect = child_transform.gameObject;
                            effect.SetActive(false);

                            AudioSource effect_audio = effect.GetComponentInChildren<AudioSource>();
                            if (effect_audio)
                            {
                                Destroy(effect_audio);
                            }

                            // Only the first child that is not the prize is used.
                            break;
                        }
                    }

                    CardButton card_button = prize.GetComponentInChildren<CardButton>();

                    if (card_button)
                    {
                        card_button.SetFaceDownUntilLoaded(false);
                        prizeDisplay = card_button;

                        if (card_button.Card)
                        {
                            // When the player cannot equip the card, the icon and name of an
                            // archetype that can are shown; if several can, the last one in the
                            // list is shown.
                            if (!Session.Instance.Player.CanEquip(card_button.Card))
                            {
                                foreach (Archetype a in ArchetypeManager.Instance.archetypes)
                                {
                                    if (a.CanEquip(card_button.Card))
                                    {
                                        unhiredHeroIcon.sprite = a.archetypeIcon;
                                        unhiredHeroText.text = string.Format("GACHA_BOX_CARD_FOR_HERO_NOT_OWNED".Localise(), a.archetypeName.Localise());
                                        unhiredHeroElements.SetActive(true);
                                    }
                                }
                            }

                            if (card_button.Card.IsLegendary())
                            {
                                ssrAwarded = true;
                            }
                        }
                    }
                    else
                    {
                        // Without a CardButton, readiness is read from a feeder card, or else from
                        // a RewardUI.
                        FeederCardButton feeder_card = prize.GetComponentInChildren<FeederCardButton>();
                        if (feeder_card)
                        {
                            prizeDisplay = feeder_card;
                        }
                        else
                        {
                            prizeDisplay = prize.GetComponentInChildren<RewardUI>();
                        }
                    }

                    // Start pose for ShowPrize: below view at prizeOffscreenY and scaled to
                    // prizeInitialScale.
                    prize.transform.localPosition = new Vector3(0.0f, this.prizeOffscreenY, 0.0f);
                    prize.transform.localScale = Vector3.one * prizeInitialScale;
                }
                else
                {
                    // With no prize object the reveal is sent at once, skipping the animation.
                    SM.SendEvent("Reveal");
                }
            },
			() =>
			{
				// After a failed draw the screen may return to the shop, so going to Inactive will
				// not close the shop.
				CanReturnToShop = true;
				SM.SendEvent("NotEnoughGems");
				activation.Update();
			}
			);
		}
	}

	#endregion

	#region iTween timer responses

	/// <summary>
	/// iTween calls these by method name, so their names must match the strings in ShowPrize and
	/// OnPrizeShown.
	/// </summary>
	public void OnUpdatePrizeSpin(float angle)
	{
		if (prize)
		{
			prize.transform.localRotation = Quaternion.AngleAxis(angle, Vector3.up);
		}
	}

	public void OnUpdateButtonFade(float alpha)
	{
		if (prizeRevealButtonFader)
		{
			prizeRevealButtonFader.alpha = alpha;
		}
	}

	/// <summary>
	/// Enables the buttons that OnPrizeShown disabled for the fade.
	/// </summary>
	public void OnButtonsFaded()
	{
		if (prizeRevealButtonFader)
		{
			Button[] buttons = prizeRevealButtonFader.GetComponentsInChildren<Button>();
			foreach (Button b in buttons)
			{
				b.enabled = true;
			}
		}
	}

	#endregion
}
