/*
 * Presents one Card as a UI button: it streams the card's icon art on demand while the object is
 * enabled, fades the card face in once the art is showing, and builds frame sprites, tints, value
 * or buff text, status icons and particle effects from the card's data. SetCard binds a card,
 * marks the art for loading and calls UpdateAppearance, which calls SetCardGraphics for the
 * element and rarity sprites. Update advances cardImageLoadingState from Loading to Loaded, runs
 * the post-load fade and hides drag-sensitive particles. OnEnable, OnDisable and OnDestroy move
 * the same state so the art is released one frame after disabling unless the button is re-enabled
 * first. LateUpdate eases desaturation, hides the face while the card is turned away and toggles
 * the new-card badge.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

[AdvancedInspector.AdvancedInspector(InspectDefaultItems=true)]
public partial class CardButton : MonoBehaviour, IOnDemandDisplayStatus
{
    /// <summary>
    /// Progress of the card art, which is streamed in on demand while the button is enabled.
    /// </summary>
    public enum LoadingState
    {
        /// <summary>
        /// Transitions: Unloaded becomes Loading on enable or SetCard, Loading becomes Loaded in
        /// the next Update that has a Card, Loaded becomes Unloading on disable, and Unloading
        /// becomes Unloaded at the end of that frame, or returns to Loaded if the button is
        /// re-enabled first.
        /// </summary>
        Unloaded,
        Loading,
        Loaded,
        Unloading
    }

    /// <summary>
    /// Named particle effects the card can show, e.g. "Buffed", "Debuffed", "Targeted".
    /// </summary>
    [System.Serializable]
    public class ParticleDictionary : AdvancedInspector.UDictionary<string, CardParticleItem>
    {
    }

    /// <summary>
    /// Assigning this directly skips what SetCard does: the card's back-reference, the load request
    /// and the appearance rebuild.
    /// </summary>
    public Card Card { get; set; }

    public CanvasGroup MasterGroup;
    public CanvasGroup LevelAndXPGroup;
    public CanvasGroup CardValueGroup;
    public CanvasGroup BuffGroup;
    public GameObject Front;
    public GameObject Back;
    public GameObject levelAndXP;
    public GameObject StatusIcons;
    public GameObject Corners;
    public GameObject AlertContainer;
    public GameObject AlertBadge;
    public GameObject quantity;
    public GameObject selected;
    public GameObject note;
    public Button removeButton;
    public Transform ParticlePos;

    public Image Icon;
    public Image Base;
    public Image Shadow;
    public Image CardBorder;
    public Image IconBorder;
    public Image ElementBorder;
    public Image Element;
    public Image Banner;
    public Image BannerBG;
    public Image BannerBGBrag;
    public Image BragEmblem;
    public Image InfoBG;
    public Image Tip;
    public Image TopTip;
    public Image SSRBorder;
    public Image CornerTL;
    public Image CornerTR;
    public Image CornerBL;
    public Image CornerBR;
    public Image StarBase;
    public Image SpeedBorder;
    public Image RarityIcon;
    public Image RarityIconBG;
    public Image TypeIcon;
    public Image BuffDirection;
    public Image RequiresHeroIcon;
    public Image experienceBar;

    public TMPro.TextMeshProUGUI Title;
    public TMPro.TextMeshProUGUI ValueText;
    public TMPro.TextMeshProUGUI SpeedText;
    public TMPro.TextMeshProUGUI BuffText;
    public TMPro.TextMeshProUGUI levelText;
    public TMPro.TextMeshProUGUI noteText;

    public Color DefaultValueColor = Color.white;
    public Color BuffedValueColor = Color.green;
    public Color DebuffedValueColor = Color.red;

    public GameObject StatusIconPrefab;
    public GameObject PerkIconPrefab;
    public GameObject PerkHighlight;
    public ParticleDictionary Particles = new ParticleDictionary();
    public AudioClip PickUpSound;
    public AudioClip DropSound;

    /// <summary>
    /// Greys the card out (e.g. not selectable), fading toward DesaturateAmount.
    /// </summary>
    public bool Desaturate;
    /// <summary>
    /// Target level that LateUpdate eases the desaturation helper toward while Desaturate is set or
    /// the Button is not interactable; otherwise it eases back to 0.
    /// </summary>
    public float DesaturateAmount = 1f;

    /// <summary>
    /// Built once in Awake from Particles' values, so Update can walk the effects by index each
    /// frame; entries added to Particles after Awake are not in it.
    /// </summary>
    List<CardParticleItem> ParticlesFastList;
    LoadingState cardImageLoadingState = LoadingState.Unloaded;
    /// <summary>
    /// Set by SetFaceDownUntilLoaded; Update clears it and flips the card to 0 degrees on the first
    /// frame the icon's alpha reaches 0.5.
    /// </summary>
    bool FaceDownUntilLoaded;

    /// <summary>
    /// Multiplies PostLoadFader to give MasterGroup's alpha, e.g. 0.6 with a finished fade gives
    /// alpha 0.6; Awake sets it to 1.
    /// </summary>
    public float DesiredCardAlpha { get; set; }

    /// <summary>
    /// Runs from 0 to 1; Update resets it to 0 on every frame the icon's alpha is under 0.5, so the
    /// face fade only begins once the icon is at least half opaque.
    /// </summary>
    float PostLoadFader { get; set; }

    public UIDesaturate DesaturationHelper { get; set; }

    /// <summary>
    /// This class only ever sets it, to true, when a "Targeted" or "TargetedFriendly" effect is
    /// spawned.
    /// </summary>
    public bool WantsToShowDeckEffect { get; set; }

    public bool DisableDrag { get; set; }

    public Button Button { get; set; }

	/// <summary>
	/// Adds a UIDesaturate when none is attached, because Update and LoadCardImageAndSetSprite call
	/// DesaturationHelper without a null check; the face then starts fully hidden with a
	/// transparent icon.
	/// </summary>
	void Awake ()
	{
        DesaturationHelper = GetComponent<UIDesaturate>();
        if(DesaturationHelper == null)
        {
            DesaturationHelper = gameObject.AddComponent<UIDesaturate>();
        }

        // Must run before any effect is created, since Update later reads Instance through these
        // list entries.
        ParticlesFastList = Particles.Values.ToList();

        Button = GetComponent<Button>();

        Icon.sprite = null;
        Icon.color = new Color(1, 1, 1, 0);
        MasterGroup.alpha = 0;
        if (LevelAndXPGroup)
        {
            LevelAndXPGroup.alpha = MasterGroup.alpha;
        }
        DesiredCardAlpha = 1;

        PostLoadFader = 0;

        if (RequiresHeroIcon)
        {
            RequiresHeroIcon.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Re-enabling while Unloading returns straight to Loaded; the pending UnloadCardImageNextFrame
    /// then finds the state changed and keeps the art.
    /// </summary>
    void OnEnable()
    {
        if (cardImageLoadingState == LoadingState.Unloaded)
        {
            cardImageLoadingState = LoadingState.Loading;
        }
        else if (cardImageLoadingState == LoadingState.Unloading)
        {
            cardImageLoadingState = LoadingState.Loaded;
        }
    }

    /// <summary>
    /// Art that was only requested drops back to Unloaded with nothing to release; loaded art is
    /// released through a coroutine on the Session, because a disabled object cannot start its own
    /// coroutines. With no Session instance the state stays Unloading.
    /// </summary>
    void OnDisable()
    {
        if (cardImageLoadingState == LoadingState.Loading)
        {
            cardImageLoadingState = LoadingState.Unloaded;
        }
        else if (cardImageLoadingState == LoadingState.Loaded)
        {
            cardImageLoadingState = LoadingState.Unloading;

            if (Singleton<Session>.Instance != null)
            {
                Singleton<Session>.Instance.StartCoroutine(UnloadCardImageNextFrame());
            }
        }
    }

    System.Collections.IEnumerator UnloadCardImageNextFrame()
    {
        // Waiting until the frame ends lets a disable and re-enable in the same frame cancel the
        // unload through the state check below.
        yield return new WaitForEndOfFrame();

        if (Card != null && cardImageLoadingState == LoadingState.Unloading)
        {
            if (!Card.OnDemandIconImage.IsNull)
            {
                Card.OnDemandIconImage.Unload();
            }
            cardImageLoadingState = LoadingState.Unloaded;

            // Puts the button back into its Awake look, so the next load fades in from nothing.
            Icon.sprite = null;
            Icon.color = new Color(1, 1, 1, 0);
            MasterGroup.alpha = 0;
            if (LevelAndXPGroup)
            {
                LevelAndXPGroup.alpha = MasterGroup.alpha;
            }
            PostLoadFader = 0;
        }
    }

    /// <summary>
    /// Reads MasterGroup's alpha, which LateUpdate forces to 0 while the back is showing and Update
    /// raises during the fade.
    /// </summary>
    public bool IsFaceUp
    {
        get
        {
            return MasterGroup.alpha > 0;
        }
    }

    /// <summary>
    /// True only once the art is marked Loaded and the fade has reached 1, i.e. the face is fully
    /// shown.
    /// </summary>
    public bool isReadyToDisplay
    {
        get
        {
            return cardImageLoadingState == LoadingState.Loaded && PostLoadFader >= 1;
        }
    }

    public ICardFeeder Feeder
    {
        get
        {
            return Card;
        }
    }


    /// <summary>
    /// Picks sprites by casting element and rarity to int and indexing CardManager's tables, so
    /// those tables must follow the enum order. Card.Brag is read without a check, so a card must
    /// be bound before this runs.
    /// </summary>
    public void SetCardGraphics(Card.ECardElement element, Card.ECardRarity rarity)
    {
        bool has_element = element != Card.ECardElement.Neutral;

        CardManager.CardGraphics g = Singleton<CardManager>.Instance.ElementSprites[(int)element].CardGraphics;
        if (g != null)
        {
            if (SpeedBorder && Card)
            {
                var sp = g.SpeedBorder[(int)Card.archetypeClass];
                if (sp)
                {
                    SpeedBorder.sprite = sp;
                }
            }

            // The element border needs a non-neutral element and a rarity other than SSRare; the
            // element icon needs only the non-neutral element.
            ElementBorder.gameObject.SetActive(has_element && rarity != Card.ECardRarity.SSRare);
            Element.gameObject.SetActive(has_element);
            if (has_element)
            {
                if (ElementBorder)
                {
                    ElementBorder.sprite = g.RarityGraphics[(int)rarity].ElementBorder;
                }
                if (Element)
                {
                    Element.sprite = Singleton<CardManager>.Instance.ElementSprites[(int)element].ElementIcon;
                }
            }

            if (Banner)
            {
                Banner.sprite = g.Banner;
            }

            if (BragEmblem)
            {
                BragEmblem.sprite = Singleton<CardManager>.Instance.ElementSprites[(int)element].BragEmblem;
                BragEmblem.gameObject.SetActive(Card.Brag);
            }

            if (InfoBG)
            {
                InfoBG.sprite = g.InfoBG;
                InfoBG.gameObject.SetActive(rarity != Card.ECardRarity.SSRare);
            }

            if (Tip)
            {
                Tip.sprite = g.Tip;
            }
            if (TopTip)
            {
                TopTip.sprite = g.Tip;
            }
            if (SSRBorder)
            {
                SSRBorder.sprite = g.SSRBorder;
                SSRBorder.gameObject.SetActive(rarity == Card.ECardRarity.SSRare);
            }

            if (CornerTL && CornerTR && CornerBL && CornerBR)
            {
                // One shared corner sprite for all four corners, set only when every corner Image
                // is assigned.
                CornerTL.sprite = CornerTR.sprite = CornerBL.sprite = CornerBR.sprite = g.Corner;
            }
        }

        CardManager.CardBorderComponents b = Singleton<CardManager>.Instance.CardRarityGraphics[(int)rarity];
        if (b != null)
        {
            // Corners and both tips are shown only for SuperRare, although the tip sprites above
            // are assigned for every rarity.
            Corners.SetActive(rarity == Card.ECardRarity.SuperRare);
            Tip.gameObject.SetActive(rarity == Card.ECardRarity.SuperRare);
            if (TopTip)
            {
                TopTip.gameObject.SetActive(rarity == Card.ECardRarity.SuperRare);
            }

            // A border is hidden whenever the rarity entry has no sprite for it.
            IconBorder.gameObject.SetActive(b.IconBorder != null);
            CardBorder.gameObject.SetActive(b.CardBorder != null);

            if (Shadow)
            {
                Shadow.sprite = b.Shadow;
                Shadow.gameObject.SetActive(rarity != Card.ECardRarity.SSRare);
            }
            if (Base)
            {
                Base.sprite = b.Base;
                Base.gameObject.SetActive(rarity != Card.ECardRarity.SSRare);
            }
            if (CardBorder && b.CardBorder)
            {
                CardBorder.sprite = b.CardBorder;
            }
            if (IconBorder && b.IconBorder)
            {
                IconBorder.sprite = b.IconBorder;
            }
        }

        if (Card.Brag)
        {
            BannerBG.gameObject.SetActive(false);
            BannerBGBrag.gameObject.SetActive(true);
        }
        else
        {
            BannerBG.gameObject.SetActive(true);
            BannerBGBrag.gameObject.SetActive(false);
        }
        if (g != null)
        {
            // Tints come from the element's per-rarity entry, so the same rarity can be tinted
            // differently per element.
            CardManager.CardRarityStuff r = g.RarityGraphics[(int)rarity];
            Base.color = r.BaseTint;
            BannerBG.color = r.BannerBGTint;
            BannerBGBrag.color = r.BannerBGTint;
            CardBorder.color = r.BorderTint;
            IconBorder.color = r.CardBorderTint;
            StarBase.color = r.StarBaseTint;
            ElementBorder.color = r.ElementBGTint;
        }

        // Records the tints just applied as the colours the desaturation helper restores when
        // saturation returns. BannerBGBrag is given BannerBG's colour, which matches its own
        // whenever the tint block above ran.
        if(DesaturationHelper)
        {
            DesaturationHelper.SetDefaultColor(Base, Base.color);
            DesaturationHelper.SetDefaultColor(BannerBG, BannerBG.color);
            DesaturationHelper.SetDefaultColor(BannerBGBrag, BannerBG.color);
            DesaturationHelper.SetDefaultColor(CardBorder, CardBorder.color);
            DesaturationHelper.SetDefaultColor(IconBorder, IconBorder.color);
            DesaturationHelper.SetDefaultColor(StarBase, StarBase.color);
            DesaturationHelper.SetDefaultColor(ElementBorder, ElementBorder.color);
        }

        if(Card)
        {
            // Pip sprite is filledIcons[EvolutionLevel - 1], e.g. level 3 uses index 2 and needs
            // at least 3 entries; level 0 hides the pip. If the list is shorter than the level,
            // neither image is touched.
            if (RarityIcon && RarityIconBG && Singleton<CardManager>.Instance.rarityIcons[(int)rarity].filledIcons.Count >= Card.EvolutionLevel)
            {
                if (Card.EvolutionLevel > 0)
                {
                    RarityIcon.gameObject.SetActive(true);
                    RarityIcon.sprite = Singleton<CardManager>.Instance.rarityIcons[(int)rarity].filledIcons[Card.EvolutionLevel - 1];
                }
                else
                {
                    RarityIcon.gameObject.SetActive(false);
                }
                RarityIconBG.sprite = Singleton<CardManager>.Instance.rarityIcons[(int)rarity].bgIcon;
            }
        }
        else
        {
            // Without a card only the empty pip background is shown.
            RarityIcon.gameObject.SetActive(false);
            RarityIconBG.sprite = Singleton<CardManager>.Instance.rarityIcons[(int)rarity].bgIcon;
        }
    }
    
    /// <summary>
    /// Rebuilds every data-driven part of the face from Card. Returns at once when the object
    /// itself is inactive unless force is set; with no Card only the desaturation defaults are
    /// refreshed.
    /// </summary>
    [AdvancedInspector.Inspect]
	public void UpdateAppearance(bool particles = true, bool force = false)
	{
        if (!gameObject.activeSelf && !force)
        {
            return;
        }
        if (Card)
        {
            // Passing particles as false removes the "Maxed" effect at once instead of letting it
            // fade out.
            if (!particles && Particles.ContainsKey("Maxed"))
            {
                ShutdownParticleEffect("Maxed", true);
            }

            if (levelText != null)
            {
                // Level is stored from 0, so Level 0 displays as "1".
                levelText.text = string.Format("{0}", Card.Level + 1);
            }

            if (experienceBar != null)
            {
                if (Card.CanLevelUp)
                {
                    // Fill is the fraction of the way to the next level, e.g. 30 of 120 experience
                    // gives 0.25; a card that cannot level shows a full bar.
                    experienceBar.fillAmount = (float)Card.Experience / (float)Card.GetExperienceToNextLevel();
                }
                else
                {
                    experienceBar.fillAmount = 1;
                }
            }

            Card.UpdateBuffs();
            SetCardGraphics(Card.CardElement, Card.CardRarity);

            // Skipped while ShowPerked has locked the icons, since rebuilding would destroy the
            // particle systems it activated. Unity defers Destroy to the end of the frame, so the
            // children can be destroyed while iterating them.
            if(StatusIcons && !LockedPerkIcons)
            {
                foreach (Transform t in StatusIcons.transform) // destroy old icons
                {
                    Destroy(t.gameObject);
                }
                List<Sprite> icons = Card.GetStatusIcons();
                foreach(Sprite spr in icons)
                {
                    GameObject o = Instantiate(StatusIconPrefab);
                    o.transform.SetParent(StatusIcons.transform, false);
                    Image im = o.GetComponent<Image>();
                    if(im && spr)
                    {
                        im.sprite = spr;
                    } 
                }

                // "perked up" icon cooked up from another prefab out of convenience
                Sprite perked = Card.GetPerkIcon();
                if(perked)
                {
                    GameObject o = Instantiate(PerkIconPrefab);
                    o.transform.SetParent(StatusIcons.transform, false);
                    Image im = o.GetComponent<Image>();
                    if(im)
                    {
                        im.sprite = perked;
                    }
                }
            }
            
            if (Title)
            {
                Title.text = Card.Title.Localise();
            }

            if (SpeedText)
            {
                // Fewer notches than the base count are shown green and more are shown red; the
                // colour is then blended halfway to white, so green becomes (0.5, 1, 0.5). The
                // colour reaches the text only through the desaturation helper.
                int notches = Card.GetChargeNotches();
                int base_notches = notches;

                if(Card && Card.Owner)
                {
                    notches = Card.Owner.GetModifiedNotches(notches, Card);
                }

                SpeedText.text = notches.ToString();
                Color col = Color.white;
                if(notches < base_notches)
                {
                    col = Color.green;
                }
                else if(notches > base_notches)
                {
                    col = Color.red;
                }
                else
                {
                    col = Color.white;
                }
                col = Color.Lerp(Color.white, col, 0.5f);

                if (DesaturationHelper)
                {
                    DesaturationHelper.SetDefaultColor(SpeedText, col);
                }
            }

            int base_value = 0;
            int modified_value = 0;
            bool is_percentage = false;

            // Fills the unmodified and the buffed or debuffed value, and whether they are
            // percentages.
            Card.GetValue(ref base_value, ref modified_value, ref is_percentage);

            Color value_base_col = DefaultValueColor;

            // The buffed effect and colour are skipped while this button is the card open in the
            // upgrade UI; the debuff check below applies everywhere and, coming later, sets the
            // colour when the value is lowered.
            if(!(Singleton<CardManagement>.Instance && Singleton<CardManagement>.Instance.upgradeUI && Singleton<CardManagement>.Instance.upgradeUI.Card
                && Singleton<CardManagement>.Instance.upgradeUI.Card.CardButton == this))
            {
                if (modified_value > base_value) // buffed value
                {
                    CreateParticleEffect("Buffed");
                    value_base_col = BuffedValueColor;
                }
                else
                {
                    ShutdownParticleEffect("Buffed");
                }
            }

            if(modified_value < base_value)
            {
                CreateParticleEffect("Debuffed");
                value_base_col = DebuffedValueColor;
            }
            else
            {
                ShutdownParticleEffect("Debuffed");
            }
            // Buff and debuff cards swap the number panel for a text line, e.g. "Attack +5",
            // "Attack -5" or, for a percentage, "Attack 20%" with no sign.
            if (Card.CardType == Card.ECardType.Buff || Card.CardType == Card.ECardType.DeBuff)
            {
                BuffGroup.alpha = 1;
                CardValueGroup.alpha = 0;

                if (BuffText)
                {
                    if (is_percentage)
                    {
                        BuffText.text = Card.BuffText + " " + modified_value + "%";
                    }
                    else
                    {
                        if (Card.BuffDirection == Card.EBuffDirection.Plus)
                        {
                            BuffText.text = Card.BuffText + " +" + modified_value;
                        }
                        else
                        {
                            BuffText.text = Card.BuffText + " -" + modified_value;
                        }
                    }
                }

                if (BuffDirection)
                {
                    BuffDirection.sprite = Singleton<CardManager>.Instance.BuffDirectionIcons[(int)Card.BuffDirection];
                }

                if (ValueText)
                {
                    ValueText.text = string.Empty;
                }
            }
            else
            {
                BuffGroup.alpha = 0;
                CardValueGroup.alpha = 1;

                if (ValueText)
                {
                    // Shows the modified value; routing the colour through the helper lets
                    // desaturation restore it later.
                    ValueText.text = modified_value.ToString();
                    if (DesaturationHelper)
                    {
                        DesaturationHelper.SetDefaultColor(ValueText, value_base_col);
                    }
                    else
                    {
                        ValueText.color = value_base_col;
                    }
                }

                if (TypeIcon)
                {
                    Sprite s = Card.GetCardTypeIcon();
                    if (s)
                    {
                        TypeIcon.enabled = true;
                        TypeIcon.sprite = Card.GetCardTypeIcon();
                    }
                    else
                    {
                        TypeIcon.enabled = false;
                    }
                }
            }
        }

        if (DesaturationHelper)
        {
            // Registers defaults for any items not yet given one, whether or not a card is bound.
            DesaturationHelper.AddMissingDefaultStateItems();
        }
	}

    /// <summary>
    /// Asks for the value at the last level index for the card's rarity, e.g. 5 total levels gives
    /// index 4, and shows the base part of it.
    /// </summary>
    public void ShowMaxValueForCurrentEvoLevel()
    {
        int base_value = 0;
        int modified_value = 0;
        bool is_percentage = false;
        Card.GetValue(Singleton<CardManager>.Instance.GetTotalLevels(Card.CardRarity) - 1, ref base_value, ref modified_value, ref is_percentage);
        ValueText.text = base_value.ToString();
    }

    /// <summary>
    /// Loading starts here rather than in OnEnable or SetCard, so it waits for a frame with a bound
    /// Card. If the image reference is already available the sprite is set at once; otherwise
    /// LoadCardImageAndSetSprite sets it when the load finishes. The state becomes Loaded even when
    /// the card has no image.
    /// </summary>
    void Update()
    {
        if (Card != null)
        {
            if (cardImageLoadingState == LoadingState.Loading)
            {
                if (!Card.OnDemandIconImage.IsNull)
                {
                    var load_coroutine = Card.OnDemandIconImage.Load(Singleton<Session>.Instance);

                    if (Card.OnDemandIconImage.GetReference() != null)
                    {
                        Singleton<Session>.Instance.StartCoroutine(load_coroutine);
                        Icon.sprite = Card.OnDemandIconImage.GetReference();
                        DesaturationHelper.SetDefaultColor(Icon, Color.white);
                        DesaturationHelper.UpdateAppearance();
                        PostLoadFader = 1;
                    }
                    else
                    {
                        Singleton<Session>.Instance.StartCoroutine(LoadCardImageAndSetSprite(load_coroutine, Card));
                    }
                }
                cardImageLoadingState = LoadingState.Loaded;
            }

            // Effects without CanShowWhileDragging are hidden while this card is the one being
            // dragged in its owner's card UI.
            bool dragged = false;
            if (Card.Owner && Card.Owner.CardUI)
            {
                dragged = Card.Owner.CardUI.DraggedCard == Card;
            }
            for (int i = 0; i < ParticlesFastList.Count; ++i)
            {
                CardParticleItem p = ParticlesFastList[i];
                if (p.Instance)
                {
                    if (p.CanShowWhileDragging)
                    {
                        p.Instance.SetActive(true);
                    }
                    else
                    {
                        p.Instance.SetActive(!dragged);
                    }
                }
            }
        }

        if (MasterGroup)
		{
            // The icon's alpha acts as the signal that art is in place; below 0.5 the face stays
            // hidden.
            if (Icon.color.a < 0.5f)
            {
                PostLoadFader = 0;
            }
            else
            {
                if (FaceDownUntilLoaded)
                {
                    FaceDownUntilLoaded = false;
                    RotateTo(0, 0);
                }
                // Rises by 12 per second, e.g. at 60 fps about 0.2 per frame, so the fade
                // completes in roughly five frames.
                if (PostLoadFader < 1)
                {
                    PostLoadFader += Time.deltaTime * 12;
                    PostLoadFader = Mathf.Clamp01(PostLoadFader);

                    MasterGroup.alpha = PostLoadFader * DesiredCardAlpha;
                }
                else
                {
                    // Still reapplied after the fade so later changes to DesiredCardAlpha take
                    // effect.
                    MasterGroup.alpha = PostLoadFader * DesiredCardAlpha;
                }

                if (LevelAndXPGroup)
                {
                    LevelAndXPGroup.alpha = MasterGroup.alpha;
                }
            }
		}
	}

    /// <summary>
    /// Runs after Update, so the back-face check below overrides the alpha Update set this frame.
    /// </summary>
    void LateUpdate()
    {
        if (DesaturationHelper)
        {
            Button b = GetComponent<Button>();
            if (b)
            {
                if (Desaturate || !b.interactable)
                {
                    // Moves 10 times the frame time toward the target each frame, e.g. about 17%
                    // of the remaining gap at 60 fps.
                    DesaturationHelper.SetDesaturation(Mathf.Lerp(DesaturationHelper.CurrentDesaturation, DesaturateAmount, Time.deltaTime * 10f));
                }
                else
                {
                    DesaturationHelper.SetDesaturation(Mathf.Lerp(DesaturationHelper.CurrentDesaturation, 0.0f, Time.deltaTime * 10f));
                }
            }
        }

		if (MasterGroup && Back)
		{
            // Between 90 and 270 degrees the card faces away, so the face is hidden and the back
            // shown.
            float ang = this.transform.eulerAngles.y;
            if (Mathf.Abs(ang) < 90 || Mathf.Abs(ang) > 270)
            {
                Back.SetActive(false);
            }
            else
            {
                MasterGroup.alpha = 0;
                Back.SetActive(true);
            }
		}

        if (Card && AlertContainer && AlertBadge)
        {
            AlertBadge.SetActive(Card.IsNew);
        }
	}

	/// <summary>
	/// delay counts flip durations, e.g. delay 2 waits 1 second before the half-second eased turn;
	/// the sound is scheduled after the same wait.
	/// </summary>
	public void RotateTo(float angle, float delay = 0, bool play_sound = false)
	{
        float flip_anim_time = 0.5f;

		iTween.RotateTo(this.gameObject, iTween.Hash("rotation", new Vector3(0, angle, 0), "islocal", true, "easetype", iTween.EaseType.easeOutBack, "delay", delay * flip_anim_time, "time", flip_anim_time));

        if (play_sound)
        {
            Invoke("PlayFlipSound", delay * flip_anim_time);
        }
	}

    void PlayFlipSound()
    {
        Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.CARD_FLIP);
    }

    /// <summary>
    /// Turns the card to 180 degrees instantly so LateUpdate shows the back; Update turns it face
    /// up once the icon becomes half opaque.
    /// </summary>
    public void SetFaceDownUntilLoaded(bool face_down = true)
    {
        if (face_down)
        {
            transform.localRotation = Quaternion.AngleAxis(180, Vector3.up);
            FaceDownUntilLoaded = true;
        }
        else
        {
            transform.localRotation = Quaternion.AngleAxis(0, Vector3.up);
            FaceDownUntilLoaded = false;
        }
    }

    /// <summary>
    /// Binding the same card again does nothing. The previous card's art is released only if it had
    /// fully loaded; the new card always starts in Loading with a transparent icon.
    /// </summary>
    public void SetCard(Card card)
	{
        if(this.Card == card)
        {
            return;
        }

        if (this.Card != null && cardImageLoadingState == LoadingState.Loaded)
        {
            if (!this.Card.OnDemandIconImage.IsNull)
            {
                this.Card.OnDemandIconImage.Unload();
            }
            cardImageLoadingState = LoadingState.Unloaded;
        }

        cardImageLoadingState = LoadingState.Loading;
        Icon.sprite = null;
        Icon.color = new Color(1, 1, 1, 0);

        this.Card = card;
        // Back-reference that lets the card and other code reach this button.
        this.Card.CardButton = this;

        PerkActivator p = Card.GetComponent<PerkActivator>();
        if (p && p.PerkedUp)
        {
            OnCardPerkedUp();
        }

        UpdateAppearance();

        // Spawns the deck particle named by each active effect's targeting, skipping null, empty
        // and "None".
        List<GameObject> effects = card.GetActiveEffects();
        foreach (GameObject e in effects)
        {
            CardTargeting t = e.GetComponent<CardTargeting>();

            if(t && t.DeckEffectorParticles != null && t.DeckEffectorParticles != string.Empty && t.DeckEffectorParticles != "None")
            {
                CreateParticleEffect(t.DeckEffectorParticles);
            }
        }

        // The hero icon appears only when the player cannot equip the card outside BossLair mode.
        // Might Air cards always show the archetype with that exact name; other cards show the
        // last archetype in the list that can equip them, since each match overwrites the sprite.
        if (RequiresHeroIcon)
        {
            RequiresHeroIcon.gameObject.SetActive(false);
            
            if(Singleton<Session>.Instance && Singleton<Session>.Instance.Player && !Singleton<Session>.Instance.Player.CanEquip(card)
                && Singleton<DungeonFlow>.Instance.GameMode != DungeonFlow.EGameMode.BossLair)
            {
                if(card.archetypeClass == Archetype.Class.Might && card.CardElement == Card.ECardElement.Air)
                {
                    foreach(var a in Singleton<ArchetypeManager>.Instance.archetypes)
                    {
                        if (a.archetypeName == "HERO_MIGHT_AIR_PALADIN")
                        {
                            RequiresHeroIcon.sprite = a.archetypeIcon;
                            RequiresHeroIcon.gameObject.SetActive(true);
                        }
                    }
                }
                else // display any archetype that can equip it
                {
                    foreach(var a in Singleton<ArchetypeManager>.Instance.archetypes)
                    {
                        if(a.CanEquip(card))
                        {
                            RequiresHeroIcon.sprite = a.archetypeIcon;
                            RequiresHeroIcon.gameObject.SetActive(true);
                        }
                    }
                }
            }
        }
    }

	/// <summary>
	/// Releases art that is loaded or awaiting unload; setting Unloaded also makes a pending
	/// UnloadCardImageNextFrame skip its own release.
	/// </summary>
	void OnDestroy()
	{
        if (Card != null)
        {
            if (cardImageLoadingState == LoadingState.Loaded || cardImageLoadingState == LoadingState.Unloading)
            {
                if (!Card.OnDemandIconImage.IsNull)
                {
                    Card.OnDemandIconImage.Unload();
                }
            }
            cardImageLoadingState = LoadingState.Unloaded;
        }
	}

    /// <summary>
    /// Unity's overloaded equality makes this null once the button is destroyed, so a load
    /// finishing afterwards leaves the Icon alone.
    /// </summary>
    IEnumerator LoadCardImageAndSetSprite(IEnumerator load_coroutine, Card card)
    {
        yield return load_coroutine;

        if (this != null && card.OnDemandIconImage.GetReference() != null)
        {
            Icon.sprite = card.OnDemandIconImage.GetReference();
            DesaturationHelper.SetDefaultColor(Icon, Color.white);
            DesaturationHelper.UpdateAppearance();
            PostLoadFader = 1;
        }
    }

	public void DestroyPerkHighlight()
	{
        if (PerkHighlight != null)
        {
            Destroy(PerkHighlight);
        }
	}

    /// <summary>
    /// True between ShowPerked and HidePerked; UpdateAppearance leaves the status icons untouched
    /// while it is set.
    /// </summary>
    bool LockedPerkIcons
    {
        get;
        set;
    }

    /// <summary>
    /// Activates every auto-destroying particle system under StatusIcons, inactive ones included,
    /// and scales each with this button and its slot container. Expects the card to have an Owner
    /// with a CardUI.
    /// </summary>
    public void ShowPerked()
    {
        ParticleSystemAutoDestroy[] particle_systems = StatusIcons.GetComponentsInChildren<ParticleSystemAutoDestroy>(true);
        for(int i =0; i < particle_systems.Length; ++i)
        {
            particle_systems[i].gameObject.SetActive(true);

            ParticleSystemScale s = particle_systems[i].gameObject.GetComponent<ParticleSystemScale>();
            if(s == null)
            {
                s = particle_systems[i].gameObject.AddComponent<ParticleSystemScale>();
            }
            if(s)
            {
                s.AddInfluencer(transform); // base scale
                var slot = Card.Owner.CardUI.FindSlot(Card);
                if (slot != null && slot.SlotContainer != null)
                {
                    s.AddInfluencer(slot.SlotContainer.transform); // card holder thing that deals with approaching/battle/receding scaling
                }
            }
        }
        LockedPerkIcons = true;
    }

    public void HidePerked()
    {
        ParticleSystemAutoDestroy[] particle_systems = StatusIcons.GetComponentsInChildren<ParticleSystemAutoDestroy>(true);
        foreach (ParticleSystemAutoDestroy p in particle_systems)
        {
            p.gameObject.SetActive(false);
        }

        LockedPerkIcons = false;
    }

    /// <summary>
    /// Returns null both for unknown names and for names with no live instance.
    /// </summary>
    GameObject GetParticleEffectInstance(string name)
    {
        if (Particles.ContainsKey(name) && Particles[name].Instance != null)
        {
            return Particles[name].Instance;
        }
        return null;
    }

    public bool HasParticleEffect(string name)
    {
        return GetParticleEffectInstance(name) != null;
    }

    /// <summary>
    /// A persistent request for a name that already has an instance creates nothing and returns
    /// null, so null does not always mean an error. A non-persistent request replaces the stored
    /// instance, leaving only the newest one tracked for shutdown and drag hiding. "Tap" plays the
    /// pick-up sound even if no effect is spawned.
    /// </summary>
    public GameObject CreateParticleEffect(string name, bool persistent = true, bool use_slot_scale = true)
    {
        if(name == "Tap")
        {
            AudioSource.PlayClipAtPoint(PickUpSound, transform.position);
        }

        if (Particles.ContainsKey(name))
        {
            if (Particles[name].Instance == null || !persistent)
            {
                if (Particles[name].ParticlePrefab == null)
                {
                    Debug.LogError("Card particle " + name + " has no prefab set");
                }
                else
                {
                    if(name == "Targeted" || name == "TargetedFriendly")
                    {
                        WantsToShowDeckEffect = true;
                    }

                    Particles[name].Instance = GameObject.Instantiate(Particles[name].ParticlePrefab);

                    ParticleSystemScale s = Particles[name].Instance.GetComponent<ParticleSystemScale>();
                    if (s == null)
                    {
                        s = Particles[name].Instance.AddComponent<ParticleSystemScale>();
                    }
                    if (s)
                    {
                        // Scales with this button and, when asked, with its slot container, so the
                        // effect follows the slot's approach and battle scaling.
                        s.TwoDee = true;
                        s.AddInfluencer(transform); // base scale
                        if (Card && Card.Owner && Card.Owner.CardUI)
                        {
                            if (use_slot_scale)
                            {
                                var slot = Card.Owner.CardUI.FindSlot(Card);
                                if (slot != null && slot.SlotContainer != null)
                                {
                                    s.AddInfluencer(slot.SlotContainer.transform); // card holder thing that deals with approaching/battle/receding scaling
                                }
                            }
                        }
                    }

                    // Parenting with worldPositionStays false keeps the prefab's local position,
                    // rotation and scale relative to the anchor.
                    if (ParticlePos)
                    {
                        Particles[name].Instance.transform.SetParent(ParticlePos, false);
                    }
                    else
                    {
                        Particles[name].Instance.transform.SetParent(transform, false);
                    }

                    return Particles[name].Instance;
                }
            }
        }
        else
        {
            Debug.LogError("Uknown card particle type: " + name);
        }

        return null;
    }

    /// <summary>
    /// Moves the new effect onto the main canvas, keeping its world position, and forgets it so
    /// later shutdowns, drag hiding and creates of the same name treat the name as free. Returns
    /// null when a persistent effect of that name already exists.
    /// </summary>
    public GameObject CreateDetatchedParticleEffect(string name, bool persistent = true)
    {
        GameObject part = CreateParticleEffect(name, persistent);
        if (part == null)
        {
            return null;
        }
        part.transform.SetParent(Game.Instance.MainCanvas.transform, true);
        if (Particles.ContainsKey(name))
        {
            Particles[name].Instance = null;
        }
        return part;
    }

    /// <summary>
    /// Without immediate the effect is handed to ParticleSystemAutoDestroy, added if missing, to
    /// wind down. In both cases the slot is cleared so the next create spawns a fresh instance.
    /// </summary>
    public void ShutdownParticleEffect(string name, bool immediate = false)
    {
        if (Particles != null && Particles.ContainsKey(name) && Particles[name].Instance != null)
        {
            GameObject obj = Particles[name].Instance;

            if (obj)
            {
                if (immediate)
                {
                    Destroy(obj.gameObject);
                }
                else
                {
                    ParticleSystemAutoDestroy auto_destroy = obj.GetComponent<ParticleSystemAutoDestroy>();
                    if (auto_destroy == null)
                    {
                        auto_destroy = obj.AddComponent<ParticleSystemAutoDestroy>();
                        auto_destroy.ShutDown();
                    }
                    else
                    {
                        auto_destroy.ShutDown();
                    }
                }
                Particles[name].Instance = null;
            }
        }
    }

    public void OnCardPerkedUp()
    {
    }

    public void OnClick()
    {

    }

    /// <summary>
    /// Spawns the "Targeted" effect, which also sets WantsToShowDeckEffect.
    /// </summary>
    [AdvancedInspector.Inspect]
    public void Target()
    {
        CreateParticleEffect("Targeted");
    }
}
