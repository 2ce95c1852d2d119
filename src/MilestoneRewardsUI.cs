/*
 * Shows a row of milestones with a progress bar and a score counter, filled in by
 * MilestoneRewardsController before Start runs. Start builds one row per milestone, widens the
 * layout to the front end canvas, centres the scroll on the first unreached milestone and writes
 * the subtitle. The controller then drives CountingScore, whose setter refreshes each row's
 * reached state. Update keeps the bar width and score text in step with the counted value, and
 * fades the rows in once their graphics report ready.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class MilestoneRewardsUI : MonoBehaviour
{
  /// <summary>Which feature's milestones are shown: arena points or gauntlet dungeons.</summary>
  public enum Mode
  {
    Pit,
    Catacombs
  }

  public Text title;
  public Text subTitle;
  public Text score;
  public Image pointsIcon;
  public Button bankRewards;
  public Button continueButton;
  public Button backButton;
  public Button dimmerButton;
  /// <summary>Shown under the bar in arena mode (rank info) and gauntlet mode (info) respectively.</summary>
  public GameObject rankItems;
  public GameObject infoItems;

  // Milestone list
  public GameObject milestonePrefab;
  public RectTransform milestoneContainer;
  public RectTransform milestoneContentContainer;
  public ScrollRect scroll;
  public RectTransform frameRect;
  public RectTransform progressRect;
  /// <summary>The progress bar; its width follows the controller's progress.</summary>
  public Image progress;
  /// <summary>Background colours cycled through the milestone rows.</summary>
  public List<Color> milestoneBackgroundTints = new List<Color>();
  /// <summary>
  /// Passed to every row built in Start.
  /// </summary>
  public bool doLargeWildcards;

  /// <summary>
  /// Value being counted up, clamped to MaxScore; it drives the bar, the score text and which rows
  /// show as reached.
  /// </summary>
  private float countingScore;
  /// <summary>
  /// Kept so that rows built later in Start get an icon set earlier through SetPointsIcon.
  /// </summary>
  private Sprite pointsIconOverride;
  private CanvasGroup milestoneContainerCanvas;
  /// <summary>
  /// Rows whose graphics are not ready yet; the row container stays faded out while any remain.
  /// </summary>
  private List<IOnDemandDisplayStatus> waitingForGraphics;

  public MilestoneRewardsUI.Mode GameMode { get; set; }

  public List<MilestoneReward> Milestones { get; set; }

  public MilestoneRewardsController Controller { get; set; }
    
  /// <summary>
  /// Write-only. Example: with MaxScore 20, setting 25 stores 20, and the rows are refreshed
  /// against that.
  /// </summary>
  public float CountingScore
  {
    set
    {
      this.countingScore = value;
      if ((double) this.countingScore > (double) this.MaxScore)
        this.countingScore = (float) this.MaxScore;
      this.Refresh();
    }
  }

  public int Score { get; set; }

  public int MaxScore { get; set; }

  private void Update()
  {
    if ((bool) (UnityEngine.Object) this.milestoneContainerCanvas && this.waitingForGraphics != null)
    {
      // Walks backwards so RemoveAt does not skip the entry after a removed one.
      for (int index = this.waitingForGraphics.Count - 1; index >= 0; --index)
      {
        if (this.waitingForGraphics[index].isReadyToDisplay)
          this.waitingForGraphics.RemoveAt(index);
      }
      float target = this.waitingForGraphics.Count != 0 ? 0.0f : 1f;
      // Moves alpha a fraction deltaTime × 20 of the way to the target each frame, fading rows in
      // once all are ready and out while any are pending.
      this.milestoneContainerCanvas.alpha = Mathf.Lerp(this.milestoneContainerCanvas.alpha, target, Time.deltaTime * 20f);
    }
    if (!(bool) (UnityEngine.Object) this.progress)
      return;
    RectTransform barParent = this.progress.transform.parent as RectTransform;
    RectTransform barTransform = this.progress.transform as RectTransform;
    float parentWidth = barParent.sizeDelta.x;
    Vector2 sizeDelta = barTransform.sizeDelta;
    // Bar width is the parent's width times the controller's progress; e.g. a parent 1000 wide at
    // progress 0.73 gives 730.
    sizeDelta.x = parentWidth * this.Controller.GetProgress(this.countingScore);
    barTransform.sizeDelta = sizeDelta;
    this.score.text = ((int) this.countingScore).ToString();
  }

  /// <summary>
  /// Reached rows show a tick in place of their title and points icon, and in arena mode are
  /// desaturated. Unreached rows show the milestone score with the points icon in arena mode, or a
  /// localised dungeon title without it in gauntlet mode.
  /// </summary>
  private void Refresh()
  {
    if (!(bool) (UnityEngine.Object) this.Controller)
      return;
    foreach (MilestoneRewardUI milestoneUI in this.GetComponentsInChildren<MilestoneRewardUI>())
    {
      if ((double) this.countingScore >= (double) milestoneUI.MilestoneReward.score)
      {
        if (this.GameMode == MilestoneRewardsUI.Mode.Pit)
          milestoneUI.SetDesaturation(milestoneUI.inactiveDesat);
        milestoneUI.title.gameObject.SetActive(false);
        milestoneUI.tick.gameObject.SetActive(true);
        milestoneUI.pointsIcon.gameObject.SetActive(false);
      }
      else if (this.GameMode == MilestoneRewardsUI.Mode.Pit)
      {
        milestoneUI.title.text = string.Format("{0}", (object) milestoneUI.MilestoneReward.score);
        milestoneUI.pointsIcon.gameObject.SetActive(true);
      }
      else
      {
        milestoneUI.title.text = string.Format("Dungeon {0}".Localise("GAUNTLET_MILESTONE_TITLE"), (object) milestoneUI.MilestoneReward.score);
        milestoneUI.pointsIcon.gameObject.SetActive(false);
      }
    }
  }

  private void Start()
  {
    this.waitingForGraphics = new List<IOnDemandDisplayStatus>();
    this.milestoneContainerCanvas = ((Component) this.milestoneContentContainer).GetComponent<CanvasGroup>();
    if ((UnityEngine.Object) this.milestoneContainerCanvas == (UnityEngine.Object) null)
      this.milestoneContainerCanvas = ((Component) this.milestoneContentContainer).gameObject.AddComponent<CanvasGroup>();
    RectTransform scrollTarget = (RectTransform) null;
    for (int index = 0; index < this.Milestones.Count; ++index)
    {
      MilestoneReward milestone = this.Milestones[index];
      GameObject milestoneObject = UnityEngine.Object.Instantiate<GameObject>(this.milestonePrefab);
      milestoneObject.transform.SetParent(this.milestoneContainer, false);
      MilestoneRewardUI milestoneUI = milestoneObject.GetComponent<MilestoneRewardUI>();
      milestoneUI.doLargeWildcards = this.doLargeWildcards;
      if ((UnityEngine.Object) this.pointsIconOverride != (UnityEngine.Object) null)
        milestoneUI.SetPointsIcon(this.pointsIconOverride);
      this.waitingForGraphics.Add((IOnDemandDisplayStatus) milestoneUI);
      milestoneUI.MilestoneReward = milestone;
      milestoneUI.Populate();
      // Tints cycle by index: with three colours, rows 0, 3 and 6 share the first one.
      if (this.milestoneBackgroundTints.Count > 0)
        milestoneUI.background.color = this.milestoneBackgroundTints[index % this.milestoneBackgroundTints.Count];
      // The scroll target is the first milestone above Score, or the last row when every milestone
      // is reached.
      if ((UnityEngine.Object) scrollTarget == (UnityEngine.Object) null && (this.Score < milestone.score || index == this.Milestones.Count - 1))
        scrollTarget = milestoneObject.transform as RectTransform;
    }
    if ((bool) (UnityEngine.Object) scrollTarget)
    {
      RectTransform scrollTransform = ((Component) this.scroll).transform as RectTransform;
      RectTransform contentTransform = ((Component) this.milestoneContentContainer).transform as RectTransform;
      // Extra padding per side for canvases wider than 2048, converted to the content's local
      // units. A canvas width of 2448 at scale 1 gives 200 on each side; narrower canvases give
      // negative padding.
      int sidePadding = (int) (((double) ((RectTransform) ((Component) Singleton<FrontEnd>.Instance.FrontEndCanvas).transform).rect.width - 2048.0) / (2.0 * (double) ((Transform) contentTransform).localScale.x));
      LayoutGroup layoutGroup = ((Component) contentTransform).gameObject.GetComponent<LayoutGroup>();
      if ((bool) (UnityEngine.Object) layoutGroup)
      {
        layoutGroup.padding.left += sidePadding;
        layoutGroup.padding.right += sidePadding;
      }
      // Rebuilt at once so the container sizes and the scroll target's position read below reflect
      // the new rows and padding.
      LayoutRebuilder.ForceRebuildLayoutImmediate(contentTransform);
      Vector2 frameSize = this.frameRect.sizeDelta;
      Vector2 frameContainerSize = (((Component) this.milestoneContainer).transform as RectTransform).sizeDelta;
      // The frame is kept 10 wider than the row container, while the progress bar below matches it
      // exactly.
      frameSize.x = frameContainerSize.x + 10f;
      this.frameRect.sizeDelta = frameSize;
      Vector2 progressSize = this.progressRect.sizeDelta;
      Vector2 progressContainerSize = (((Component) this.milestoneContainer).transform as RectTransform).sizeDelta;
      progressSize.x = progressContainerSize.x;
      this.progressRect.sizeDelta = progressSize;
      // Centres the target row by shifting the content by the row's scaled x. The shift is clamped
      // to half of how far the scaled content overflows the viewport, so the content's edges are
      // not pulled inside the view. Content narrower than the viewport gets no shift.
      float targetX = ((Transform) scrollTarget).localPosition.x * ((Transform) contentTransform).localScale.x;
      float maxOffset = (contentTransform.rect.width * ((Transform) contentTransform).localScale.x - scrollTransform.rect.width) * 0.5f;
      if ((double) maxOffset < 0.0)
        maxOffset = 0.0f;
      if ((double) targetX > (double) maxOffset)
        targetX = maxOffset;
      else if ((double) targetX < -(double) maxOffset)
        targetX = -maxOffset;
      Vector3 localPosition = ((Transform) contentTransform).localPosition;
      localPosition.x = -targetX;
      ((Transform) contentTransform).localPosition = localPosition;
    }
    // Runs once now so the bar and score text are right on the first frame.
    this.Update();
    if (this.Score == this.MaxScore)
    {
      this.subTitle.text = string.Empty;
    }
    else
    {
      // nextMilestoneScore is the first milestone score strictly above Score, or 0 when none is left. Example:
      // milestones 5, 10, 20 and Score 12 give 20, so the next milestone is 8 points away.
      List<int> scores = new List<int>();
      this.Milestones.ForEach((Action<MilestoneReward>) (milestone => scores.Add(milestone.score)));
      scores.Add(this.Score);
      scores.Sort();
      int nextMilestoneScore = 0;
      for (int index = 0; index < scores.Count; ++index)
      {
        if (scores[index] > this.Score)
        {
          nextMilestoneScore = scores[index];
          break;
        }
      }
      if (this.GameMode == MilestoneRewardsUI.Mode.Pit)
      {
        // 0 means no milestone is left above Score, so only the current score is shown.
        if (nextMilestoneScore == 0)
          this.subTitle.text = string.Format("ARENA_CURRENT_SCORE".Localise(), (object) this.Score);
        else
          this.subTitle.text = string.Format("Current Score: {0}. Next milestone in {1} points".Localise("ARENA_MILESTONES_UI_TITLE"), (object) this.Score, (object) (nextMilestoneScore - this.Score));
        this.rankItems.SetActive(true);
        this.infoItems.SetActive(false);
      }
      else
      {
        // In gauntlet mode milestone scores are dungeon numbers, so the next score is shown as the
        // dungeon to complete.
        this.subTitle.text = string.Format("Complete Dungeon {0} for next reward".Localise("GAUNTLET_MILESTONES_UI_TITLE"), (object) nextMilestoneScore);
        this.rankItems.SetActive(false);
        this.infoItems.SetActive(true);
      }
    }
    // Starts the rows hidden if any graphic is still pending; Update then fades them in.
    if ((UnityEngine.Object) this.milestoneContainerCanvas != (UnityEngine.Object) null)
    {
      for (int index = 0; index < this.waitingForGraphics.Count; ++index)
      {
        if (!this.waitingForGraphics[index].isReadyToDisplay)
        {
          this.milestoneContainerCanvas.alpha = 0.0f;
          break;
        }
      }
    }
    this.Refresh();
  }

  /// <summary>
  /// The controller calls this right after instantiation, before Start has built any rows, so the
  /// stored override is what reaches them. Rows already present are updated directly.
  /// </summary>
  public void SetPointsIcon(Sprite newPointsIcon)
  {
    this.pointsIconOverride = newPointsIcon;
    this.pointsIcon.sprite = newPointsIcon;
    foreach (MilestoneRewardUI milestoneUI in this.GetComponentsInChildren<MilestoneRewardUI>())
      milestoneUI.SetPointsIcon(newPointsIcon);
  }
}
