/*
 * Drives a subscription popup from the state of the attached StateMachine: "Inactive" hides it,
 * "Purchase" offers a subscription for sale, and "Collection" lets the player collect gems and
 * maybe renew. ShowPurchaseUI stores the offer and sends "Purchase", while ShowCollectionUI sends
 * "Collect". The ActivationController set up in Awake shows or hides the root and each button
 * every frame from predicates on the current state. OnStateMachineStateChange fills the texts and
 * rewires the dimmer and decline buttons on each change. Buy, renew and collect clicks go to Shop
 * and SubscriptionsManager.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class SubscriptionUI : Singleton<SubscriptionUI>
{
	public GameObject ui;
	public Button dimmerButton;
	/// <summary>Shows the offer's gems and price.</summary>
	public GemOfferButton offerButton;
	public Text topText;
	public Text bottomText;
	public Text bonusDungeonKeys;
	public Text gemsQuantity;
	// Purchase state
	public Button buyButton;
	public Button noThanksButton;
	// Collection state
	public Button collectButton;
	public Button renewButton;

	private ActivationController activation;
	/// <summary>
	/// Set by ShowPurchaseUI before the "Purchase" event is sent, then read on entering that state
	/// and by the buy button.
	/// </summary>
	private GemSubscriptionOffer SubscriptionToBuy;

	public SubscriptionUI()
	{
		this.activation = new ActivationController();
	}

	protected override void Awake()
	{
		base.Awake();
		this.activation.Add(this.ui, () => base.GetComponent<StateMachine>().CurrentState != "Inactive", false);
		// The renew button also needs CanRenew, so it can change visibility while the state stays
		// "Collection", which is why these predicates are re-checked in Update.
		this.activation.Add(this.renewButton.gameObject, () => base.GetComponent<StateMachine>().CurrentState == "Collection" && Singleton<SubscriptionsManager>.Instance.CanRenew(), false);
		this.activation.Add(this.collectButton.gameObject, () => base.GetComponent<StateMachine>().CurrentState == "Collection", false);
		this.activation.Add(this.noThanksButton.gameObject, () => base.GetComponent<StateMachine>().CurrentState == "Purchase", false);
		this.activation.Add(this.buyButton.gameObject, () => base.GetComponent<StateMachine>().CurrentState == "Purchase", false);
		this.SubscriptionToBuy = null;
	}

	protected override bool Persistent
	{
		get
		{
			return false;
		}
	}

	private void Start()
	{
		this.renewButton.onClick.AddListener(delegate()
		{
			Singleton<Shop>.Instance.BuyIAP(Singleton<SubscriptionsManager>.Instance.Subscription.discountedOffer);
		});
		this.buyButton.onClick.AddListener(delegate()
		{
			Singleton<ConnectingUI>.Instance.Push();
			// Buys whichever offer ShowPurchaseUI stored last, after pushing ConnectingUI.
			Singleton<Shop>.Instance.BuyIAP(this.SubscriptionToBuy);
		});
		this.collectButton.onClick.AddListener(delegate()
		{
			Singleton<SubscriptionsManager>.Instance.DoCollect();
		});
	}

	private void Update()
	{
		this.activation.Update();
	}

	public void ShowPurchaseUI(GemSubscriptionOffer offer)
	{
		this.SubscriptionToBuy = offer;
		base.GetComponent<StateMachine>().SendEvent("Purchase");
	}

	public void ShowCollectionUI()
	{
		base.GetComponent<StateMachine>().SendEvent("Collect");
	}

	public bool IsActive()
	{
		return base.GetComponent<StateMachine>().CurrentState != "Inactive";
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		// Reapplies visibility at once, so the new state shows without waiting for the next
		// Update.
		this.activation.Update();
		GemSubscriptionOffer gemSubscriptionOffer = null;
		if (change.To == "Purchase")
		{
			gemSubscriptionOffer = this.SubscriptionToBuy;
			this.offerButton.price.transform.parent.gameObject.SetActive(true);
			// Old listeners are cleared first so repeated entries add no duplicate handlers. The
			// dimmer's action also differs by state: it closes the popup here but collects in
			// "Collection".
			this.noThanksButton.onClick.RemoveAllListeners();
			this.noThanksButton.onClick.AddListener(delegate()
			{
				base.GetComponent<StateMachine>().SendEvent("Deactivate");
			});
			this.dimmerButton.onClick.RemoveAllListeners();
			this.dimmerButton.onClick.AddListener(delegate()
			{
				base.GetComponent<StateMachine>().SendEvent("Deactivate");
			});
			this.topText.text = string.Format("GEM_SUBSCRIPTION_DESCRIPTION".Localise(), gemSubscriptionOffer.quantity, gemSubscriptionOffer.DurationInDays, gemSubscriptionOffer.maxStaminaIncreasePercentage);
			this.bottomText.text = "GEM_SUBSCRIPTION_DISCLAIMER".Localise();
		}
		else if (change.To == "Collection")
		{
			gemSubscriptionOffer = Singleton<SubscriptionsManager>.Instance.Subscription;
			// Hides the price, since nothing is being bought in this state.
			this.offerButton.price.transform.parent.gameObject.SetActive(false);
			this.dimmerButton.onClick.RemoveAllListeners();
			this.dimmerButton.onClick.AddListener(delegate()
			{
				Singleton<SubscriptionsManager>.Instance.DoCollect();
			});
			// Whole days left come from integer division by the 86400 seconds in a day. For
			// example, 200000 seconds shows 2.
			this.topText.text = string.Format("GEM_SUBSCRIPTION_COLLECTION_TITLE".Localise(), gemSubscriptionOffer.quantity, Singleton<SubscriptionsManager>.Instance.SecondsToSubscriptionEnd / 86400L);
			if (Singleton<SubscriptionsManager>.Instance.CanRenew())
			{
				this.bottomText.text = string.Format("GEM_SUBSCRIPTION_RENEW".Localise(), gemSubscriptionOffer.discountedOffer.DurationInDays, gemSubscriptionOffer.discountedOffer.Price, gemSubscriptionOffer.discountedOffer.maxStaminaIncreasePercentage);
			}
			else
			{
				this.bottomText.text = string.Empty;
			}
		}
		// Fields shared by both visible states. Other states leave the texts as they were, and
		// gemSubscriptionOffer is dereferenced here without a null check.
		if (change.To == "Purchase" || change.To == "Collection")
		{
			this.offerButton.Offer = gemSubscriptionOffer;
			this.bonusDungeonKeys.text = string.Format("GEM_SUBSCRIPTION_BONUS_STAMINA".Localise(), gemSubscriptionOffer.maxStaminaIncreasePercentage);
			this.gemsQuantity.text = string.Format("x{0}", gemSubscriptionOffer.quantity);
		}
	}
}
