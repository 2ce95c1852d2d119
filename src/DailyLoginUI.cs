/*
 * Runs the daily login calendar screen. A StateMachine on the same object moves between the
 * "Inactive", "Onboarding", "Active" and "RewardPopUp" states, and an ActivationController uses
 * that state to decide which of three windows is shown. Activate wires the dismiss buttons, loads
 * the current month's on-demand card behind the connecting overlay, then sends "Activate".
 * OnStateMachineStateChange builds the calendar grid and the month card on entering Active, builds
 * a card preview on Onboarding, and destroys all of them on Inactive. Each frame, Update turns
 * today's glow effects on or off depending on whether today's item is inside the scroll box.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;

public partial class DailyLoginUI : Singleton<DailyLoginUI> {
  /// <summary>
  /// Visibility rules are registered in Start and re-evaluated by activation.Update(), which runs
  /// on every state change and every frame.
  /// </summary>
  ActivationController activation = new ActivationController();
  public string rewardCategory = "daily_login";
  /// <summary>
  /// Only used to choose the scroll target in RefreshDailyRewards. With 6 columns, an unclaimed day
  /// 14 scrolls to item 8, one row earlier.
  /// </summary>
  public int numCols = 6;
  /// <summary>
  /// Cleared while a card details window is open so that Update stops re-enabling today's effects
  /// under it. Each close path of that window sets it back to true.
  /// </summary>
  bool ShouldShowEffects = true;

  // Calendar window
  public GameObject ui;
  public Button backButton;
  public Button claimButton;
  public GameObject rewardPrefab;
  public GameObject rewardsList;
  public GameObject rewardsScrollRect;
  public GameObject rewardsScrollbar;
  public Text progressText;
  public Image progressBar;
  public GameObject cardContainer;
  public GameObject srPreviewContainer;
  public GameObject effects;

  // First-time (onboarding) window
  public GameObject onboardingWindow;
  public Button onboardingClaimNowButton;

  // Reward pop-up
  public RewardsReceivedUI rewardPopUp;
  public GameObject srCardPostion;

  /// <summary>
  /// Fetched in Awake from this GameObject. States and events are plain strings, so names must
  /// match the state machine's setup exactly.
  /// </summary>
  StateMachine _SM;
  GameObject awardedSRCard;

  public StateMachine SM {
    get { return _SM; }
  }

  protected override void Awake() {
    base.Awake();
    _SM = GetComponent<StateMachine>();
  }

  public void Start() {
    // The calendar stays visible under RewardPopUp because only Inactive and Onboarding hide it.
    // It is also hidden while the player is in fragments onboarding.
    activation.Add(ui, () => (_SM.CurrentState != "Inactive" &&
          _SM.CurrentState != "Onboarding" &&
          !Singleton<Session>.Instance.Player.PlayerCurrentlyOnFragmentsOnboarding()), false);
    activation.Add(onboardingWindow, () => _SM.CurrentState == "Onboarding", false);
    activation.Add(rewardPopUp.gameObject, () => _SM.CurrentState == "RewardPopUp", false);
  }

  protected override bool Persistent {
    get { return false; }
  }

  /// <summary>
  /// The same dismiss action goes on the back button and on the calendar's own Button. If today is
  /// already claimed it closes the screen; otherwise it claims today's reward.
  /// </summary>
  public void Activate() {
    SetupDismissButtons(() => {
        if (Singleton<DailyLogin>.Instance.CurrentDayAlreadyClaimed()) {
      Deactivate();
    }
    else {
      GiveTodaysReward();
    }
});
    StartCoroutine(ActivateFirstTime());
  }

  public bool IsActive() {
    return _SM.CurrentState != "Inactive";
  }

  /// <summary>
  /// Starts the card's Load coroutine and polls IsLoaded once per frame. The ConnectingUI Push/Pop
  /// pair keeps the overlay up until the card exists, and only then does the state machine get
  /// "Activate".
  /// </summary>
  IEnumerator ActivateFirstTime() {
    int index = Singleton<DailyLogin>.Instance.GetCurrentMonth();
    OnDemandCard on_demand_card = Singleton<DailyLogin>.Instance.cards[index];
    Singleton<ConnectingUI>.Instance.Push();

    StartCoroutine(on_demand_card.Load(this));

    while (!on_demand_card.IsLoaded) {
      yield return null;
    }
    Singleton<ConnectingUI>.Instance.Pop();

    DoActivate();
  }

  public void DoActivate() {
    _SM.SendEvent("Activate");
  }

  public void Deactivate() {
    _SM.SendEvent("Deactivate");
    // Closing also tells the onboarding manager to move on to "Map".
    Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("Map");
  }

  /// <summary>
  /// The childCount check matters because item children only exist after RefreshDailyRewards has
  /// run. Before that, or after cleanup, nothing is touched.
  /// </summary>
  void DeactivateEffectsTodaysReward() {
    var currentDay = Singleton<DailyLogin>.Instance.GetCurrentDay();
    if (rewardsList && rewardsList.transform.childCount > currentDay) {
      var d = rewardsList.transform.GetChild(currentDay).GetComponent<DailyLoginItem>();
      d.DeactivateEffects();
    }
  }

  public void ShowRewardPopUp() {
    effects.SetActive(false);
    // string.Format with no arguments just returns the key, which is then localised.
    rewardPopUp.title.text = string.Format("DAILY_LOGIN_CALENDAR_TODAYS_REWARD").Localise();
    DeactivateEffectsTodaysReward();
    _SM.SendEvent("ShowRewardPopUp");
  }

  public void ShowSRCardRewardPopUp(GameObject srcard_ref) {
    effects.SetActive(true);
    rewardPopUp.title.text = string.Format("DAILY_LOGIN_CALENDAR_SUPER_RARE_CARD").Localise();
    // The card is parented to the front end's overlay canvas, not to this screen, at the local
    // position of srCardPostion. CleanUpSRCard destroys it through awardedSRCard.
    awardedSRCard = InstantiateCard(srcard_ref, Singleton<FrontEnd>.Instance.OverlayCanvas.transform, srCardPostion.transform.localPosition);
    _SM.SendEvent("ShowRewardPopUp");
  }

  public void Back() {
    _SM.SendEvent("Back");
  }

  public void OnStateMachineStateChange(StateMachine.StateChange change) {
    // activation.Update() runs first so that window visibility matches the new state before its
    // contents are built.
    activation.Update();
    if (change.To == "Active") {
      if (change.From == "Onboarding") {
        // Switching the list off and on makes its layout recompute its size.
        rewardsList.gameObject.SetActive(false);  //hack to force fit size
        rewardsList.gameObject.SetActive(true);  //hack to force fit size
      }
      else {
        // Coming back from the pop-up keeps the existing month card. Every other entry into Active
        // rebuilds it.
        if (change.From != "RewardPopUp") {
          RefreshSRCard();
        }
        RefreshDailyRewards();
        float preferredHeight = LayoutUtility.GetPreferredHeight(rewardsList.transform as RectTransform);
        // The scrollbar is shown only when the list's preferred height is taller than the visible
        // scroll rect.
        rewardsScrollbar.gameObject.SetActive((preferredHeight > rewardsScrollRect.GetComponent<RectTransform>().rect.height));


        // Shows the calendar tease once, until the onboarding manager reports that step as
        // completed.
        if (!Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("ShowCalendarLoginTease")) {
          _SM.SendEvent("ShowCalendarLoginTease");
        }
      }
    }
    else if (change.To == "Onboarding") {
      SetupSRCardPreview();
    }
    else if (change.To == "Inactive") {
      CleanUpSRCard();
      CleanUpDailyRewards();
    }
    else if (change.To == "RewardPopUp") {
      // The pop-up is built from the pending rewards of rewardCategory before Clear empties that
      // category, so the order of these two calls matters.
      rewardPopUp.GenerateUI(rewardCategory);
      rewardPopUp.GetComponent<RewardsReceivedUI>().SetupDismissButtons(() => {
          Deactivate();
          rewardPopUp.gameObject.SetActive(false);
      });
      Singleton<ReceivedRewardsManager>.Instance.Clear(rewardCategory);
    }
  }

  void Update() {
    // The scroll rect's active state is sampled before activation.Update() so that its first frame
    // of becoming visible can be detected and the list layout re-fitted.
    bool oldScrollActive = rewardsScrollRect.activeInHierarchy;
    activation.Update();
    if (!oldScrollActive && rewardsScrollRect.activeInHierarchy) {
      rewardsList.gameObject.SetActive(false);  //hack to force fit size
      rewardsList.gameObject.SetActive(true);  //hack to force fit size
    }
    if (_SM.CurrentState == "Active") {
      if (ShouldShowEffects) {
        if (!Singleton<DailyLogin>.Instance.CurrentDayAlreadyClaimed()) {
          var currentDay = Singleton<DailyLogin>.Instance.GetCurrentDay();
          if (rewardsList && rewardsList.transform.childCount > currentDay) {
            var r = rewardsList.transform.GetChild(currentDay).transform as RectTransform;
            var containerY = rewardsList.transform as RectTransform;
            var scrollBox = rewardsScrollRect.transform as RectTransform;
            // y is today's item's distance below the top of the scroll box. For example, an item
            // at -300 in a list scrolled to 200 gives y = 100. Outside 0 to the box height, the
            // item is off screen and its effects are turned off.
            var y = -(r.anchoredPosition.y + containerY.anchoredPosition.y);

            var d = rewardsList.transform.GetChild(currentDay).GetComponent<DailyLoginItem>();
            if (y < 0 || y > scrollBox.rect.height) {
              d.DeactivateEffects();
            }
            else {
              d.ActivateEffects();
            }

          }
        }
      }
    }
  }

  /// <summary>
  /// Wraps a clone of the reference card in a new CardButton made from the global card prefab, at
  /// the given parent and local position. The clone is set to fully maxed out, and any child
  /// carrying Targeting is hidden. Returns the wrapper, not the inner card.
  /// </summary>
  GameObject InstantiateCard(GameObject reference, Transform parent, Vector3 localPosition) {
    GameObject card = Instantiate(Singleton<Globals>.Instance.cardPrefab) as GameObject;
    var newCard = card.GetComponent<CardButton>();
    newCard.transform.SetParent(parent.transform, false);
    newCard.transform.localPosition = localPosition;
    if (newCard) {
      var new_card = Instantiate(reference);
      new_card.GetComponent<Card>().SetAllMaxedOut();
      foreach (Transform child in new_card.transform) {
        if (child.GetComponent<Targeting>() != null) {
          child.gameObject.SetActive(false);
        }
      }
      new_card.transform.SetParent(newCard.transform, false);
      var real_card = new_card.GetComponent<Card>();
      newCard.SetCard(real_card);
    }
    return card;
  }

  void SetupSRCardPreview() {
    List<OnDemandCard> cards = Singleton<DailyLogin>.Instance.cards;
    int index = Singleton<DailyLogin>.Instance.GetCurrentMonth();
    // A preview is made only when the current month index falls within the cards list.
    if (cards.Count > index) {
      var card_prefab_instance = InstantiateCard(cards[index].GetReference(), srPreviewContainer.transform, Vector3.zero);
      // Existing listeners are removed so that the only click action is opening the card details.
      card_prefab_instance.GetComponent<Button>().onClick.RemoveAllListeners();
      card_prefab_instance.GetComponent<Button>().onClick.AddListener(() => {
        ShowCardDetails(card_prefab_instance.GetComponentInChildren<Card>());
      });
    }
  }

  void SetupDismissButtons(Action action) {
    if (backButton != null) {
      backButton.onClick.RemoveAllListeners();
      backButton.onClick.AddListener(() => {
          action();
      });
      // The back button is shown only after today is claimed. Until then, tapping the calendar,
      // which claims, is the way out.
      if (Singleton<DailyLogin>.Instance.CurrentDayAlreadyClaimed()) {
        backButton.gameObject.SetActive(true);
      }
      else {
        backButton.gameObject.SetActive(false);
      }
    }

    var button = ui.GetComponent<Button>();
    if (button != null) {
      button.onClick.RemoveAllListeners();
      button.onClick.AddListener(() => {
          action();
      });
    }

  }

  /// <summary>
  /// Same pattern as SetupDismissButtons, for the onboarding window's claim button and its own
  /// Button.
  /// </summary>
  public void SetupOnboardingDismissButtons(Action action) {
    if (onboardingClaimNowButton != null) {
      onboardingClaimNowButton.onClick.RemoveAllListeners();
      onboardingClaimNowButton.onClick.AddListener(() => {
          action();
      });
    }

    var button = onboardingWindow.GetComponent<Button>();
    if (button != null) {
      button.onClick.RemoveAllListeners();
      button.onClick.AddListener(() => {
          action();
      });
    }
  }

  void GiveTodaysReward() {
    // On the last day the reward is the month's super rare card instead of the regular daily
    // reward.
    if (Singleton<DailyLogin>.Instance.IsLastDay()) {
      GiveSRCard();
    }
    else {
      Singleton<DailyLogin>.Instance.ClaimTodaysReward();
    }
  }

  void GiveSRCard() {
    Singleton<DailyLogin>.Instance.ClaimSRCard();
  }

  void CleanUpSRCard() {
    // Each container is expected to hold at most one card, so a child is destroyed only when
    // exactly one is present.
    if (cardContainer && cardContainer.transform.childCount == 1) {
      Destroy(cardContainer.transform.GetChild(0).gameObject);
    }
    if (awardedSRCard) {
      Destroy(awardedSRCard);
    }
    if (srPreviewContainer && srPreviewContainer.transform.childCount == 1) {
      Destroy(srPreviewContainer.transform.GetChild(0).gameObject);
    }
  }

  void CleanUpDailyRewards() {
    if (rewardsList) {
      // Children are removed from last to first and detached before Destroy. Destroy only takes
      // effect at the end of the frame, so detaching takes them out of the layout at once and
      // keeps them apart from the items RefreshDailyRewards adds straight after.
      for (int i = rewardsList.transform.childCount - 1; i >= 0; i--) {
        Transform child = rewardsList.transform.GetChild(i);
        child.SetParent(null, false);
        Destroy(child.gameObject);
      }
    }
  }

  void ChangeClaimButtonStatus(bool active) {
    var btn = claimButton.GetComponent<UIDesaturate>();
    var delta = 1.0f;
    var isEnabled = false;
    // When active, desaturation is 0 and the button is enabled with a pulse. The claim listener is
    // wired only if the month card is present. When inactive, the button is fully desaturated and
    // its pulse removed.
    if (active) {
      delta = 0.0f;
      isEnabled = true;
      if (cardContainer && cardContainer.transform.childCount == 1) {
        claimButton.onClick.RemoveAllListeners();
        claimButton.onClick.AddListener(() => {
            GiveSRCard();
        });
      }
      claimButton.gameObject.AddComponent<UIPulse>();
    }
    else {
      Destroy(claimButton.gameObject.GetComponent<UIPulse>());
    }
    btn.SetDesaturation(delta);
    claimButton.enabled = isEnabled;
  }

  /// <summary>
  /// Replaces any existing month card with a fresh one in cardContainer; tapping it opens the card
  /// details.
  /// </summary>
  void RefreshSRCard() {
    if (!Singleton<DailyLogin>.Instance) {
      Debug.Log("Error! DailyLogin hasn't been instantiated");
      return;
    }
    CleanUpSRCard();
    List<OnDemandCard> cards = Singleton<DailyLogin>.Instance.cards;
    int index = Singleton<DailyLogin>.Instance.GetCurrentMonth();
    if (cards.Count > index) {
      var card = InstantiateCard(cards[index].GetReference(), cardContainer.transform, Vector3.zero);
      var card_prefab_instance = card;
      card.GetComponent<Button>().onClick.RemoveAllListeners();
      card.GetComponent<Button>().onClick.AddListener(() => {      ShowCardDetails(card_prefab_instance.GetComponentInChildren<Card>());});
    }

  }

  void InstantiateGO(RewardContainer reward, Transform parent) {

    var go = reward.CreateRewardGO(true);
    if (!go) {
      return;
    }

    var rewardUI = go.GetComponent<RewardUI>();
    // A created object without RewardUI is discarded. Otherwise its background is hidden and it is
    // centred in the slot.
    if (!rewardUI) {
      Destroy(go);
      return;
    }

    rewardUI.BG.gameObject.SetActive(false);
    go.transform.SetParent(parent.transform, false);
    go.transform.localPosition = Vector3.zero;
  }

  void InstantiateReward(int day, Transform parent) {
    RewardContainer reward = Singleton<DailyLogin>.Instance.GetReward(day);
    if (!reward) {
      return;
    }

    // On-demand card rewards that are not loaded yet are placed by a coroutine, so their slot
    // fills in a later frame.
    if (reward.IsOnDemandCard() && !reward.onDemandCard.IsLoaded) {
      StartCoroutine(InstantiateCardReward(reward, parent));
    }
    else {
      InstantiateGO(reward, parent);
    }
  }

  IEnumerator InstantiateCardReward(RewardContainer reward, Transform parent) {
    if (!reward.onDemandCard.IsLoaded) {
      Singleton<ConnectingUI>.Instance.Push();
      StartCoroutine(reward.onDemandCard.Load(this));
      while (!reward.onDemandCard.IsLoaded) {
        yield return null;
      }
      Singleton<ConnectingUI>.Instance.Pop();
    }

    InstantiateGO(reward, parent);
  }

  public void RefreshDailyRewards() {
    if (!Singleton<DailyLogin>.Instance) {
      Debug.Log("Error! DailyLogin hasn't been instantiated");
      return;
    }

    // Rebuilds one DailyLoginItem per daily reward, updates the progress text and bar, sets the
    // claim button, and scrolls to a target item.
    CleanUpDailyRewards();
    int collectedRewards = 0;
    int currentDay = Singleton<DailyLogin>.Instance.GetCurrentDay();

    RectTransform currentRewardRectTransform = null;

    int scrollToPositionDay = -1;
    // Example with numCols 6: an unclaimed day 14 scrolls to item 8, while day 5 or any claimed
    // day scrolls to the top item 0.
    if (currentDay >= 2 * numCols &&
        !Singleton<DailyLogin>.Instance.CurrentDayAlreadyClaimed()) {
      scrollToPositionDay = currentDay - numCols;
    }
    else {
      scrollToPositionDay = 0;
    }

    for (int i = 0; i < Singleton<DailyLogin>.Instance.GetNumDailyRewards(); i++) {
      GameObject prefab = Instantiate(rewardPrefab) as GameObject;
      DailyLoginItem itemScript = prefab.GetComponent<DailyLoginItem>();
      if (!itemScript) {
        Destroy(prefab);
        continue;
      }
      prefab.transform.SetParent(rewardsList.transform, false);
      prefab.transform.localPosition = Vector3.zero;

      // Days before today, and today once claimed, show their reward as collected and count toward
      // progress.
      if (i < currentDay) {// past day
        InstantiateReward(i, itemScript.rewardContainer.transform);
        itemScript.SetPastReward();
        collectedRewards++;
      }
      else if (i == currentDay) {
        if (Singleton<DailyLogin>.Instance.CurrentDayAlreadyClaimed()) {//claimed past day
          InstantiateReward(i, itemScript.rewardContainer.transform);
          itemScript.SetPastReward();
          collectedRewards++;
        }
        else { // current day
          bool instantiateForBonusPrize = true;
          // Only gems and wildcard days get their reward instantiated here. For other days nothing
          // is placed, and the flag passed to the item stays true.
          if (Singleton<DailyLogin>.Instance.IsGemsDay(i) || Singleton<DailyLogin>.Instance.IsWildcardDay(i)) {
            InstantiateReward(i, itemScript.rewardContainer.transform);
            instantiateForBonusPrize = false;
          }
          // Day numbers shown to the player are 1-based, so index i displays as i + 1.
          itemScript.SetCurrentReward(i + 1, instantiateForBonusPrize);
          var btn = itemScript.GetComponentInChildren<Button>();
          btn.enabled = true;
          // Today's item has its button enabled, and clicking it claims the same way the dismiss
          // action does.
          btn.onClick.AddListener(() => {
              GiveTodaysReward();
          });
        }
      }
      else { // future day
        bool instantiateForBonusPrize = true;
        if (Singleton<DailyLogin>.Instance.IsGemsDay(i) || Singleton<DailyLogin>.Instance.IsWildcardDay(i)) {
          InstantiateReward(i, itemScript.rewardContainer.transform);
          instantiateForBonusPrize = false;
        }
        itemScript.SetFutureReward(i + 1, instantiateForBonusPrize);
      }

      if (scrollToPositionDay == i) {
        currentRewardRectTransform = itemScript.gameObject.transform as RectTransform;
      }
    }
    // The claimed super rare card counts as one more collected reward toward GetNumTotalRewards.
    // For example, day 10 unclaimed with the card already claimed shows 11.
    if (Singleton<DailyLogin>.Instance.CurrentSRCardAlreadyClaimed()) {
      collectedRewards++;
    }
    progressText.text = String.Format("DAILY_LOGIN_CALENDAR_COLLECTED".Localise(),
        collectedRewards, Singleton<DailyLogin>.Instance.GetNumTotalRewards());
    progressBar.fillAmount = (float)collectedRewards / Singleton<DailyLogin>.Instance.GetNumTotalRewards();

    // The claim button is live only on the last day while the month card is still unclaimed.
    ChangeClaimButtonStatus(Singleton<DailyLogin>.Instance.IsLastDay() && !Singleton<DailyLogin>.Instance.CurrentSRCardAlreadyClaimed());

    if (currentRewardRectTransform != null) {
      // Forces a layout pass so the positions of the newly added items are real before they are
      // read.
      Canvas.ForceUpdateCanvases();
      RectTransform rewardsListRectTransform = (RectTransform)this.rewardsList.gameObject.transform;
      // The target item's offset from the list's origin is measured in scroll view space, less
      // half the item's size. Only the list's y position is changed, which scrolls that item to
      // the top.
      Vector2 dailyLoginItemCenterPositionRelativeToScrollView = (Vector2)rewardsScrollRect.transform.InverseTransformPoint(rewardsListRectTransform.position)
        - (Vector2)rewardsScrollRect.transform.InverseTransformPoint(currentRewardRectTransform.position)
        - currentRewardRectTransform.sizeDelta / 2;
      rewardsListRectTransform.anchoredPosition = new Vector2(rewardsListRectTransform.anchoredPosition.x, dailyLoginItemCenterPositionRelativeToScrollView.y);
      Canvas.ForceUpdateCanvases();
    }
  }

  void ShowCardDetails(Card card) {
    // Effects are turned off and paused so that they do not draw over the details window.
    DeactivateEffectsTodaysReward();
    ShouldShowEffects = false;

    GameObject CardDetailsInstance = Instantiate(Globals.GetGlobals().cardDetailsWindow);
    CardDetailsInstance.transform.SetParent(this.transform, false);
    CardDetailsInstance.GetComponent<CardDetails>().detailsElements.mode = CardDetailsSharedElements.Mode.CardPackOpening;
    CardDetailsInstance.GetComponent<CardDetails>().Card = card;
    // All three close paths, the background, tap to continue and the input manager's onClose,
    // restore effects and destroy the window.
    CardDetailsInstance.GetComponent<Button>().onClick.AddListener(() => {
        ShouldShowEffects = true;
        Destroy(CardDetailsInstance);
    });
    CardDetailsInstance.GetComponent<CardDetails>().tapToContinue.onClick.AddListener(() => {
        ShouldShowEffects = true;
        Destroy(CardDetailsInstance);
    });
    Singleton<ButtonInputManager>.Instance.AddUIToClose(CardDetailsInstance.GetComponent<CardDetails>());
    CardDetailsInstance.GetComponent<CardDetails>().onClose = () => {
        ShouldShowEffects = true;
        Destroy(CardDetailsInstance);
    };
  }

}
