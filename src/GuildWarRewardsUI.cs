/*
 * Rewards screen that builds one card per reward tier of the relevant event, then scrolls
 * horizontally so the guild's current tier is in view. Without a guild tier the first card is
 * chosen. Side padding is widened to fit the canvas width before the target position is clamped to
 * the scrollable range. On destroy it clears the controller's reference to this screen.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class GuildWarRewardsUI : MonoBehaviour
{
    public Button backButton;
    public GameObject rewardPrefab;
    public Transform rewardsContainer;
    public ScrollRect scroll;

    void OnDestroy()
    {
        // Clears the controller's reference so it does not keep a destroyed screen; skipped if the
        // controller is already gone.
        if (GuildWarController.Instance != null)
        {
            GuildWarController.Instance.RewardsUIInstance = null;
        }
    }

    void Start()
    {
        // On iPhoneX the screen is inset by the spacer on both left and right.
        if (Session.Instance.iPhoneX)
        {
            GetComponent<RectTransform>().offsetMin = new Vector2(Session.Instance.iPhoneXSpacer, 0);
            GetComponent<RectTransform>().offsetMax = new Vector2(-Session.Instance.iPhoneXSpacer, 0);
        }

        if (backButton != null)
        {
            backButton.onClick.RemoveAllListeners();
            backButton.onClick.AddListener(() => { Destroy(this.gameObject); } );
        }

        GuildWarEvent ev = GuildWarController.Instance.GetRelevantEvent();

        if (ev == null)
        {
            // The screen stays empty apart from its back button.
            Debug.LogError("Trying to show rewards and there's no event!");
            return;
        }

        GuildWarEventRewardsTier guildTier = GuildWarController.Instance.GetGuildRewardsTier();

        int tierIndex = 0;
        RectTransform currentTierTransform = null;

        foreach (GuildWarEventRewardsTier tier in ev.RewardTiers)
        {
            GameObject newRewardObj = Instantiate(rewardPrefab);
            newRewardObj.transform.SetParent(rewardsContainer, false);
            GuildWarRewardUI newRewardUI = newRewardObj.GetComponent<GuildWarRewardUI>();

            newRewardUI.RewardsTier = tier;
            newRewardUI.ButtonActive = true;

            // Each card fills itself in a coroutine run on this screen, so the fill stops if the
            // screen is destroyed.
            StartCoroutine(newRewardUI.Populate());

            // Tiers are matched by reference; without a guild tier the first card, at index 0,
            // becomes the target.
            if (guildTier == null)
            {
                if (tierIndex == 0)
                {
                    currentTierTransform = newRewardUI.transform as RectTransform;
                }
            }
            else
            {
                if (tier == guildTier)
                {
                    currentTierTransform = newRewardUI.transform as RectTransform;
                }
            }

            tierIndex++;
        }

        if (currentTierTransform)
        {
            RectTransform scrollTransform = this.scroll.transform as RectTransform;
            RectTransform contentTransform = rewardsContainer.transform as RectTransform;
            RectTransform canvasTransform = Singleton<FrontEnd>.Instance.FrontEndCanvas.transform as RectTransform;
            // Half the canvas width beyond 2048, in unscaled container units: canvas 2436 at scale
            // 1 adds 194 per side; a canvas under 2048 gives a negative value, so the padding
            // shrinks.
            int size = (int)((canvasTransform.rect.width - 2048f) / (2f * contentTransform.localScale.x));
            LayoutGroup layoutGroup = contentTransform.gameObject.GetComponent<LayoutGroup>();
            if (layoutGroup)
            {
                layoutGroup.padding.left += size;
                layoutGroup.padding.right += size;
            }
            // Forces layout now so the width and card position read below reflect the new padding
            // this frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(contentTransform);

            // Card offset and half the overflow, both in scaled units: content 3000 wide in a 2000
            // viewport gives maxRange 500, so a card at 800 is clamped to 500.
            float posToSet = currentTierTransform.localPosition.x * contentTransform.localScale.x;
            float maxRange = (contentTransform.rect.width * contentTransform.localScale.x - scrollTransform.rect.width) * 0.5f;

            // Content narrower than the viewport leaves maxRange 0, so the position becomes 0.
            if (maxRange < 0)
                maxRange = 0;

            if (posToSet > maxRange)
            {
                posToSet = maxRange;
            }
            else if (posToSet < -maxRange)
            {
                posToSet = -maxRange;
            }

            // The container is moved directly to minus the clamped offset, rather than through the
            // scroll rect's normalized position.
            Vector3 vPos = contentTransform.localPosition;
            vPos.x = -posToSet;
            contentTransform.localPosition = vPos;
        }
    }
}
