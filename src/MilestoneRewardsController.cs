/*
 * Drives a milestone rewards screen through a state machine on the same object. Initialise stores
 * the milestone list and scores, ActivateUI sends Activate, and entering the Count,
 * ReceivedRewards, Finished and Inactive states builds the screen, gives or displays rewards, and
 * tears the screens down. Score rises through IncrementScore. On Count the bar is tweened from
 * PreviousScore to Score, then OnCompleteCount picks the next state and moves PreviousScore up to
 * Score. Rewards are given either one by one as each milestone score is passed, or all together on
 * banking or at the maximum score. They are then read back from ReceivedRewardsManager under
 * rewardCategory for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Onboarding;
using UnityEngine;

public partial class MilestoneRewardsController : MonoBehaviour
{
  /// <summary>The milestone screen (a MilestoneRewardsUI) built on each count.</summary>
  public GameObject uiPrefab;

  /// <summary>The RewardsReceivedUI shown once milestone rewards have been given.</summary>
  public GameObject rewardsReceivedPrefab;

  /// <summary>Category under which the milestones' rewards are filed with ReceivedRewardsManager.</summary>
  public string rewardCategory = "milestone";

  /// <summary>Give each milestone's rewards as soon as its score is reached (arena), rather than
  /// all at once when they are banked (gauntlet).</summary>
  public bool giveRewardsAutomatically;

  /// <summary>
  /// Set in Awake when a BossLairManager sits on the same object; it turns on large wildcards, the
  /// boss lair points icon and the boss-lair flag passed to GiveRewards.
  /// </summary>
  private bool isBossLair;

  private int score;

  public GameObject UI { get; set; }
    
  public GameObject RewardsReceivedUI { get; set; }
    
  public int PreviousScore { get; private set; }
    
  public int MaxScore { get; set; }
    
  public List<MilestoneReward> Milestones { get; private set; }
    
  /// <summary>
  /// Runs at most once for each time it is set: Deactivate calls it and then clears it, and Awake
  /// starts it out null.
  /// </summary>
  public Action OnDeactivate { get; set; }
    
  /// <summary>
  /// Set by ActivateUI; when false, the bank button stays hidden on the Count screen.
  /// </summary>
  private bool AllowBanking { get; set; }

  public int Score
  {
    get => this.score;
    set => this.score = value;
  }

  private void Awake()
  {
    this.OnDeactivate = (Action) null;
    this.isBossLair = (UnityEngine.Object) this.GetComponent<BossLairManager>() != (UnityEngine.Object) null;
  }

  /// <summary>
  /// Gives each milestone an equal share of the bar, whatever the gaps between scores. The result
  /// is the count of milestones reached plus the fraction of the way from the previous to the next
  /// milestone score, divided by the milestone count. Example: milestones 5, 10, 20 and counting 12
  /// give 2 reached and a fraction of (12 − 10) / (20 − 10) = 0.2, so (2 + 0.2) / 3 ≈ 0.73.
  /// Counting 3 gives (0 + 3/5) / 3 = 0.2.
  /// </summary>
  public float GetProgress(float counting)
  {
    float reachedCount = (float) this.Milestones.FindAll((Predicate<MilestoneReward>) (x => (double) x.score <= (double) counting)).Count;
    float fraction = (counting - (float) this.GetPreviousMilestoneScore((int) counting)) / (float) (this.GetNextMilestoneScore((int) counting) - this.GetPreviousMilestoneScore((int) counting));
    return (reachedCount + fraction) / (float) this.Milestones.Count;
  }

  /// <summary>
  /// Steps one point at a time so that, in automatic mode, each milestone whose score equals some
  /// running total is found by exact match and given. Adding s in one jump would pass the
  /// milestones in between without a match. A zero or negative s changes nothing.
  /// </summary>
  public void IncrementScore(int s)
  {
    for (int index = 0; index < s; ++index)
    {
      ++this.Score;
      if (this.giveRewardsAutomatically)
      {
        MilestoneReward milestoneReward = this.Milestones.Find((Predicate<MilestoneReward>) (x => x.score == this.score));
        if ((UnityEngine.Object) milestoneReward != (UnityEngine.Object) null)
          milestoneReward.GiveRewards(this.rewardCategory, this.isBossLair);
      }
    }
  }

  /// <summary>
  /// Milestones passed in the current count: score above PreviousScore and at most Score.
  /// OnCompleteCount reads this before it moves PreviousScore up, so the order there matters.
  /// </summary>
  private List<MilestoneReward> NewMilestones
  {
    get
    {
      return this.Milestones.FindAll((Predicate<MilestoneReward>) (x => x.score > this.PreviousScore && x.score <= this.Score));
    }
  }

  /// <summary>
  /// Highest milestone score at or below s, or 0 when there is none, which also serves as the bar's
  /// starting point in GetProgress.
  /// </summary>
  private int GetPreviousMilestoneScore(int s)
  {
    MilestoneReward previousMilestone = (MilestoneReward) null;
    foreach (MilestoneReward milestone in this.Milestones)
    {
      if (milestone.score <= s && ((UnityEngine.Object) previousMilestone == (UnityEngine.Object) null || milestone.score > previousMilestone.score))
        previousMilestone = milestone;
    }
    return !((UnityEngine.Object) previousMilestone == (UnityEngine.Object) null) ? previousMilestone.score : 0;
  }

  /// <summary>
  /// Lowest milestone score strictly above s, or 0 when s is at or past every milestone.
  /// </summary>
  private int GetNextMilestoneScore(int s)
  {
    MilestoneReward nextMilestone = (MilestoneReward) null;
    foreach (MilestoneReward milestone in this.Milestones)
    {
      if (milestone.score > s && ((UnityEngine.Object) nextMilestone == (UnityEngine.Object) null || milestone.score < nextMilestone.score))
        nextMilestone = milestone;
    }
    return !((UnityEngine.Object) nextMilestone == (UnityEngine.Object) null) ? nextMilestone.score : 0;
  }

  public int PreviousMilestoneScore => this.GetPreviousMilestoneScore(this.score);

  /// <summary>
  /// The milestone being worked towards: the lowest one above the score, or the highest one once
  /// all are passed. It is null only when the list is empty.
  /// </summary>
  public MilestoneReward CurrentMilestone
  {
    get
    {
      MilestoneReward nextMilestone = (MilestoneReward) null;
      MilestoneReward highestMilestone = (MilestoneReward) null;
      foreach (MilestoneReward milestone in this.Milestones)
      {
        if (milestone.score > this.score && ((UnityEngine.Object) nextMilestone == (UnityEngine.Object) null || milestone.score < nextMilestone.score))
          nextMilestone = milestone;
        if ((UnityEngine.Object) highestMilestone == (UnityEngine.Object) null || (double) highestMilestone.score < (double) milestone.score)
          highestMilestone = milestone;
      }
      return !((UnityEngine.Object) nextMilestone == (UnityEngine.Object) null) ? nextMilestone : highestMilestone;
    }
  }

  public int CompletedMilestones
  {
    get
    {
      // Counts every milestone at or below the current score.
      return this.Milestones.FindAll((Predicate<MilestoneReward>) (x => x.score <= this.score)).Count;
    }
  }

  /// <summary>
  /// Looks for a canvas in this order: the front end's canvas, the game's main canvas, then any
  /// canvas in the scene. An error is logged if none is found.
  /// </summary>
  private GameObject InstantiateUI(GameObject prefab)
  {
    Canvas canvas = (Canvas) null;
    if ((bool) (UnityEngine.Object) Singleton<FrontEnd>.Instance)
      canvas = Singleton<FrontEnd>.Instance.FrontEndCanvas;
    else if ((bool) (UnityEngine.Object) Game.Instance)
      canvas = Game.Instance.MainCanvas;
    else
      canvas = UnityEngine.Object.FindObjectOfType<Canvas>();
    if ((UnityEngine.Object) canvas == (UnityEngine.Object) null)
      UnityEngine.Debug.LogError((object) "Couldn't find canvas to put rewards ui into");
    GameObject uiObject = UnityEngine.Object.Instantiate<GameObject>(prefab);
    // worldPositionStays false keeps the prefab's local layout under the canvas instead of
    // preserving its world position.
    uiObject.transform.SetParent(canvas.transform, false);
    return uiObject;
  }

  /// <summary>
  /// Called on each transition of the state machine; only moves into Count, ReceivedRewards,
  /// Finished and Inactive do anything.
  /// </summary>
  public void OnStateMachineStateChange(StateMachine.StateChange change)
  {
    if (change.To == "Count")
    {
      this.UI = this.InstantiateUI(this.uiPrefab);
      MilestoneRewardsUI milestoneUI = this.UI.GetComponent<MilestoneRewardsUI>();
      milestoneUI.bankRewards.onClick.AddListener((UnityEngine.Events.UnityAction) (() => this.BankRewards()));
      milestoneUI.doLargeWildcards = this.isBossLair;
      if (this.isBossLair)
        milestoneUI.SetPointsIcon(Singleton<Globals>.Instance.bossLairPointsIcon);
      // Controller and the score fields are set before CountingScore because its setter clamps to
      // MaxScore and calls Refresh, which does nothing until Controller is set.
      milestoneUI.Controller = this;
      milestoneUI.Milestones = this.Milestones;
      milestoneUI.Score = this.Score;
      milestoneUI.MaxScore = this.MaxScore;
      milestoneUI.CountingScore = (float) this.PreviousScore;
      if ((UnityEngine.Object) this.GetComponent<Pit>() != (UnityEngine.Object) null)
      {
        milestoneUI.GameMode = MilestoneRewardsUI.Mode.Pit;
        PitEvent pitEvent = (PitEvent) null;
        // Prefers the player's own arena event for the title, falling back to the current event;
        // with neither, the prefab's title stays.
        if ((UnityEngine.Object) Singleton<Pit>.Instance.PlayerEvent != (UnityEngine.Object) null)
          pitEvent = Singleton<Pit>.Instance.PlayerEvent;
        else if ((UnityEngine.Object) Singleton<Pit>.Instance.CurrentEvent != (UnityEngine.Object) null)
          pitEvent = Singleton<Pit>.Instance.CurrentEvent;
        if ((UnityEngine.Object) pitEvent != (UnityEngine.Object) null)
          milestoneUI.title.text = string.Format("Arena - {0}".Localise("ARENA_REWARDS_TITLE"), (object) pitEvent.eventName.Localise());
      }
      else if ((UnityEngine.Object) this.GetComponent<Catacombs>() != (UnityEngine.Object) null)
      {
        milestoneUI.GameMode = MilestoneRewardsUI.Mode.Catacombs;
        milestoneUI.title.text = string.Format("Gauntlet - {0}".Localise("GAUNTLET_REWARDS_TITLE"), (object) Singleton<Catacombs>.Instance.CurrentLevel.name.Localise());
      }
      // The bank button shows only when rewards are not automatic, the maximum is not reached,
      // ActivateUI allowed banking, and at least one milestone is already reached.
      if (this.giveRewardsAutomatically || this.MaxScore == this.Score)
        milestoneUI.bankRewards.gameObject.SetActive(false);
      else if (!this.AllowBanking)
        milestoneUI.bankRewards.gameObject.SetActive(false);
      else if (this.Milestones.Find((Predicate<MilestoneReward>) (x => x.score <= this.Score)) == null)
        milestoneUI.bankRewards.gameObject.SetActive(false);
      else
        milestoneUI.bankRewards.gameObject.SetActive(true);
      milestoneUI.continueButton.onClick.AddListener((UnityEngine.Events.UnityAction) (() => this.Deactivate()));
      milestoneUI.backButton.onClick.AddListener((UnityEngine.Events.UnityAction) (() => this.Deactivate()));
      milestoneUI.dimmerButton.onClick.AddListener((UnityEngine.Events.UnityAction) (() => this.Deactivate()));
      // Tweens the shown count linearly from PreviousScore to Score over one second, calling
      // OnUpdateCount each frame and OnCompleteCount at the end. With no change it completes at
      // once, so the state machine still moves on.
      if (this.PreviousScore != this.Score)
        iTween.ValueTo(this.gameObject, iTween.Hash((object) "from", (object) (float) this.PreviousScore, (object) "to", (object) (float) this.Score, (object) "time", (object) 1f, (object) "onupdatetarget", (object) this.gameObject, (object) "onupdate", (object) "OnUpdateCount", (object) "oncompletetarget", (object) this.gameObject, (object) "oncomplete", (object) "OnCompleteCount", (object) "easetype", (object) iTween.EaseType.linear));
      else
        this.OnCompleteCount();
    }
    else if (change.To == "ReceivedRewards")
    {
      bool hasFragments = false;
      List<MilestoneReward> reachedMilestones = this.Milestones.FindAll((Predicate<MilestoneReward>) (x => x.score <= this.score));
      // Banked mode clears all received rewards, then gives every reached milestone at once. The
      // screen's count is reset to 0 because those milestones have been cashed in.
      if (!this.giveRewardsAutomatically)
      {
        Singleton<ReceivedRewardsManager>.Instance.Clear();
        foreach (MilestoneReward milestoneReward in reachedMilestones)
        {
          milestoneReward.GiveRewards(this.rewardCategory, this.isBossLair);
          if (milestoneReward.ContainsFragments())
            hasFragments = true;
        }
        this.UI.GetComponent<MilestoneRewardsUI>().CountingScore = 0.0f;
        this.UI.GetComponent<MilestoneRewardsUI>().Score = 0;
      }
      else if (reachedMilestones.Count > 0 && reachedMilestones[reachedMilestones.Count - 1].ContainsFragments())
        hasFragments = true;
      this.UI.GetComponent<MilestoneRewardsUI>().bankRewards.gameObject.SetActive(false);
      // When nothing was filed under rewardCategory, the flow ends straight away with Finished.
      if (Singleton<ReceivedRewardsManager>.Instance.HasRewards(this.rewardCategory))
      {
        if ((UnityEngine.Object) this.GetComponent<Catacombs>() != (UnityEngine.Object) null)
          Analytics.OnCatacombsRewards(this.rewardCategory);
        else if ((UnityEngine.Object) this.GetComponent<Pit>() != (UnityEngine.Object) null)
          Analytics.OnPitRewards(this.rewardCategory);
        this.RewardsReceivedUI = this.InstantiateUI(this.rewardsReceivedPrefab);
        // Reparented to the front end canvas whichever canvas InstantiateUI found.
        this.RewardsReceivedUI.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
        this.RewardsReceivedUI.GetComponent<RewardsReceivedUI>().GenerateUI(this.rewardCategory);
        // Cleared after GenerateUI has read the category, so the same rewards are not listed again
        // next time.
        Singleton<ReceivedRewardsManager>.Instance.Clear(this.rewardCategory);
        if (hasFragments)
          Singleton<OnboardingManager>.Instance.SendEvent("FragmentsIntro1");
        // In the gauntlet, dismissing also closes this screen, backs the gauntlet UI out and
        // restarts level choice from level 0 with Level set to -1.
        if ((UnityEngine.Object) this.GetComponent<Catacombs>() != (UnityEngine.Object) null)
          this.RewardsReceivedUI.GetComponent<RewardsReceivedUI>().SetupDismissButtons((Action) (() =>
          {
            this.GetComponent<StateMachine>().SendEvent("Finished");
            this.GetComponent<StateMachine>().SendEvent("Deactivate");
            Singleton<CatacombsUI>.Instance.GetComponent<StateMachine>().SendEvent("Back");
            this.GetComponent<Catacombs>().Level = -1;
            this.GetComponent<Catacombs>().ChooseLevel(0, true);
          }));
        else
          this.RewardsReceivedUI.GetComponent<RewardsReceivedUI>().SetupDismissButtons((Action) (() => this.GetComponent<StateMachine>().SendEvent("Finished")));
      }
      else
        this.GetComponent<StateMachine>().SendEvent("Finished");
    }
    else if (change.To == "Finished")
    {
      if ((UnityEngine.Object) this.RewardsReceivedUI != (UnityEngine.Object) null)
      {
        UnityEngine.Object.Destroy((UnityEngine.Object) this.RewardsReceivedUI.gameObject);
        this.RewardsReceivedUI = (GameObject) null;
      }
    }
    else
    {
      // Only a move into Inactive from a named state tears down; a transition whose From is empty
      // is ignored.
      if (!(change.To == "Inactive") || !(change.From != string.Empty))
        return;
      // Backs the boss lair UI out only while it is still on the milestone screen.
      if ((UnityEngine.Object) Singleton<BossLairUI>.Instance != (UnityEngine.Object) null && BossLairUI.SM.CurrentState == "MilestoneRewardsScreen")
        Singleton<BossLairUI>.Instance.OnBackPressed();
      if ((UnityEngine.Object) this.UI != (UnityEngine.Object) null)
        UnityEngine.Object.Destroy((UnityEngine.Object) this.UI);
    }
  }

  public bool IsActive() => this.GetComponent<StateMachine>().CurrentState != "Inactive";

  /// <summary>
  /// The callback is cleared after it runs, so one activation's handler cannot fire again on a
  /// later close.
  /// </summary>
  public void Deactivate()
  {
    this.GetComponent<StateMachine>().SendEvent("Deactivate");
    if (this.OnDeactivate == null)
      return;
    this.OnDeactivate();
    this.OnDeactivate = (Action) null;
  }

  /// <summary>
  /// Sends Finished before Deactivate, the same pair the gauntlet dismiss handler sends.
  /// </summary>
  public void CloseUI()
  {
    this.GetComponent<StateMachine>().SendEvent("Finished");
    this.GetComponent<StateMachine>().SendEvent("Deactivate");
  }

  /// <summary>
  /// Must be called before ActivateUI, since the Count state reads Milestones, PreviousScore and
  /// MaxScore. By default it also clears any rewards already filed under rewardCategory; passing
  /// false keeps them.
  /// </summary>
  public void Initialise(
    List<MilestoneReward> milestones,
    int previous_score,
    int max_score,
    bool clear_rewards = true)
  {
    this.PreviousScore = previous_score;
    this.MaxScore = max_score;
    this.Milestones = milestones;
    if (!clear_rewards)
      return;
    Singleton<ReceivedRewardsManager>.Instance.Clear(this.rewardCategory);
  }

  public void ActivateUI(bool allow_banking)
  {
    // Stored before Activate is sent, so the flag is already set if that event leads on to the
    // Count state.
    this.AllowBanking = allow_banking;
    this.GetComponent<StateMachine>().SendEvent("Activate");
  }

  /// <summary>
  /// Tween callback named in the ValueTo hash; each call goes through CountingScore's setter, which
  /// clamps the value and refreshes the rows.
  /// </summary>
  private void OnUpdateCount(float countingScore)
  {
    this.UI.GetComponent<MilestoneRewardsUI>().CountingScore = countingScore;
  }

  private void OnCompleteCount()
  {
    // && binds before ||: the received rewards state opens when new milestones were passed in
    // automatic mode, or whenever the maximum score is reached. Otherwise the flow finishes.
    if (this.NewMilestones.Count > 0 && this.giveRewardsAutomatically || this.Score == this.MaxScore)
      this.GetComponent<StateMachine>().SendEvent("DisplayReceivedRewards");
    else
      this.GetComponent<StateMachine>().SendEvent("Finished");
    this.UI.GetComponent<MilestoneRewardsUI>().CountingScore = (float) this.Score;
    // PreviousScore catches up, so the next Count tweens from here and NewMilestones starts empty.
    this.PreviousScore = this.Score;
  }

  /// <summary>
  /// Acts only on a gauntlet object, and asks for confirmation first because collecting resets
  /// gauntlet progress.
  /// </summary>
  public void BankRewards()
  {
    if (!((UnityEngine.Object) this.GetComponent<Catacombs>() != (UnityEngine.Object) null))
      return;
    Singleton<MessageBoxManager>.Instance.Enqueue("Are you sure you want to collect your rewards? Your progress in the Gauntlet will be reset".Localise("GAUNTLET_COLLECT_WARNING"), false, new List<MessageBox.ButtonData>()
    {
      (MessageBox.ButtonData) new MessageBox.ButtonDataAction("FE_YES".Localise(), (Action<MessageBox.ButtonData>) (o =>
      {
        Analytics.OnCatacombsCollectRewards();
        Singleton<ConnectingUI>.Instance.Push();
        Singleton<QuestManager>.Instance.OnCollectCatacombsReward(Singleton<Catacombs>.Instance.CurrentAttempt.level, Singleton<Catacombs>.Instance.DungeonIndex - 1);
        // Queues a catacombs_reset command. Its validator enters the received rewards state, logs
        // the response and pulls gauntlet data again, popping the connecting overlay once the pull
        // completes. The validator always returns true.
        Singleton<CommandManager>.Instance.AddPacket(new CommandManager.Packet() { commands = { new CommandManager.Command() { cmd = "catacombs_reset" } }, validate = (Func<object, bool>) (response =>
        {
          this.GetComponent<StateMachine>().SendEvent("DisplayReceivedRewards");
          Debug.Log((object) ("Server  response: " + response));
          Singleton<Catacombs>.Instance.Pull((Action) (() => Singleton<ConnectingUI>.Instance.Pop()));
          return true;
        }) });
      }), MessageBox.ButtonData.ButtonType.Generic),
      new MessageBox.ButtonData("FE_NO".Localise(), MessageBox.ButtonData.ButtonType.Cancel)
    }, (Func<bool>) null, (GameObject) null, (GameObject) null);
  }
}
