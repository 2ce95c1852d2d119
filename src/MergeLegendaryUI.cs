/*
 * Drives the screen that merges a legendary card with a super rare duplicate of it. A state
 * machine with the states Inactive, MergeOverview, CardsSelection and Result decides which panels
 * are shown. Activate stores the card and a completion callback. On entering MergeOverview the
 * card's evolution data is snapshotted, a duplicate is picked, and the card is evolved in place to
 * preview the merge result. ResetCard restores the snapshot before each preview and when the
 * screen closes, so a preview does not persist. Merge checks eligibility and hero level, then
 * DoMerge sends a server command and, on success, makes the evolution permanent, removes the
 * duplicate and shows the reward.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public partial class MergeLegendaryUI : Singleton<MergeLegendaryUI> 
{
    private StateMachine _SM;
    /// <summary>
    /// Shows or hides each registered GameObject according to its predicate; it is updated every
    /// frame and on each state change.
    /// </summary>
    private ActivationController activation;

    /// <summary>
    /// The legendary card being merged, the super rare duplicate chosen to merge into it, and
    /// their buttons.
    /// </summary>
    private Card Card { get; set; }
    private CardButton CardButton { get; set; }
    private Card SelectedDupe { get; set; }
    private CardButton SelectedDupeCardButton { get; set; }
    /// <summary>
    /// Invoked after a successful merge, before the Result state is entered.
    /// </summary>
    private System.Action callback;

    /// <summary>
    /// Snapshot of the legendary card's evolution level, level, experience and evolution results.
    /// CacheCard takes it and ResetCard writes it back, which is how the in-place preview made by
    /// SetUpMergeOverview is undone.
    /// </summary>
    private int evolutionLevelCached;
    private int levelCached;
    private int experienceCached;
    private List<Card.EvolutionResult> evolutionResultsCached = new List<Card.EvolutionResult>();

    public GameObject ui;
    public GameObject cardsSelection;
    public GameObject cardsList;
    public GameObject cardButtonPosition;
    public GameObject selectedCardPosition;
    public TextMeshProUGUI loreText;
    public GameObject perkEffect;
    public TextMeshProUGUI perkEffectText;
    public TextMeshProUGUI bonusEffectText;
    public RewardsReceivedUI rewardPopUp;

    public Button backButton;
    public Button shopButton;
    public Button closeButton;
    public Button mergeButton;

    public MergeLegendaryUI()
    {
        // Created in the constructor so it exists before Start registers the panels.
        activation = new ActivationController();
    }

    public StateMachine SM
    {
        get
        {
            return _SM;
        }
    }
    protected override void Awake()
    {
        base.Awake();
        // The StateMachine must sit on the same GameObject, because every state query and event in
        // this class goes through it.
        _SM = GetComponent<StateMachine>();
        Card = null;
        CardButton = null;
        SelectedDupe = null;
        SelectedDupeCardButton = null;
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
        // The main panel shows in any state except Inactive, but is hidden while the shop is open
        // or the gold conversion window is open.
        activation.Add(ui, () => _SM.CurrentState != "Inactive" && ((Singleton<ShopUI>.Instance == null || Singleton<Shop>.Instance.SM.CurrentState != "ShopOpen") && (Singleton<GoldConversion>.Instance == null || !Singleton<GoldConversion>.Instance.IsOpen())));
        // The selection list and the reward popup are each visible only in their matching state.
        activation.Add(cardsSelection, () => _SM.CurrentState == "CardsSelection");
        activation.Add(rewardPopUp.gameObject, () => _SM.CurrentState == "Result");

        loreText.text = "MERGE_INFO_3".Localise() + "MERGE_INFO_3b".Localise();

        backButton.onClick.RemoveAllListeners();
        // Back leaves the whole screen. The close button sends Back, which the selection list also
        // uses to return to the overview.
        backButton.onClick.AddListener(() => {

            _SM.SendEvent("Deactivate");
        });

        shopButton.onClick.RemoveAllListeners();

        shopButton.onClick.AddListener(() =>
        {
            Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "crafting");

        });

        closeButton.onClick.RemoveAllListeners();
        closeButton.onClick.AddListener(() =>
        {
            _SM.SendEvent("Back");
        });

        mergeButton.onClick.RemoveAllListeners();
        mergeButton.onClick.AddListener(() =>
        {
            Merge();
        });

        if (Singleton<CardManagement>.Instance)
        {
            Singleton<CardManagement>.Instance.RefreshCollectionData();
        }
    }

    /// <summary>
    /// Card must be set before the Activate event is sent, because the MergeOverview handling reads
    /// it and logs an error if it is null or not legendary.
    /// </summary>
    public void Activate(Card selected_card, System.Action action)
    {
        Card = selected_card;
        callback = action;
        _SM.SendEvent("Activate");
    }

    public void Deactivate()
    {
        _SM.SendEvent("Deactivate");
    }

    public bool IsActive()
    {
        return _SM.CurrentState != "Inactive";
    }

    /// <summary>
    /// Visibility is re-evaluated every frame, so the shop or gold conversion opening over this
    /// screen hides it even without a state change.
    /// </summary>
    private void Update()
    {
        activation.Update();
    }

    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        // Visibility is refreshed first, so the panels match the new state before that state is
        // set up.
        activation.Update();

        if (change.To == "MergeOverview")
        {
            if (Card != null && Card.IsLegendary())
            {
                // The snapshot is only taken on a fresh Activate. Returning from CardsSelection
                // leaves the card in its previewed state, and caching it then would make the
                // preview the new baseline.
                if (change.EventTrigger == "Activate")
                    CacheCard();

                // A duplicate chosen in CardsSelection survives the return to the overview. A new
                // best duplicate is only picked on Activate, or when none is selected yet.
                if (change.EventTrigger == "Activate" || SelectedDupe == null)
                    SelectedDupe = GetBestSRDupe(Card);

                SetUpSelectedSRDupe();

                // Desaturation only changes the look of the button. It can still be pressed, and
                // Merge re-checks eligibility and explains why it cannot proceed.
                if (CanMerge())
                    mergeButton.GetComponent<UIDesaturate>().SetDesaturation(0);
                else
                    mergeButton.GetComponent<UIDesaturate>().SetDesaturation(1);

                SetUpMergeOverview();
            }
            else
            {
                Debug.LogError("No card selected to be merged (or wrong rarity)");
            }
        }
        else if (change.To == "CardsSelection")
        {
            if (Singleton<CardManagement>.Instance)
            {
                Singleton<CardManagement>.Instance.RefreshCollectionData();
            }
            SetUpCardsSelection();
        }
        else if (change.To == "Result")
        {
            string history = "merge_reward";
            // The legendary is registered as a reward under a temporary history key and the popup
            // is built from that key, which is then cleared. Dismissing the popup closes the whole
            // screen.
            Singleton<ReceivedRewardsManager>.Instance.AddCardReward(history, Card);
            rewardPopUp.GenerateUI(new List<string> { history });
            rewardPopUp.GetComponent<RewardsReceivedUI>().SetupDismissButtons(() => { Deactivate(); });
            Singleton<ReceivedRewardsManager>.Instance.Clear(history);
        }

        // Cleanup only runs when a real state changes to Inactive, not on a transition from an
        // empty state or from Inactive. ResetCard runs before Card is cleared because it writes
        // the snapshot back into that card, and after a successful merge the snapshot is the
        // evolved state.
        if (change.To == "Inactive" && change.From != string.Empty && change.From != "Inactive")
        {
            ResetCard();
            Card = null;
            CardButton = null;
            SelectedDupe = null;
            SelectedDupeCardButton = null;

            // The button objects are destroyed so the next activation creates fresh ones, since
            // the set-up methods only create a button while its field is null.
            foreach (Transform child in cardButtonPosition.transform)
            {
                Destroy(child.gameObject);
            }
            foreach (Transform child in selectedCardPosition.transform)
            {
                Destroy(child.gameObject);
            }
        }
    }

    /// <summary>
    /// Creates the legendary's button once, then restores the card from the snapshot. If the
    /// selected duplicate is eligible, the card is evolved in place to one below the duplicate's
    /// evolution level, so the button and effect texts show the merged result. For example, a
    /// duplicate at evolution 3 previews the legendary at evolution 2.
    /// </summary>
    private void SetUpMergeOverview()
    {
        if (CardButton == null)
        {
            GameObject cardButtonGameObject = Instantiate(Singleton<Globals>.Instance.cardPrefab);
            CardButton = cardButtonGameObject.GetComponent<CardButton>();
            CardButton.transform.SetParent(cardButtonPosition.transform, false);

            if (CardButton.GetComponent<Button>())
            {
                CardButton.GetComponent<Button>().onClick.RemoveAllListeners();

                CardButton.GetComponent<Button>().onClick.AddListener(() =>
                {
                    ShowCardPreviewDetails();
                });
            }
        }

        // Resetting first means each preview starts from the snapshot, so switching duplicates
        // never stacks evolutions.
        ResetCard();

        if (CanMerge())
        {
            MaxEvolveCard(SelectedDupe.EvolutionLevel - 1);
        }
       
        SetEffectsText();

        CardButton.Card = Card;
        CardButton.UpdateAppearance(true);
    }

    #region selected dupe management
    /// <summary>
    /// Returns every card in the player's collection whose Id equals the legendary's
    /// RelevantSRConfigId, highest evolution first, or an empty list when that id is null or empty.
    /// OrderByDescending is stable, so cards with equal evolution keep their collection order.
    /// </summary>
    public static List<Card> GetSRDupes(Card card)
    {
        if (card.RelevantSRConfigId != null && !card.RelevantSRConfigId.Equals(string.Empty))
        {
            List<Card> cards = Singleton<Session>.Instance.Player.Collection.FindAll(x => x.Id == card.RelevantSRConfigId);
            cards = cards.OrderByDescending(x => x.EvolutionLevel).ToList();
            return cards;
        }
        return new List<Card>();
    }

    /// <summary>
    /// Picks the highest-evolution duplicate that is at evolution 2 or more and not in any deck. If
    /// none qualifies it falls back to the highest-evolution duplicate, and it returns null when
    /// there are none. For example, evolutions [3 in a deck, 2, 1] give the 2, and [1, 0] give the
    /// 1.
    /// </summary>
    public static Card GetBestSRDupe(Card card)
    {
        List<Card> cardsInDecks = Singleton<Session>.Instance.Player.GetCardsInDecks();

        List<Card> srDupes = GetSRDupes(card);
        if (srDupes.Count == 0)
            return null;
        int i;
        // The empty loop body is intended: the loop only advances i past ineligible duplicates.
        for(i = 0; i < srDupes.Count && ((cardsInDecks.Contains(srDupes[i]) || srDupes[i].EvolutionLevel < 2)); ++i)
        { }
        if (i < srDupes.Count)
            return srDupes[i];
        return srDupes[0];
    }

    /// <summary>
    /// Creates the duplicate's button once, and clicking that button opens the selection list. The
    /// appearance is refreshed on every call so that a swapped duplicate is shown.
    /// </summary>
    private void SetUpSelectedSRDupe()
    {
        if (SelectedDupe == null)
            return;
        if (SelectedDupeCardButton == null)
        {
            GameObject cardButtonGameObject = Instantiate(Singleton<Globals>.Instance.cardPrefab);
            SelectedDupeCardButton = cardButtonGameObject.GetComponent<CardButton>();
            SelectedDupeCardButton.transform.SetParent(selectedCardPosition.transform, false);

            if (SelectedDupeCardButton.GetComponent<Button>())
            {
                SelectedDupeCardButton.GetComponent<Button>().onClick.RemoveAllListeners();

                SelectedDupeCardButton.GetComponent<Button>().onClick.AddListener(() =>
                {
                    /*Open Cards selection interface*/

                    _SM.SendEvent("OpenCardsSelection");
                });
            }
        }

        List<Card> cardsInDecks = Singleton<Session>.Instance.Player.GetCardsInDecks();
        // An ineligible duplicate is still displayed, but greyed out with a note. The deck note is
        // only chosen when the evolution is high enough, so a card that fails both checks shows
        // the evolution note.
        if (SelectedDupe.EvolutionLevel < 2 || cardsInDecks.Contains(SelectedDupe))
        {
            SelectedDupeCardButton.note.SetActive(true);
            SelectedDupeCardButton.noteText.text = SelectedDupe.EvolutionLevel >= 2 ? "MERGE_SR_CARD_IN_DECK".Localise() : "MERGE_SR_NOT_EVOLVED".Localise();
            SelectedDupeCardButton.Desaturate = true;
        }
        else
        {
            SelectedDupeCardButton.note.SetActive(false);
            SelectedDupeCardButton.Desaturate = false;
        }
        SelectedDupeCardButton.Card = SelectedDupe;
        SelectedDupeCardButton.UpdateAppearance(true);
    }

    #endregion

    /// <summary>
    /// Shows the perk of the card in its current, possibly previewed, state. It also lists the
    /// effects of the card's second evolution recipe target, one per line.
    /// </summary>
    private void SetEffectsText()
    {
        //Perk Effect
        Card.InfoItem perk = Card.GetInfoItemPerk(true);
        if (perk != null)
        {

            perkEffect.SetActive(true);
            perkEffectText.text = perk.Description;
        }
        else
        {
            perkEffect.SetActive(false);
        }

        //Card Bonus
        if (Card.evolutionRecipeTargets.Count > 1)
        {
            List<Card.InfoItem> cardBonus = new List<Card.InfoItem>();
            Card.GetInfoItemCardEffect(ref cardBonus, Card.evolutionRecipeTargets[1], true);
            for (int i = 0; i < cardBonus.Count; i++)
            {
                if (i == 0)
                    bonusEffectText.text = cardBonus[i].Description;
                else
                    bonusEffectText.text += "\n" + cardBonus[i].Description;
            }
        }
    }

    /// <summary>
    /// Rebuilds the list from scratch each time the selection opens, with one button per duplicate.
    /// </summary>
    private void SetUpCardsSelection()
    {
        foreach (Transform child in cardsList.transform)
        {
            Destroy(child.gameObject);
        }

        List<Card> dupes = GetSRDupes(Card);

        foreach(Card c in dupes)
        {
            GameObject cardButtonGameObject = Instantiate(Singleton<Globals>.Instance.cardPrefab);
            CardButton dupeCardButton = cardButtonGameObject.GetComponent<CardButton>();
            dupeCardButton.transform.SetParent(cardsList.transform, false);
            if (dupeCardButton.GetComponent<Button>())
            {
                dupeCardButton.GetComponent<Button>().onClick.RemoveAllListeners();
                // Each button captures its own card. Clicking it selects that duplicate and sends
                // Back, and the return to the overview re-runs the preview with it. Ineligible
                // duplicates can also be picked, and CanMerge blocks them later.
                Card copy = c;
                dupeCardButton.GetComponent<Button>().onClick.AddListener(() =>
                {
                    SwapSelectedCard(copy);
                    _SM.SendEvent("Back");
                });
            }

            List<Card> cardsInDecks = Singleton<Session>.Instance.Player.GetCardsInDecks();
            // No else branch is needed here, because these buttons are created fresh each time.
            if (c.EvolutionLevel < 2 || cardsInDecks.Contains(c))
            {
                dupeCardButton.note.SetActive(true);
                dupeCardButton.noteText.text = c.EvolutionLevel >= 2 ? "MERGE_SR_CARD_IN_DECK".Localise() : "MERGE_SR_NOT_EVOLVED".Localise();
                dupeCardButton.Desaturate = true;
            }

            dupeCardButton.Card = c;
            dupeCardButton.UpdateAppearance(true);
        }
    }

    private void SwapSelectedCard(Card card)
    {
        SelectedDupe = card;
    }

    /// <summary>
    /// Opens a details window under this screen for the legendary as currently shown, including any
    /// preview evolution. The window is destroyed when its background is tapped, when its
    /// tap-to-continue button is pressed, or when it is closed through ButtonInputManager.
    /// </summary>
    public void ShowCardPreviewDetails()
    {
        GameObject go = GameObject.Instantiate(Globals.GetGlobals().cardDetailsWindow);
        go.transform.SetParent(transform, false);

        go.GetComponent<CardDetails>().detailsElements.mode = CardDetailsSharedElements.Mode.CardPackOpening;
        go.GetComponent<CardDetails>().Card = Card;
        go.GetComponent<Button>().onClick.AddListener(() =>
        {
            Destroy(go);
        });

        go.GetComponent<CardDetails>().tapToContinue.onClick.AddListener(() =>
        {
            Destroy(go);
        });
        Singleton<ButtonInputManager>.Instance.AddUIToClose(go.GetComponent<CardDetails>());
        go.GetComponent<CardDetails>().onClose = () =>
        {
            Destroy(go);
        };
    }

    /// <summary>
    /// Raises the card from its current evolution to newEvoLevel, recording one evolution result
    /// for each target of every level passed, and zeroes level and experience. For example, going
    /// from evolution 0 to 2 records level 0's targets, then level 1's. If the card is already at
    /// or above newEvoLevel, only level and experience change.
    /// </summary>
    private void MaxEvolveCard(int newEvoLevel)
    {
        Card.Level = 0;
        Card.Experience = 0;

        for (int i = Card.EvolutionLevel; i < newEvoLevel; ++i)
        {
            // Card.EvolutionLevel, not i, indexes the evolution levels; both advance together, one
            // step per pass.
            foreach (EvolutionLevel.TargetData target in Card.evolutionLevels[Card.EvolutionLevel].targets)
            {
                Card.AddEvolutionResult((target.target as IConfigResource).Id, Card.EvolutionLevel, 1);
            }
            Card.EvolutionLevel++;
        }
    }

    private void Merge()
    {
        // Drops the preview, so the card holds its snapshot state before the checks run.
        ResetCard();

        if (Card == null)
        {
            Debug.LogError("Error merging. The Legendary is null");
            return;
        }        

        // The in-deck message is only shown when the evolution is sufficient, since being in a
        // deck is then the remaining reason the merge is blocked.
        if (!CanMerge())
        {
            if (SelectedDupe != null && SelectedDupe.EvolutionLevel >= 2)
                Singleton<MessageBoxManager>.Instance.Enqueue("MERGE_NOT_AVAILABLE_CARD_IN_DECK".Localise(), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
            else
                Singleton<MessageBoxManager>.Instance.Enqueue("MERGE_NOT_AVAILABLE".Localise(), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
            return;
        }

        // A merge is allowed at any hero level. If no archetype for this card's class and element
        // has reached the level needed to equip a legendary, the player must confirm first.
        List<Archetype> archetypes = Singleton<Session>.Instance.Player.GetArchetypes(Card.archetypeClass,Card.CardElement);
        bool enoughLevel = false;
        foreach (Archetype archetype in archetypes)
        {
            if (archetype.Level >= Singleton<CardManager>.Instance.archetypeLevelToEquipLegendary)
            {
                enoughLevel = true;
            }
        }
        if (!enoughLevel)
        {
            string text = string.Format("MERGE_WARNING_HERO_LEVEL".Localise(), Singleton<CardManager>.Instance.archetypeLevelToEquipLegendary + 1);
            
            Singleton<MessageBoxManager>.Instance.Enqueue(text, false, new List<MessageBox.ButtonData>() { new MessageBox.ButtonDataAction("FE_YES".Localise(), (MessageBox.ButtonData o) => { DoMerge(); }), new MessageBox.ButtonData("FE_NO".Localise(), MessageBox.ButtonData.ButtonType.Cancel) });
        }
        else
        {
            DoMerge();
        }
    }

    /// <summary>
    /// Sends the merge command with both cards' persistence ids, and keeps the connecting overlay
    /// up until the response arrives.
    /// </summary>
    private void DoMerge()
    {
        Singleton<ConnectingUI>.Instance.Push();

        CommandManager.Command cmd = new CommandManager.Command();
        cmd.cmd = "merge_legendary_card";
        cmd.args.Add("legendary_id", Card.PersistenceId);
        cmd.args.Add("sr_id", SelectedDupe.PersistenceId);

        CommandManager.Packet p = new CommandManager.Packet();
        p.commands.Add(cmd);
        // The response is read as an array whose first element holds a resp object with a success
        // flag. On failure nothing changes locally and the screen stays on the overview. The
        // handler returns true in both cases.
        p.validate = (object response) =>
        {
            Singleton<ConnectingUI>.Instance.Pop();
            Debug.Log("Server  response: " + response);
            JArray jarray = response as JArray;
            JObject jo = jarray[0]["resp"] as JObject;
            bool success = (bool)jo["success"];
            if (success)
            {                
                // Evolving before CacheCard makes the merged state the new snapshot, so later
                // ResetCard calls keep it rather than reverting it. The duplicate's evolution is
                // read before the duplicate is removed from the collection.
                MaxEvolveCard(SelectedDupe.EvolutionLevel - 1);
                CacheCard();
                CardButton.UpdateAppearance(true);
                Singleton<Session>.Instance.Player.RemoveCard(SelectedDupe);
                if (Singleton<CardManagement>.Instance)
                    Singleton<CardManagement>.Instance.OnRemoveCards(new List<Card> { SelectedDupe });
                Analytics.OnMergeLegendary(Card, SelectedDupe);

                if(callback != null)          
                    callback();

                _SM.SendEvent("ShowResult");
            }


            return true;
        };

        Singleton<CommandManager>.Instance.SendImmediate(p);
    }

    /// <summary>
    /// A duplicate can only be consumed if one is selected, it is at evolution 2 or more, and it is
    /// in none of the player's decks.
    /// </summary>
    private bool CanMerge()
    {
        List<Card> cardsInDecks = Singleton<Session>.Instance.Player.GetCardsInDecks();
        return SelectedDupe != null && SelectedDupe.EvolutionLevel >= 2 && !cardsInDecks.Contains(SelectedDupe);
    }

    /// <summary>
    /// The results are copied into a new list, so evolution results added to the card later do not
    /// change the snapshot.
    /// </summary>
    private void CacheCard()
    {
        evolutionLevelCached = Card.EvolutionLevel;
        levelCached = Card.Level;
        experienceCached = Card.Experience;
        evolutionResultsCached = new List<Card.EvolutionResult>();
        foreach (Card.EvolutionResult res in Card.evolutionResults)
            evolutionResultsCached.Add(res);
    }

    /// <summary>
    /// Builds a new results list rather than reusing the cached one, so the next preview can add to
    /// the card's list without touching the snapshot.
    /// </summary>
    private void ResetCard()
    {
        Card.EvolutionLevel = evolutionLevelCached;
        Card.Level = levelCached;
        Card.Experience = experienceCached;
        Card.evolutionResults = new List<Card.EvolutionResult>();
        foreach (Card.EvolutionResult res in evolutionResultsCached)
            Card.evolutionResults.Add(res);
    }
}
