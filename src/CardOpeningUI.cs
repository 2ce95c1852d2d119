/*
 * Runs the pack-opening screen. A caller passes a pack's contents to OpenCards or OpenMaterials,
 * which clear the last layout, store the contents and send "Activate" to the StateMachine on this
 * object. OnStateMachineStateChange reacts to each transition. Entering OpenPack shows the pack
 * art. Going from OpenPack to ShowCards builds one face-down object per item, registers each with
 * RevealHelper and fans them into an arc. Each FlipCard lowers CardsToReveal. Update polls for
 * zero, then sends onboarding events and, when RewardsToShow is set, lifts the cards and reveals
 * the "pack_purchase" bonus rewards.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using Onboarding;

public partial class CardOpeningUI : Singleton<CardOpeningUI> {

    /// <summary>
    /// These are compared with _SM.CurrentState and with the From and To of each transition, so
    /// they must equal the state names the StateMachine reports.
    /// </summary>
    private const string kState_Inactive = "Inactive";
    private const string kState_OpenPack = "OpenPack";
    private const string kState_ShowCards = "ShowCards";
    private const string kState_CardDetails = "CardDetails";

    /// <summary>
    /// This is the scale a revealed action card springs to in FlipCard(CardButton); the other item
    /// kinds keep their scale.
    /// </summary>
    public float ActionCardScale = 1.15f;
    public float PackSpreadTime = 0.3f;
    /// <summary>
    /// The arc's y offset is multiplied by this value and by the sprawl factor.
    /// </summary>
    public float ArcHeight = 200f;
    /// <summary>
    /// Each card's rotation is MaxArcAngle times its frac, which runs from -0.5 to 0.5. At the
    /// default of 45 the outermost cards tilt by -22.5 and 22.5 degrees.
    /// </summary>
    public float MaxArcAngle = 45f;

    // Screens toggled by the state machine
    public GameObject CardOpeningScreens;
    public GameObject PackScreen;
    public GameObject CardsScreen;
    public GameObject Background;
    public GameObject swipeToReveal;
    public GameObject tapToContinue;

    // Pack screen
    public Image CardPackImage;
    public Text openPackText;

    // Card reveal
    public RectTransform CardLayout;
    public CardRevealHelper RevealHelper;
    public GameObject materialPrefab;
    /// <summary>Glow effect per rarity, indexed by the rarity enum value; a null entry shows no glow.</summary>
    public GameObject[] RarityGlowPrefabs;

    // Effects
    public GameObject PackBackgroundEffectPrefab;
    public GameObject PackOpenForegroundEffectPrefab;
    public GameObject PackOpenBackgroundEffectPrefab;

    // Bonus rewards shown under the cards
    public Text BonusItemsTitle;
    public RewardCollection rewardCollection;
    public float RewardAppearTime = 0.3f;
    public float PerRewardDelay = 0.2f;
    public AudioClip RewardAudio;

    /// <summary>
    /// Set by the purchase that opened the pack when it also filed bonus rewards under
    /// "pack_purchase", so they are shown once every card is revealed.
    /// </summary>
    public bool RewardsToShow { get; set; }

    /// <summary>Set with RewardsToShow when the bonus rewards include fragments.</summary>
    public bool FragmentsReceived { get; set; }

    /// <summary>
    /// This is fetched in Awake from the same GameObject. Every visibility predicate and state
    /// check reads it.
    /// </summary>
    private StateMachine _SM;
    private BaseShopPack Pack;
    /// <summary>
    /// OpenCards replaces these lists with the caller's own instances. The ShowCards layout empties
    /// them with RemoveAt, so the caller's lists end up empty too.
    /// </summary>
    private List<Card> CardsInPack = new List<Card>();
    private List<KeyValuePair<FeederCard, int>> feederCardsInPack = new List<KeyValuePair<FeederCard, int>>();
    private List<Wildcard> wildcardsInPack = new List<Wildcard>();
    private Dictionary<CraftingMaterial, int> materialsInPack = new Dictionary<CraftingMaterial, int>();
    /// <summary>
    /// Each Create* call raises this by one and each FlipCard lowers it by one. AllCardsRevealed
    /// treats any value of zero or less as done. It is reset to 0 only at the start of the OpenPack
    /// to ShowCards layout.
    /// </summary>
    private int CardsToReveal;
    /// <summary>
    /// This goes up when cards are laid out with RewardsToShow set, and down when the layout's
    /// upward move finishes. CloseCardOpening refuses to close while it is not zero.
    /// </summary>
    private int RewardsToReveal;
    /// <summary>
    /// Set when any card in the pack is legendary. Update sends its onboarding event once and
    /// clears it.
    /// </summary>
    private bool SSRAwarded;
    private GameObject PackBackgroundEffect;
    private GameObject PackOpenForegroundEffect;
    private GameObject PackOpenBackgroundEffect;

    /// <summary>
    /// Each registered object's active flag is recomputed from its predicate whenever
    /// activation.Update runs.
    /// </summary>
    private ActivationController activation = new ActivationController();

    public StateMachine SM { get { return _SM; } }

	protected override void Awake () {
		base.Awake();
        _SM = GetComponent<StateMachine>();

		// register UI objects to get toggled on and off
		activation.Add (CardOpeningScreens, () => _SM.CurrentState != kState_Inactive, false);
		activation.Add (PackScreen, () => _SM.CurrentState == kState_OpenPack, false);
		activation.Add (CardsScreen, () => (_SM.CurrentState == kState_ShowCards || _SM.CurrentState == kState_CardDetails), false);
		// swipeToReveal and tapToContinue use opposite AllCardsRevealed tests, so in ShowCards
		// exactly one of them is visible.
		activation.Add (swipeToReveal, () => _SM.CurrentState == kState_ShowCards && !AllCardsRevealed (), false);
		activation.Add (tapToContinue, () => _SM.CurrentState == kState_ShowCards && AllCardsRevealed (), false);

		// Visibility is only refreshed while a FrontEnd singleton or a Game instance exists. The
		// same guard repeats in Start, in Update and on each state change.
		if (Singleton<FrontEnd>.Instance || Game.Instance)
			activation.Update();
	}

	// Use this for initialization
	void Start () {
		// Background also stays on while the shop's gacha box is showing a reward, even when this
		// UI is Inactive.
		activation.Add (Background, () => _SM.CurrentState != kState_Inactive || Singleton<ShopUI>.Instance.gachaBoxUI.IsShowingReward(), false);

		if (Singleton<FrontEnd>.Instance || Game.Instance)
			activation.Update();

    }
	
	// Update is called once per frame
	void Update () {
		if (Singleton<FrontEnd>.Instance || Game.Instance)
			activation.Update();

		// This holds on every frame while all cards are face up in ShowCards, so
		// "AllCardsRevealed" is sent each frame. The legendary and bonus blocks below clear their
		// own flags, so they run once.
		if (_SM.CurrentState == kState_ShowCards && AllCardsRevealed())
		{
			Singleton<OnboardingManager>.Instance.SendEvent("AllCardsRevealed");

			if (SSRAwarded)
			{
				Singleton<OnboardingManager>.Instance.SendEvent("FirstLegendaryReceived");
				SSRAwarded = false;
			}

			if (RewardsToShow)
			{
				Singleton<OnboardingManager>.Instance.SendEvent("ShopRewards");

				// CardLayout slides to local (0, 250). When the move finishes, iTween calls
				// BonusItemsRevealed on this object, which lowers RewardsToReveal and lets the
				// background click close the screen.
				iTween.MoveTo(CardLayout.gameObject, iTween.Hash("position", new Vector3(0f, 250f, 0f), "islocal", true, "easetype", iTween.EaseType.easeInOutQuad, "oncomplete", "BonusItemsRevealed", "oncompletetarget", gameObject, "time", 0.55f));
				
				BonusItemsTitle.gameObject.SetActive(true);
				// The title starts at zero scale and springs to full size after a 0.3 second
				// delay.
				BonusItemsTitle.transform.localScale = new Vector3(0f, 0f, 1f);
				iTween.ScaleTo(BonusItemsTitle.gameObject, iTween.Hash("scale", new Vector3(1f,1f,1f), "easetype", iTween.EaseType.spring, "delay", 0.3f, "time", 0.2f));

                // Every reward query is filtered to the "pack_purchase" key, the key the opening
                // purchase files its bonus under.
                Dictionary<Reward.RewardType, int> currencyRewards = ReceivedRewardsManager.Instance.GetRewards(new List<string> { "pack_purchase" });
                Dictionary<Card, int> cardsRewards = ReceivedRewardsManager.Instance.GetCardRewards(new List<string> { "pack_purchase" });
                Dictionary<FeederCard, int> feederCardsRewards = ReceivedRewardsManager.Instance.GetFeederCardRewards(new List<string> { "pack_purchase" });
                Dictionary<CraftingMaterial, int> materialRewards = ReceivedRewardsManager.Instance.GetCraftingMaterialRewards(new List<string> { "pack_purchase" });
                Dictionary<PremiumTimeItem, int> premiumTimeRewards = ReceivedRewardsManager.Instance.GetPremiumTimeRewards(new List<string> { "pack_purchase" });

                // Only the currency, feeder card, material, card and premium time rewards are
                // passed; the other slots get null.
                rewardCollection.Initialise(currencyRewards, null, feederCardsRewards, null, null, materialRewards, cardsRewards, null, null, premiumTimeRewards, true, true, true);
                rewardCollection.Layout();

				rewardCollection.Reveal(RewardAppearTime, PerRewardDelay, RewardAudio, rewardCollection.transform.parent, delegate(){}, 0.3f);

                // The key is cleared after reading, so the same rewards are not shown by a later
                // pack.
                ReceivedRewardsManager.Instance.Clear("pack_purchase");

				if (FragmentsReceived)
				{
					Singleton<OnboardingManager>.Instance.SendEvent("FragmentsIntro1");
				}
				RewardsToShow = false;
				FragmentsReceived = false;
			}
		}
	}


	/// <summary>
	/// Handles each transition reported by the StateMachine. It stops the reveal effects, refreshes
	/// visibility, and then builds either the pack screen or the card layout depending on the
	/// target state.
	/// </summary>
	public void OnStateMachineStateChange( StateMachine.StateChange change )
	{
        // Any move away from ShowCards, including into CardDetails, destroys the pack-open
        // effects.
        if (change.From == kState_ShowCards)
        {
            // Stop visual effects when we are done with the card reveals
            if (PackOpenForegroundEffect)
            {
                Destroy(PackOpenForegroundEffect);
            }
            if (PackOpenBackgroundEffect)
            {
                Destroy(PackOpenBackgroundEffect);
            }
        }

		// Visibility is refreshed at once, so screens match the new state without waiting for the
		// next Update.
		if (Singleton<FrontEnd>.Instance || Game.Instance)
			activation.Update();
	

		Debug.Log( string.Format( "CardOpening [{0}] : {1} > {2}", change.EventTrigger, change.From, change.To ));

		if( change.To == kState_OpenPack )
		{
			Singleton<FrontEnd>.Instance.FlashWhite();
			CreateBackgroundEffect();

            // When the pack carries no sprite of its own, ShopUI's PackSprites array is indexed by
            // the pack's SpriteType.
            CardPackImage.sprite = Pack.sprite.IsNull == true ? Singleton<ShopUI>.Instance.PackSprites[(int)Pack.SpriteType] : Pack.sprite.GetReference();
            // The prompt text depends on whether the pack's object carries a BaseShopPack
            // component.
            if (Pack.gameObject.GetComponent<BaseShopPack>() != null) {
                openPackText.text = "CARD_OPENING_OPEN_CARDS".Localise();
            } else {
                openPackText.text = "CARD_OPENING_OPEN_MATERIALS".Localise();
            }
		}

		// Only the transition from OpenPack builds the layout. Coming back from CardDetails to
		// ShowCards keeps the cards already laid out.
		if( change.To == kState_ShowCards && change.From == kState_OpenPack)
		{
            // This reset happens before the Create* calls below, because each of them adds one.
            CardsToReveal = 0;
            if (RewardsToShow)
            {
                RewardsToReveal++;
            }

            RevealHelper.Clear();

            // reset all of the FX and things ready for next time
            Singleton<FrontEnd>.Instance.FlashWhite();
			ShutdownBackgroundEffect();

            // One legendary card is enough to set the flag.
            foreach (Card card in CardsInPack)
            {
                if (card.IsLegendary())
                {
                    SSRAwarded = true;
                    break;
                }
            }

            List<GameObject> card_objects = new List<GameObject>();

            // The same component check as the prompt text decides between the card path and the
            // materials path.
            if (Pack.gameObject.GetComponent<BaseShopPack>() != null)
            {
                // While normal cards remain, a coin flip picks a normal card or a feeder card; a
                // normal card is taken whenever no feeders are left. Wildcards come only after
                // both other lists are empty. Each list keeps its own order, so 2 cards, 1 feeder
                // and 1 wildcard might come out as card, feeder, card, wildcard.
                while (CardsInPack.Count > 0 || feederCardsInPack.Count > 0 || wildcardsInPack.Count > 0)
                {
                    if (CardsInPack.Count > 0)
                    {
                        if (Random.Range(0, 2) == 0 || feederCardsInPack.Count <= 0)
                        {
                            card_objects.Add(CreateCard(CardsInPack[0]));
                            CardsInPack.RemoveAt(0);
                            continue;
                        }
                    }

                    if (feederCardsInPack.Count > 0)
                    {
                        KeyValuePair<FeederCard, int> feederCardWithCount = feederCardsInPack[0];
                        card_objects.Add(CreateCard(feederCardWithCount.Key, feederCardWithCount.Value));
                        feederCardsInPack.RemoveAt(0);
                    }
                    else
                    {
                        card_objects.Add(CreateCard(wildcardsInPack[0]));
                        wildcardsInPack.RemoveAt(0);
                    }
                }
            }
            else
            {
                // Each material is expanded into one entry per unit, so {A:2, B:1} becomes [A, A,
                // B]. The entries are then drawn at random without replacement.
                List<CraftingMaterial> materials = new List<CraftingMaterial>();
                foreach (var crafting_combo in materialsInPack.Keys)
                {
                    for (int index = 0; index < materialsInPack[crafting_combo]; ++index)
                    {
                        materials.Add(crafting_combo);
                    }
                }

                while (materials.Count > 0)
                {
                    int index = Random.Range(0, materials.Count);

                    card_objects.Add(CreateMaterial(materials[index]));
                    materials.RemoveAt(index);
                }
            }

            // Clicks on the background go to CloseCardOpening, which closes the screen only when
            // its conditions are met.
            RevealHelper.OnClickBG = CloseCardOpening;

			// Layout effect
            RectTransform card_layout = CardLayout.transform as RectTransform;
            // The spread grows with the item count: 5 items give a sprawl of 1 and 10 give 2. The
            // total width is the layout width minus 400, times the sprawl.
            float sprawl = card_objects.Count / 5f;
			float card_width = card_layout.rect.width - 400f;
			float total_card_width = card_width * sprawl;
            
			card_layout.localPosition = Vector3.zero;

			for( int index = 0; index < card_objects.Count; ++index )
			{
                // Card and container are zeroed first, so each tween fans out from the centre.
                card_objects[index].transform.localPosition = Vector3.zero;

				// Each object returned by a Create* call sits under its own CardContainer, so the
				// container is what moves and tilts.
				GameObject card_parent = card_objects[index].transform.parent.gameObject;
				card_parent.transform.localPosition = Vector3.zero;

				// frac runs from -0.5 to 0.5; with 5 items it is -0.5, -0.25, 0, 0.25 and 0.5. y
				// is cos(frac·π) − 0.5, which is 0.5 at the centre and −0.5 at the ends. With
				// ArcHeight 200 and 5 items the middle card rises to 100 and the ends drop to
				// -100. A single card gets frac -0.5 and lands at x 0, y −20.
				float frac = card_objects.Count != 1 ? (float)index / ((float)card_objects.Count - 1) : 0f;
				frac -= 0.5f;

				float x = card_objects.Count != 1 ? frac * total_card_width : 0f;
				float y = Mathf.Cos(frac * Mathf.PI) - 0.5f;

				iTween.MoveTo(card_parent, iTween.Hash("position", new Vector3(x, y * ArcHeight * sprawl, 0f), "islocal", true, "easetype", iTween.EaseType.easeInOutQuad, "time", PackSpreadTime));

				float rot = card_objects.Count != 1 ? MaxArcAngle * frac : 0f;
				card_parent.transform.localRotation = Quaternion.Euler(0f, 0f, rot);
			}
			// Both pack-open effects are optional. The foreground one goes under this object and
			// the background one under Background.
			if (PackOpenForegroundEffectPrefab)
			{
                PackOpenForegroundEffect = Instantiate(PackOpenForegroundEffectPrefab);
                PackOpenForegroundEffect.transform.SetParent(transform, false);
			}

            if (PackOpenBackgroundEffectPrefab)
            {
                PackOpenBackgroundEffect = Instantiate(PackOpenBackgroundEffectPrefab);
                PackOpenBackgroundEffect.transform.SetParent(Background.transform, false);
            }

			Singleton<OnboardingManager>.Instance.SendEvent("PackOpened");
		}
        // Transitions reported with an empty From are skipped, so the close event is only sent
        // when a named state is left.
        if (change.To == kState_Inactive && change.From != string.Empty)
        {
            Singleton<OnboardingManager>.Instance.SendEvent("CardOpeningUIClosed");
        }

	}


    /// <summary>
    /// The effect is parented under Background with worldPositionStays false, so it takes the
    /// background's local frame.
    /// </summary>
    private void CreateBackgroundEffect()
    {
		PackBackgroundEffect = Instantiate( PackBackgroundEffectPrefab );
		PackBackgroundEffect.transform.SetParent( Background.transform, false );
    }


    /// <summary>
    /// The effect's ParticleSystemAutoDestroy, if it has one, gets ShutDown before the object
    /// itself is destroyed.
    /// </summary>
    private void ShutdownBackgroundEffect()
    {
        if (PackBackgroundEffect)
        {
            ParticleSystemAutoDestroy autoDestroy = PackBackgroundEffect.GetComponent<ParticleSystemAutoDestroy>();
            if (autoDestroy)
            {
                autoDestroy.ShutDown();
            }
            Destroy(PackBackgroundEffect);
        }
    }
    #region "public method to show card opening UI"

    /// <summary>
    /// Clears the bonus flags, the reward list, the title and the old layout before storing the new
    /// contents. A caller that wants bonus rewards shown must set RewardsToShow after this call, or
    /// it is reset here.
    /// </summary>
    public void OpenMaterials(BaseShopPack pack, Dictionary<CraftingMaterial, int> materials)
    {        
        RewardsToShow = false;
        FragmentsReceived = false;
        rewardCollection.Clear();
        BonusItemsTitle.gameObject.SetActive(false);
        foreach (Transform obj in CardLayout.transform)
        {
            // Unity's Destroy takes effect at the end of the frame, so destroying children while
            // looping over them is fine here.
            Destroy(obj.gameObject);
        }        


        materialsInPack = materials;
        Pack = pack;
        _SM.SendEvent("Activate");
    }

    public void OpenCards(BaseShopPack pack, List<Card> cards, List<KeyValuePair<FeederCard, int>> feeder_cards, List<Wildcard> wildcards)
    {        
        RewardsToShow = false;
        FragmentsReceived = false;
        rewardCollection.Clear();
        BonusItemsTitle.gameObject.SetActive(false);

        foreach (Transform obj in CardLayout.transform)
        {
            Destroy(obj.gameObject);
        }

        // The lists are kept by reference and are emptied later, during the layout step.
        CardsInPack = cards;
        feederCardsInPack = feeder_cards;
        wildcardsInPack = wildcards;
        Pack = pack;
        _SM.SendEvent("Activate");
    }

    #endregion

    /// <summary>
    /// ParticleSystemScale is given the parent and the grandparent as influencers. The parent
    /// passed in must therefore have a parent of its own; every caller here passes an object inside
    /// a CardContainer.
    /// </summary>
    private void CreateForegroundEffect(GameObject parent, GameObject effect_prefab)
    {
		GameObject effect = Instantiate(effect_prefab);
		effect.transform.SetParent(parent.transform, false);
		ParticleSystemScale scale = effect.AddComponent<ParticleSystemScale>();
		scale.AddInfluencer(parent.transform);
		scale.AddInfluencer(parent.transform.parent.transform);
    }

    /// <summary>
    /// Builds a face-down material: turned 180 degrees about Y, front canvas hidden and back shown.
    /// It is registered with RevealHelper with a flip action and an info message box as the third
    /// argument.
    /// </summary>
    private GameObject CreateMaterial(CraftingMaterial material)
    {
        CardsToReveal++;
		GameObject new_card = Instantiate( materialPrefab );

        GameObject card_container = new GameObject("CardContainer");
        new_card.transform.SetParent(card_container.transform, false);
        card_container.transform.SetParent(CardLayout.transform, false);

		CraftingMaterialButton mat_button = new_card.GetComponent<CraftingMaterialButton>();
        mat_button.Material = material;
        System.Action doubleClickAction = () =>
        {
            string line1 = string.Empty;
            string line2 = string.Empty;

            // Material types not listed here leave both lines empty, so the message is just a line
            // break.
            switch (material.materialType)
            {
                case CraftingMaterial.MaterialType.HeroCrystal:
                    line1 = "INVENTORY_HERO_CRYSTAL".Localise();
                    line2 = "INVENTORY_HERO_CRYSTAL_USE".Localise();
                    break;
                case CraftingMaterial.MaterialType.HeroRune:
                    line1 = "INVENTORY_HERO_RUNE".Localise();
                    line2 = "INVENTORY_HERO_RUNE_USE".Localise();
                    break;
                case CraftingMaterial.MaterialType.EvolutionMaterial:
                    line1 = "INVENTORY_EVO_MATERIAL".Localise();
                    line2 = "INVENTORY_EVO_MATERIAL_USE".Localise();
                    break;
            }
            string description = string.Format("{0}\n{1}", line1, line2);
            Singleton<MessageBoxManager>.Instance.Enqueue(description, true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
        };

        new_card.transform.localRotation = Quaternion.AngleAxis(180, Vector3.up);
        mat_button.FrontCanvas.alpha = 0f;
        mat_button.Back.SetActive(true);
        RevealHelper.AddItem(new_card.transform as RectTransform, () => FlipCard(mat_button), doubleClickAction);

		return new_card;
    }

    /// <summary>
    /// Stacks quantity copies of the feeder card, each shifted diagonally. For quantity 3 the lerp
    /// is 0, 0.5 and 1, giving offsets (0,0), (20,-20) and (40,-40). quantity must be at least 1,
    /// because cards[0] is read after the loop. Only the first copy is registered, so a stack
    /// counts as one reveal.
    /// </summary>
    private GameObject CreateCard(FeederCard card, int quantity = 1)
    {
        CardsToReveal++;

        GameObject card_container = new GameObject("CardContainer");
        card_container.transform.SetParent(CardLayout.transform, false);

        List<FeederCardButton> cards = new List<FeederCardButton>();

        float offset = 40f;
        for (int index = 0; index < quantity; ++index)
        {
            float lerp = quantity != 1 ? (float)index / ((float)quantity - 1) : 0f;

            GameObject card_prefab_container = (GameObject)Instantiate(Singleton<Globals>.Instance.feederCardPrefab);
            GameObject card_prefab = (GameObject)Instantiate(card.gameObject);
            card_prefab.transform.SetParent(card_prefab_container.transform);
            card_prefab_container.transform.SetParent(card_container.transform, false);

            card_prefab_container.transform.localPosition = Vector3.Lerp(Vector3.zero, new Vector3(offset, -offset, 0f), lerp);

            FeederCardButton card_button = card_prefab_container.GetComponent<FeederCardButton>();
            card_button.Card = card_prefab.GetComponent<FeederCard>();            
            card_button.GetComponent<Button>().onClick.RemoveAllListeners();
            
            card_prefab_container.transform.localRotation = Quaternion.AngleAxis(180, Vector3.up);
            card_button.FrontCanvas.alpha = 0f;
            card_button.Back.SetActive(true);

            cards.Add(card_button);
        }

        // Flipping the stack fully flips the first copy, with its counter change and effects. The
        // other copies only rotate face up.
        RevealHelper.AddItem(cards[0].transform as RectTransform, () =>
        {
            for(int i = 0; i < cards.Count; i++)
            {
                if (i == 0)
                {
                    FlipCard(cards[i]);
                }
                else
                {
                    cards[i].RotateTo(0f);
                }
            }
        }, ShowFeederCardDetails);

        return cards[0].gameObject;
    }

    /// <summary>
    /// Clones the card inside the shared card prefab, switches off its CardEffectBase children and
    /// hides the front through MasterGroup. The double-click action opens the card details.
    /// </summary>
    private GameObject CreateCard( Card card )
	{
        CardsToReveal++;

        GameObject new_card = (GameObject)Instantiate(Singleton<Globals>.Instance.cardPrefab);

        GameObject card_prefab = (GameObject)Instantiate(card.gameObject);		
		card_prefab.transform.SetParent( new_card.transform );

		Card card_component = card_prefab.GetComponent<Card>();

        CardEffectBase[] effects = card_prefab.GetComponentsInChildren<CardEffectBase>();
        foreach (CardEffectBase effect in effects)
        {
            effect.gameObject.SetActive(false);
        }

        GameObject card_container = new GameObject("CardContainer");
        new_card.transform.SetParent(card_container.transform, false);
        card_container.transform.SetParent(CardLayout.transform, false);

        new_card.transform.localRotation = Quaternion.AngleAxis(180, Vector3.up);

        CardButton card_button = new_card.GetComponent<CardButton>();
        card_button.SetCard( card_component );
        
        card_button.GetComponent<Button>().onClick.RemoveAllListeners();

        card_button.MasterGroup.alpha = 0f;
        card_button.Back.SetActive(true);

        RevealHelper.AddItem(new_card.transform as RectTransform, () => FlipCard(card_button), () => ShowCardDetails( card_component ) );

        return new_card;
    }

    /// <summary>
    /// Clones the wildcard into the wildcard prefab and hides the quantity display. Only the
    /// WildcardButton found inside is turned face down. Its double-click action does nothing.
    /// </summary>
    private GameObject CreateCard(Wildcard card)
    {
        CardsToReveal++;

        GameObject card_prefab_container = (GameObject)Instantiate(Singleton<Globals>.Instance.wildcardPrefab);

        GameObject card_prefab = (GameObject)Instantiate(card.gameObject);
        card_prefab.transform.SetParent(card_prefab_container.transform);

        RewardUI stackCount = card_prefab_container.GetComponent<RewardUI>();
        stackCount.SetQuantityActive(false);

        Wildcard card_component = card_prefab.GetComponent<Wildcard>();
        
        
        GameObject card_container = new GameObject("CardContainer");
        card_prefab_container.transform.SetParent(card_container.transform, false);
        card_container.transform.SetParent(CardLayout.transform, false);

        WildcardButton wc_button = card_prefab_container.GetComponentInChildren<WildcardButton>();

        wc_button.transform.localRotation = Quaternion.AngleAxis(180, Vector3.up);
        wc_button.Card = card_component;

        wc_button.GetComponent<Button>().onClick.RemoveAllListeners();


        RevealHelper.AddItem(card_prefab_container.transform as RectTransform, () => FlipCard(wc_button), () => { });

        return card_prefab_container;
    }

    /// <summary>
    /// An action card flip is the only flip that sends an onboarding event and scales the card up.
    /// All four flip variants lower CardsToReveal and add the flip effect.
    /// </summary>
    private void FlipCard( CardButton card_button )
    {
        Singleton<OnboardingManager>.Instance.SendEvent( "ActionCardOpened" );

        CardsToReveal--;

        card_button.RotateTo( 0f, 0f, false );
        
        iTween.ScaleTo( card_button.gameObject, iTween.Hash( "scale", Vector3.one * ActionCardScale, "time", 0.5f, "easetype", iTween.EaseType.spring ) );
		
		CreateForegroundEffect( card_button.gameObject, Singleton<Globals>.Instance.cardFlipEffect );

		// The rarity enum value indexes RarityGlowPrefabs, so every rarity value must be within
		// the array; a null entry means no glow.
		if (RarityGlowPrefabs [(int)card_button.Card.CardRarity])
		{
			CreateForegroundEffect( card_button.gameObject, RarityGlowPrefabs[(int)card_button.Card.CardRarity] );
		}
	}

    /// <summary>
    /// Flipping a feeder card follows the action card flip without the event or the scale-up, and
    /// takes its glow from FeederRarity.
    /// </summary>
    private void FlipCard(FeederCardButton card_button)
    {
        CardsToReveal--;

        card_button.RotateTo(0f);

        CreateForegroundEffect(card_button.gameObject, Singleton<Globals>.Instance.cardFlipEffect);

        if (RarityGlowPrefabs[(int)card_button.Card.FeederRarity])
        {
            CreateForegroundEffect(card_button.gameObject, RarityGlowPrefabs[(int)card_button.Card.FeederRarity]);
        }
    }

    /// <summary>
    /// Flipping a material takes its glow from the material's rarity.
    /// </summary>
    private void FlipCard(CraftingMaterialButton mat_button)
    {
        CardsToReveal--;

        mat_button.RotateTo(0f);

        CreateForegroundEffect(mat_button.gameObject, Singleton<Globals>.Instance.cardFlipEffect);

        if (RarityGlowPrefabs[(int)mat_button.Material.rarity])
        {
            CreateForegroundEffect(mat_button.gameObject, RarityGlowPrefabs[(int)mat_button.Material.rarity]);
        }
    }

    /// <summary>
    /// Flipping a wildcard takes its glow from the wildcard's rarity.
    /// </summary>
    private void FlipCard(WildcardButton card_button)
    {
        CardsToReveal--;

        card_button.RotateTo(0f);

        CreateForegroundEffect(card_button.gameObject, Singleton<Globals>.Instance.cardFlipEffect);

        if (RarityGlowPrefabs[(int)card_button.Card.rarity])
        {
            CreateForegroundEffect(card_button.gameObject, RarityGlowPrefabs[(int)card_button.Card.rarity]);
        }
    }


    /// <summary>
    /// iTween calls this by name as the oncomplete of the CardLayout move in Update.
    /// </summary>
    private void BonusItemsRevealed()
    {
        RewardsToReveal -= 1;
    }

    /// <summary>
    /// Deactivates only in ShowCards, once every card is face up and no bonus move is pending; any
    /// other background click is ignored.
    /// </summary>
    private void CloseCardOpening()
	{
		if( _SM.CurrentState == kState_ShowCards && AllCardsRevealed() )
		{
            if (RewardsToReveal == 0)
            {
                _SM.SendEvent("Deactivate");
            }
        }
	}


	/// <summary>
	/// Switches to the Details state and opens a details window in CardPackOpening mode. Its
	/// button, its tapToContinue and its onClose each send "CloseDetails" and destroy the window.
	/// </summary>
	private void ShowCardDetails( Card card )
	{
		_SM.SendEvent( "Details" );

        GameObject go = Instantiate(Singleton<Globals>.Instance.cardDetailsWindow);
		go.transform.SetParent(CardsScreen.transform, false);
		go.GetComponent<CardDetails>().detailsElements.mode = CardDetailsSharedElements.Mode.CardPackOpening;

		CardDetails card_details = go.GetComponent<CardDetails>();

		card_details.Card = card;

		go.GetComponent<Button>().onClick.AddListener(() =>
													  {
		                                                      _SM.SendEvent( "CloseDetails" );
		                                                      Destroy( go );
		                                                  }
		                                 );
		
		go.GetComponent<CardDetails>().tapToContinue.onClick.AddListener(() =>
		                                                                 {
		                                                                     _SM.SendEvent( "CloseDetails" ); 
		                                                                     Destroy( go );
		                                                                 }
		                                                );

		Singleton<ButtonInputManager>.Instance.AddUIToClose(go.GetComponent<CardDetails>());
		go.GetComponent<CardDetails>().onClose = () =>
		                                           {
			                                           _SM.SendEvent( "CloseDetails" ); 
			                                           Destroy( go );
		                                           };
		
		
		// The window is first parented under CardsScreen and then moved to FrontEnd's
		// OverlayCanvas, where it stays.
		go.transform.SetParent( Singleton<FrontEnd>.Instance.OverlayCanvas.transform, false );
    }

    /// <summary>
    /// Every feeder card shows the same text, whichever card was clicked.
    /// </summary>
    private void ShowFeederCardDetails()
    {
        Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("{0}\n{1}", "INVENTORY_FEEDER_CARD".Localise(), "INVENTORY_FEEDER_CARD_USE".Localise()), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
    }
   
    private bool AllCardsRevealed()
    {
        return ( CardsToReveal <= 0 );
    }

    /// <summary>
    /// This is a static check that stays false when no instance exists, so callers need no null
    /// test.
    /// </summary>
    public static bool IsActive()
    {
        return Singleton<CardOpeningUI>.Instance != null && Singleton<CardOpeningUI>.Instance.IsInstanceActive();
    }

    private bool IsInstanceActive()
    {
        return ( _SM.CurrentState != kState_Inactive );
    }
}
