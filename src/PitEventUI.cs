using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The arena event screen: the event's name, time left and featured cards ("Active"), or the
/// player's final standing in a finished tournament with a button to collect the rank reward
/// ("ShowResults"). Created with the arena windows and destroyed with them.
/// </summary>
public class PitEventUI : Singleton<PitEventUI>
{
    public GameObject ui;
    public GameObject detailsPanel;
    public GameObject resultsPanel;

    public Text eventName;
    public Text timeLeft;
    public Transform cardList;
    // A row with an Image for one featured card's icon
    public GameObject cardIconPrefab;

    public Text resultRank;
    public Text resultScore;
    public Button collectButton;
    public Button closeButton;

    private StateMachine SM;
    private ActivationController activation = new ActivationController();
    private PitEvent pitEvent;

    /// <summary>
    /// Runs when the player collects the rewards of a finished event.
    /// </summary>
    public Action OnCollectRewards { get; set; }

    public PitEvent PitEvent
    {
        get { return pitEvent; }
        set
        {
            pitEvent = value;
            Refresh();
        }
    }

    protected override bool Persistent
    {
        get { return false; }
    }

    public static bool IsActive()
    {
        return Singleton<PitEventUI>.Instance != null && Singleton<PitEventUI>.Instance.SM != null &&
            Singleton<PitEventUI>.Instance.SM.CurrentState != "Inactive";
    }

    protected override void Awake()
    {
        base.Awake();
        SM = GetComponent<StateMachine>();
    }

    private void Start()
    {
        activation.Add(ui, () => SM.CurrentState != "Inactive");
        activation.Add(detailsPanel, () => SM.CurrentState == "Active");
        activation.Add(resultsPanel, () => SM.CurrentState == "ShowResults");
        activation.Update();

        collectButton.onClick.AddListener(CollectRewards);
        if (closeButton)
        {
            closeButton.onClick.AddListener(() => SM.SendEvent("Deactivate"));
        }
    }

    private void Update()
    {
        activation.Update();

        if (SM.CurrentState == "Active" && timeLeft && pitEvent != null)
        {
            // The running event counts down to its end, an upcoming one to its start.
            int seconds = pitEvent == Singleton<Pit>.Instance.CurrentEvent
                ? Singleton<Pit>.Instance.SecondsToCurrentEventEnd
                : Singleton<Pit>.Instance.SecondsToNextEventStart;
            timeLeft.text = string.Format("{0:c}", new TimeSpan(0, 0, Mathf.Max(0, seconds)));
        }
    }

    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        activation.Update();

        if (change.To == "ShowResults")
        {
            resultRank.text = Singleton<Pit>.Instance.PlayerEventRank < 0
                ? "ARENA_UNRANKED".Localise()
                : (Singleton<Pit>.Instance.PlayerEventRank + 1).ToString();
            resultScore.text = Singleton<Pit>.Instance.Score.ToString();
        }
        else if (change.To == "Inactive")
        {
            OnCollectRewards = null;
        }
    }

    private void CollectRewards()
    {
        // The handler is taken before it runs, so a second tap cannot collect twice.
        Action collect = OnCollectRewards;
        OnCollectRewards = null;
        SM.SendEvent("Deactivate");
        if (collect != null)
        {
            collect();
        }
    }

    private void Refresh()
    {
        if (pitEvent == null)
        {
            return;
        }

        eventName.text = pitEvent.eventName.Localise();

        foreach (Transform child in cardList)
        {
            Destroy(child.gameObject);
        }

        // Icons were loaded with the arena windows (Pit.LoadUI).
        foreach (Card card in pitEvent.Cards)
        {
            GameObject go = Instantiate(cardIconPrefab);
            go.transform.SetParent(cardList, false);
            Image icon = go.GetComponentInChildren<Image>();
            if (icon && card.OnDemandIconImage != null && card.OnDemandIconImage.IsLoaded)
            {
                icon.sprite = card.OnDemandIconImage.GetReference();
            }
        }
    }
}
