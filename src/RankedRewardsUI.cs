/*
 * Builds the ranked rewards screen. It shows the player's rank or an unranked label, creates one
 * milestone card per entry in Rewards, and marks the card for the tier the rank falls in. All of
 * this happens once in Start, which reads the rank and tier from the Pit singleton, so Rewards
 * must be assigned before Start runs. After widening the layout padding for canvases wider than
 * 2048 and resizing the frame to fit the content, Start shifts the strip toward the chosen card.
 * That shift is clamped so the content never moves past either end.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using Vector2Unity = UnityEngine.Vector2;
using RectUnity = UnityEngine.Rect;
using RectTransformUnity = UnityEngine.RectTransform;


public partial class RankedRewardsUI : MonoBehaviour
{
    public Button backButton;
    public Text currentRank;
    public Image rankIcon;
    public Text unranked;
    public GameObject milestonePrefab;
    public RectTransformUnity milestoneContainer;
    public RectTransformUnity milestoneContentContainer;
    public ScrollRect scroll;
    public RectTransformUnity frameRect;

    public List<RankedReward> Rewards { get; set; }

    private int Tier
    {
        get
        {
            // Returns -1 when there is no Pit, current event or ranked rewards. In that case no
            // card is marked current, and Start targets the first tier instead.
            if (Singleton<Pit>.Instance && Singleton<Pit>.Instance.CurrentEvent && Singleton<Pit>.Instance.CurrentEvent.RankedRewards)
            {
                return Singleton<Pit>.Instance.CurrentEvent.RankedRewards.GetTierForRank(Singleton<Pit>.Instance.Rank);
            }

            return -1;
        }
    }

    public int Rank
    {
        get
        {
            // -1 doubles as the unranked marker that Start checks.
            if (Singleton<Pit>.Instance)
            {
                return Singleton<Pit>.Instance.Rank;
            }

            return -1;
        }
    }

    void Update()
    {
    }

    void Refresh()
    {
    }

    void Start()
    {
        // A rank of -1, including the case with no Pit instance, shows the unranked label.
        // RankString is therefore only read when the instance exists.
        if (this.Rank == -1)
        {
            this.currentRank.gameObject.SetActive(false);
            this.rankIcon.gameObject.SetActive(false);
            this.unranked.gameObject.SetActive(true);
        }
        else
        {
            this.currentRank.gameObject.SetActive(true);
            this.rankIcon.gameObject.SetActive(true);
            this.unranked.gameObject.SetActive(false);
            this.currentRank.text = Singleton<Pit>.Instance.RankString;
        }

        int currentTier = this.Tier;
        float tierWidth = 0;
        RectTransformUnity currentTierTransform = null;
        // Rewards is indexed by tier, so each reward's list position is the tier number compared
        // against currentTier.
        for (int tier = 0; tier < this.Rewards.Count; tier++)
        {
            RankedReward reward = this.Rewards[tier];

            // Parented with worldPositionStays false so the card takes its placement from the
            // container's layout.
            GameObject milestoneObject = GameObject.Instantiate(this.milestonePrefab);
            milestoneObject.transform.SetParent(this.milestoneContainer, false);

            RankedRewardUI ui = milestoneObject.GetComponent<RankedRewardUI>();
            ui.MilestoneReward = reward;
            ui.isCurrent = (tier == currentTier);
            ui.Populate();

            RectUnity rect = (ui.transform as RectTransformUnity).rect;
            tierWidth = rect.width;

            // With no current tier, the first card becomes the scroll target.
            if (currentTier == -1)
            {
                if (tier == 0)
                {
                    currentTierTransform = ui.transform as RectTransformUnity;
                }
            }
            else if (tier == currentTier)
            {
                currentTierTransform = ui.transform as RectTransformUnity;
            }
        }

        // Null when no card matched, for example with an empty Rewards list or a tier past its
        // end. The strip then keeps its position.
        if (currentTierTransform)
        {
            RectTransformUnity maskRectTransform = this.scroll.transform as RectTransformUnity;
            RectTransformUnity milestoneRectTransform = this.milestoneContentContainer.transform as RectTransformUnity;
            RectTransformUnity frameRectTransform = Singleton<FrontEnd>.Instance.FrontEndCanvas.transform as RectTransformUnity;

            // Half of the canvas width beyond 2048, converted to the content's unscaled units, is
            // added on each side. For example, a canvas 2348 wide with content scale 1.5 gives
            // (2348-2048)/(2*1.5) = 100. A canvas narrower than 2048 gives negative padding.
            int extraPadding = (int)(((frameRectTransform.rect.width - 2048) / (2 * milestoneRectTransform.localScale.x)));
            LayoutGroup layoutGroup = milestoneRectTransform.gameObject.GetComponent<LayoutGroup>();
            if (layoutGroup)
            {
                layoutGroup.padding.left += extraPadding;
                layoutGroup.padding.right += extraPadding;
            }

            // Applies the new padding now, so the sizes read below reflect it within this same
            // frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(milestoneRectTransform);

            Vector2Unity frameSizeDelta = this.frameRect.sizeDelta;

            var container = this.milestoneContainer.transform as RectTransformUnity;
            // The frame is made 10 units wider than the card container.
            frameSizeDelta.x = container.sizeDelta.x + 10;
            this.frameRect.sizeDelta = frameSizeDelta;

            // leftBound is the chosen card's local x scaled into the mask's units. rightBound is
            // half of how far the scaled content overflows the mask, and it is zero when the
            // content fits.
            float leftBound = currentTierTransform.localPosition.x * milestoneRectTransform.localScale.x;
            float rightBound = ((milestoneRectTransform.rect.width * milestoneRectTransform.localScale.x) - maskRectTransform.rect.width) * 0.5f;

            if (rightBound < 0)
            {
                rightBound = 0;
            }

            // Clamps to the range from -rightBound to rightBound. For example, content 3000 wide
            // at scale 1 in a 2000-wide mask gives rightBound 500. A card at x 800 is then clamped
            // to 500, so the content shifts by at most 500.
            if (leftBound > rightBound)
            {
                leftBound = rightBound;
            }
            else if (leftBound < -rightBound)
            {
                leftBound = -rightBound;
            }

            Vector3 localPosition = milestoneRectTransform.localPosition;

            // Moves the content by the negated offset, pulling the chosen card back toward the
            // origin of the content's parent.
            localPosition.x = -(leftBound);
            milestoneRectTransform.localPosition = localPosition;
        }

        this.Refresh();
    }
}
