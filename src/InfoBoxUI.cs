/*
 * Shows a single pop-up box of details for either a card or a combatant, kept in the static
 * Instance. A Show overload closes any open box, creates a new one from the prefab on the main
 * canvas and fills it through the matching Init. Init writes the title, element banner, first-page
 * rows, status-effect rows and, for combatants, health rows. KeepOnScreen runs from Update,
 * LateUpdate, NextScreen and Init: it places the box by the card's slot or under the combatant,
 * then clamps it inside the canvas. Update closes the box on a fresh single touch elsewhere, or
 * when the completion screen is active.
 */
using System.Collections.Generic;
using System.Runtime;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;

public partial class InfoBoxUI : MonoBehaviour
{
    /// <summary>
    /// Root of the visible box; Update reads a CanvasGroup from it, and KeepOnScreen positions,
    /// measures and clamps its RectTransform.
    /// </summary>
    public GameObject boxContainer;
    public Image titleBanner;
    public Image elementIcon;
    public TextMeshProUGUI title;
    // Page 1, page 2 and the health rows.
    public GameObject infoItems;
    public GameObject statusEffectItems;
    public GameObject healthItems;
    // The button that switches pages, and its "1/2" label.
    public GameObject moreInfo;
    public TextMeshProUGUI moreInfoText;
    public GameObject InfoBoxStatusItemPrefab;

    // Puts a combatant's box just under the combatant rather than at the bottom of the screen.
    public bool PositionInfoWithCombatant = true;
    /// <summary>
    /// Canvas-unit distance the box is lowered below the combatant's converted screen position when
    /// PositionInfoWithCombatant applies.
    /// </summary>
    public float CombatantInfoOffsetPosY;
    // Height of a card's box, in canvas units.
    public float CardInfoPosY;

    // What the box shows: a card or a combatant.
    public Card InfoCard { get; private set; }
    public Combatant InfoCombatant { get; private set; }

    /// <summary>
    /// The one open box; Show closes it before making a new one, and Close clears it.
    /// </summary>
    public static InfoBoxUI Instance { get; set; }

    /// <summary>
    /// False when the box is created and set true once no touches remain, so the touch that opened
    /// the box cannot also close it.
    /// </summary>
    private bool HasMouseBeenUp { get; set; }

    /// <summary>
    /// Card boxes do not pause the game; combatant boxes do, and so does a box that holds neither.
    /// </summary>
    public bool ShouldPauseGame()
    {
        if (InfoCard)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Targeting is cleared before the object goes away, because Init(Combatant) turned it on.
    /// Instance is cleared so the next Show does not close this box again.
    /// </summary>
    public void Close()
    {
        if (InfoCombatant)
        {
            Game.Instance.ClearTargetingForCombatant(InfoCombatant);
        }
        
        Destroy(gameObject);
        Instance = null;
    }

    /// <summary>
    /// Alpha is forced to 1 every frame and the box is re-placed, since the combatant or card slot
    /// it follows may move.
    /// </summary>
    public void Update()
    {
        boxContainer.GetComponent<CanvasGroup>().alpha = 1.0f;
        KeepOnScreen();

        // Once every touch is released, the next single touch may close the box.
        if (Input.touchCount == 0)
        {
            HasMouseBeenUp = true;
        }

        // A single touch closes the box when the selected object is neither the box nor the page
        // button, and only after a release has been seen. If EventSystem.current is null, no touch
        // closes it.
        if (EventSystem.current != null
            && EventSystem.current.currentSelectedGameObject != boxContainer.gameObject
            && EventSystem.current.currentSelectedGameObject != moreInfo.gameObject
            && Input.touchCount == 1
            && HasMouseBeenUp)
        {
            Close();
        }
        // The box also closes while the completion screen is active, even without a touch.
        if (Game.Instance.completionUI.gameObject.activeInHierarchy)
        {
            Close();
        }
    }

    /// <summary>
    /// Toggles between the info page and the status-effect page and updates the label to match. It
    /// does nothing to the pages when the button is hidden, as it is after Init finds no status
    /// effects.
    /// </summary>
    public void NextScreen()
    {
        if (moreInfo.activeSelf)
        {
            if (infoItems.gameObject.activeSelf)
            {
                infoItems.gameObject.SetActive(false);
                statusEffectItems.gameObject.SetActive(true);
                moreInfoText.text = "2/2";
            }
            else
            {
                infoItems.gameObject.SetActive(true);
                statusEffectItems.gameObject.SetActive(false);
                moreInfoText.text = "1/2";
            }
        }

        // The layout is rebuilt first so KeepOnScreen clamps with the new page's size rather than
        // the old one.
        LayoutRebuilder.ForceRebuildLayoutImmediate(boxContainer.transform as RectTransform);
        KeepOnScreen();
    }

    public void LateUpdate()
    {
        KeepOnScreen();
    }

    /// <summary>
    /// Adds one row from the prefab under group. A null icon hides the row's first child Image and
    /// an empty string hides its first child text, so a row can be text-only or icon-only.
    /// </summary>
    private void AddItem(Transform group, Sprite icon, string str)
    {
        GameObject go = Instantiate(InfoBoxStatusItemPrefab);

        if (icon == null)
        {
            Image i = go.GetComponentInChildren<Image>();
            if (i)
            {
                i.gameObject.SetActive(false);
            }
        }
        else
        {
            Image i = go.GetComponentInChildren<Image>();
            if (i)
            {
                i.sprite = icon;
            }
        }

        if (str == string.Empty)
        {
            TextMeshProUGUI textmesh = go.GetComponentInChildren<TextMeshProUGUI>();
            if (textmesh)
            {
                textmesh.gameObject.SetActive(false);
            }
        }
        else
        {
            TextMeshProUGUI textmesh = go.GetComponentInChildren<TextMeshProUGUI>();
            if (textmesh)
            {
                textmesh.text = str;
            }
        }

        // Parenting with worldPositionStays false keeps the prefab's local layout values for the
        // layout group.
        go.transform.SetParent(group, false);
    }

    /// <summary>
    /// Builds a combatant box. The old box is closed first, and the new one starts on page one with
    /// HasMouseBeenUp false. Instance is set only if the prefab has this component.
    /// </summary>
    public static void Show(Combatant c)
    {
        if (Instance)
        {
            Instance.Close();
        }

        GameObject go = Instantiate(Singleton<Globals>.Instance.characterInfoUIPrefab);
        if (go)
        {
            go.transform.SetParent(Game.Instance.MainCanvas.transform, false);
            InfoBoxUI iu = go.GetComponent<InfoBoxUI>();
            if (iu)
            {
                iu.HasMouseBeenUp = false;
                iu.infoItems.gameObject.SetActive(true);
                iu.statusEffectItems.gameObject.SetActive(false);
                iu.Init(c);
                Instance = iu;
            }
        }
    }

    /// <summary>
    /// Same steps as the combatant overload, ending in Init(Card), so a card box also replaces any
    /// open box.
    /// </summary>
    public static void Show(Card c)
    {
        if (Instance)
        {
            Instance.Close();
        }

        GameObject go = Instantiate(Singleton<Globals>.Instance.characterInfoUIPrefab);
        if (go)
        {
            go.transform.SetParent(Game.Instance.MainCanvas.transform, false);
            InfoBoxUI iu = go.GetComponent<InfoBoxUI>();
            if (iu)
            {
                iu.HasMouseBeenUp = false;
                iu.infoItems.gameObject.SetActive(true);
                iu.statusEffectItems.gameObject.SetActive(false);
                iu.Init(c);
                Instance = iu;
            }
        }
    }

    /// <summary>
    /// Fills the box for a card. Health rows are hidden; the page-one and status-effect rows come
    /// either from the owner's limit-break ability or from the card itself.
    /// </summary>
    private void Init(Card c)
    {
        InfoCard = c;

        healthItems.gameObject.SetActive(false);

        int totalLevels = Singleton<CardManager>.Instance.GetTotalLevels(c.CardRarity);

        string levelString = string.Empty;

        // A limit-break card shows only its level. Any other card shows level out of total: with
        // Level 2 and 5 total levels, "3/5" is passed to the localised format, since Level counts
        // from zero.
        if (c.LimitBreak)
        {
            levelString = string.Format("INFO_BOX_LEVEL".Localise(), c.Level + 1);
        }
        else
        {
            levelString = string.Format("INFO_BOX_LEVEL".Localise(), (c.Level + 1).ToString() + "/" + totalLevels);
        }
        title.text = string.Format("{0} ({1})", c.Title.Localise(), levelString);

        Card.ECardElement element = c.CardElement;
        // Neutral gets a copy of the desaturation material so setting _Desaturation to 1 does not
        // change the shared asset, and the element icon is hidden. Other elements index
        // ElementSprites by the enum's integer value.
        if (element == Card.ECardElement.Neutral)
        {
            titleBanner.material = Instantiate(Globals.UIDesaturationMaterial) as Material;
            titleBanner.material.SetFloat("_Desaturation", 1f);
            elementIcon.gameObject.SetActive(false);
        }
        else
        {
            titleBanner.sprite = Singleton<CardManager>.Instance.ElementSprites[(int)element].Banner;
            Sprite cardElement = Singleton<CardManager>.Instance.ElementSprites[(int)element].ElementIcon;
            elementIcon.sprite = cardElement;
        }

        List<Card.InfoItem> additionalInfoItems = new List<Card.InfoItem>();
        List<Card.InfoItem> statusEffectInfoItems = new List<Card.InfoItem>();

        // For a limit-break card, each key/value pair of the ability's description becomes an
        // icon-less "key : value" row. No status-effect rows are added, so the page button is
        // hidden below.
        if (c.LimitBreak)
        {
            ArchetypeAbilityLimitBreak a = c.Owner.GetComponentInChildren<ArchetypeAbilityLimitBreak>();
            if (a)
            {
                List<KeyValuePair<string, string>> lbInfo = a.GetDescription(a.Ability.Level, a.Ability.Level);
                foreach (KeyValuePair<string, string> kvp in lbInfo)
                {
                    string str = string.Format("{0} : {1}", kvp.Key, kvp.Value);
                    additionalInfoItems.Add(new Card.InfoItem(null, str));
                }
            }
        }
        else
        {
            c.GetInfoItems(ref additionalInfoItems, ref statusEffectInfoItems);
        }
        

        foreach (Card.InfoItem ii in additionalInfoItems)
        {
            AddItem(infoItems.transform, ii.Icon, ii.Description);
        }

        // Status effects go on page two under a heading row; with none, the page button is hidden
        // and the box stays on page one.
        if (statusEffectInfoItems.Count > 0)
        {
            moreInfoText.text = "1/2";
            AddItem(statusEffectItems.transform, null, "STATUS_EFFECTS".Localise());
            foreach (Card.InfoItem ii in statusEffectInfoItems)
            {
                AddItem(statusEffectItems.transform, ii.Icon, ii.Description);
            }
        }
        else
        {
            moreInfo.SetActive(false);
        }

        // Rebuilding the layout now gives the rect its filled size before the first clamp.
        LayoutRebuilder.ForceRebuildLayoutImmediate(boxContainer.transform as RectTransform);

        KeepOnScreen();

    }

    /// <summary>
    /// Places the box, then keeps it inside the parent canvas. It runs every frame and after each
    /// content change, so any placement set elsewhere is overwritten.
    /// </summary>
    private void KeepOnScreen()
    {
        if (boxContainer)
        {
            if (InfoCombatant)
            {
                if (InfoCombatant.Performer)
                {
                    Vector3 showPos = boxContainer.transform.localPosition;

                    // if true - uses the combatant position
                    if (PositionInfoWithCombatant && Game.Instance.WorldPosToUI(InfoCombatant.Performer.transform.position, ref showPos))
                    {
                        RectTransform rt = boxContainer.transform as RectTransform;
                        rt.pivot = new Vector3(0.5f, 1f);
                        rt.anchoredPosition = (showPos - new Vector3(0f, CombatantInfoOffsetPosY, 0f));
                    }
                    else
                    {
                        RectTransform rt = boxContainer.transform as RectTransform;
                        rt.pivot = new Vector3(0.5f, 0.0f);
                        // Bind to bottom of the screen
                        rt.anchoredPosition = new Vector3(0.0f, -750.0f, 0.0f);
                    }
                }
                else
                {
                    // A combatant with no Performer gets a centred box.
                    RectTransform rt = boxContainer.transform as RectTransform;
                    rt.pivot = new Vector3(0.5f, 0.5f);
                    rt.anchoredPosition = new Vector3(0.0f, 0.0f, 0.0f);
                }
            }
            else if(InfoCard)
            {
                // A card with an owner UI is moved to its slot's world position, or to the
                // limit-break banner if no slot holds it. Then only y is replaced by CardInfoPosY,
                // so the box keeps the card's x.
                if (InfoCard.Owner && InfoCard.Owner.CardUI)
                {
                    RectTransform rt = boxContainer.transform as RectTransform;
                    rt.pivot = new Vector3(0.5f, 0.0f);

                    // Set position relative to the given card
                    CombatantCardUI.CardSlot cardSlot = InfoCard.Owner.CardUI.FindSlot(InfoCard);
                    // If there is no slot and the card is not limit-break, the position from the
                    // previous frame is kept before y is overwritten.
                    if (cardSlot != null)
                    {
                        rt.position = cardSlot.SlotContainer.transform.position;
                    }
                    // set position under limit break
                    else if (InfoCard.LimitBreak)
                    {
                        rt.position = InfoCard.Owner.CardUI.LimitBreakBanner.transform.position;
                    }

                    Vector2 pos = rt.anchoredPosition;
                    pos.y = CardInfoPosY;
                    rt.anchoredPosition = pos;
                }
                else
                {
                    // Without an owner or card UI, the box is centred.
                    RectTransform rt = boxContainer.transform as RectTransform;
                    rt.pivot = new Vector3(0.5f, 0.5f);
                    rt.anchoredPosition = new Vector3(0.0f, 0.0f, 0.0f);
                }

            }

            // Clamping uses local coordinates about the canvas centre, so each limit is half the
            // canvas width or height.
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas)
            {
                RectTransform canvasRect = canvas.transform as RectTransform;
                RectTransform infoRect = boxContainer.transform as RectTransform;

                //use the width and height
                float width = infoRect.rect.width;
                float height = infoRect.rect.height;

                Vector3 scenePosition = infoRect.position;
                Vector3 localPosition = infoRect.localPosition;

                // Edges are taken as x ± width/2, with localPosition.y as the top and y - height
                // as the bottom.
                float right_local_position = localPosition.x - (width / 2);
                float left_local_position = localPosition.x + (width / 2);
                float bottom_local_position = localPosition.y - height;
                float top_local_position = localPosition.y;

                //check for x 
                if (right_local_position < -(canvasRect.rect.width / 2))
                {
                    localPosition.x += (-(canvasRect.rect.width / 2)) - right_local_position;
                }
                else if (left_local_position > (canvasRect.rect.width / 2))
                {
                    localPosition.x -= (left_local_position - (canvasRect.rect.width / 2));
                }

                //check for y
                if (top_local_position > canvasRect.rect.height / 2)//if the top is going off-screen
                {
                    //set local position to top of the screen
                    localPosition.y = (canvasRect.rect.height / 2);
                }
                else if (bottom_local_position < -(canvasRect.rect.height / 2))
                {
                    localPosition.y = -(canvasRect.rect.height / 2) + height;
                }

                infoRect.transform.localPosition = localPosition;
            }
        }
    }

    /// <summary>
    /// Fills the box for a combatant and turns on its targeting display, which Close turns off.
    /// Page one lists the current card or a thinking row, page two its status effects, and the
    /// health rows show HP and each shield.
    /// </summary>
    private void Init(Combatant c)
    {
        InfoCombatant = c;

        if (InfoCombatant)
        {
            Game.Instance.ShowTargetingForCombatant(InfoCombatant, true);
        }

        // Update title to include level in it
        string levelString = string.Empty;

        // npc level
        NPCLevel nl = c.GetComponent<NPCLevel>();
        // An NPCLevel component takes priority over the archetype's level. With neither, the title
        // has no level suffix.
        if (nl)
        {
            levelString = string.Format("INFO_BOX_LEVEL".Localise(), nl.Level + 1);
        }
        else if (c.Archetype)
        {
            levelString = string.Format("INFO_BOX_LEVEL".Localise(), c.Archetype.Level + 1);
        }
        
        // link level with title if needed
        if (levelString == string.Empty)
        {
            title.text = c.Title.Localise();
        }
        else
        {
            title.text = string.Format("{0} ({1})", c.Title.Localise(), levelString);
        }
        
        // Set the title banner sprite
        Card.ECardElement element = Card.ECardElement.Neutral;
        // The first listed element sets the banner; a combatant with no elements uses Neutral.
        if (c.Elements.Count > 0)
        {
            element = c.Elements[0];
        }
        if (element == Card.ECardElement.Neutral)
        {
            titleBanner.material = Instantiate(Globals.UIDesaturationMaterial) as Material;
            titleBanner.material.SetFloat("_Desaturation", 1f);
            elementIcon.gameObject.SetActive(false);
        }
        else
        {
            titleBanner.sprite = Singleton<CardManager>.Instance.ElementSprites[(int)element].Banner;
            Sprite cardElement = Singleton<CardManager>.Instance.ElementSprites[(int)element].ElementIcon;
            elementIcon.sprite = cardElement;
        }
        // Current Activity
        if (c.CardInPlay)
        {
            AddItem(infoItems.transform, null, c.CardInPlay.Title.Localise() + ":");

            List<Card.InfoItem> additionalInfoItems = new List<Card.InfoItem>();
            List<Card.InfoItem> statusEffectInfoItems = new List<Card.InfoItem>();

            c.CardInPlay.GetInfoItems(ref additionalInfoItems, ref statusEffectInfoItems, true);

            foreach (Card.InfoItem ii in additionalInfoItems)
            {
                AddItem(infoItems.transform, ii.Icon, ii.Description);
            }
        }
        else
        {
            AddItem(infoItems.transform, null, "HUD_THINKING".Localise() + "...");
        }

        // Status Effects
        {

            List<Card.InfoItem> statusEffectInfoItems = new List<Card.InfoItem>();

            // Page two is filled from the combatant's own status effects; with none, the page
            // button is hidden.
            c.GetStatusEffects(ref statusEffectInfoItems);
            if (statusEffectInfoItems.Count > 0)
            {
                moreInfoText.text = "1/2";

                AddItem(statusEffectItems.transform, null, "STATUS_EFFECTS".Localise());

                foreach (Card.InfoItem ii in statusEffectInfoItems)
                {
                    AddItem(statusEffectItems.transform, ii.Icon, ii.Description);
                }
            }
            else
            {
                moreInfo.SetActive(false);
            }

            // Health
            {
                // The HP row appears only when the combatant has a HealthComponent.
                HealthComponent hc = c.GetComponent<HealthComponent>();
                if (hc)
                {
                    string str = string.Format("INFO_BOX_HP".Localise(), hc.CurrentHealth, hc.MaxHealth);
                    AddItem(healthItems.transform, Singleton<CardManager>.Instance.GetCardTypeIcon(Card.ECardTypeIcon.Heal), str);
                }
                {
                    // Each active shield adds a current/total row with the defend icon.
                    List<Shield> shields = c.GetActiveEffectsOfType<Shield>();
                    foreach ( Shield shield in shields)
                    {
                        int shieldLevel = 0;

                        if (shield.Ability)
                        {
                            shieldLevel = shield.Ability.Level;
                        }
                        else if(shield.Card)
                        {
                            shieldLevel = shield.Card.Level;
                        }

                        string str = string.Format("{0}/{1}", shield.CurrentHealth, shield.TotalHealth);
                        AddItem(healthItems.transform, Singleton<CardManager>.Instance.GetCardTypeIcon(Card.ECardTypeIcon.Defend), str);
                    }
                }
            }
        }

    }
}
