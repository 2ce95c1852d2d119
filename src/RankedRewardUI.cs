/*
 * Fills in one ranked reward tier card with its title, the tier size taken from the current
 * event's ranked rewards, and its rewards. It then greys out every part of the card unless it is
 * the player's current tier. isCurrent must be set before Populate runs, as the ranked rewards
 * screen does for each tier it creates.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class RankedRewardUI : MilestoneRewardUI
{
    /// <summary>How many players the tier covers.</summary>
    public Text tierSize;

    /// <summary>Elements shown only on the player's current tier.</summary>
    public List<GameObject> onlyVisibleWhenCurrent = new List<GameObject>();

    /// <summary>
    /// Desaturates the card itself. Child card buttons and reward views are given the same value
    /// separately in Populate.
    /// </summary>
    public UIDesaturate desaturate;

    /// <summary>Whether this is the tier the player's rank falls in.</summary>
    public bool isCurrent;

    public override void Populate()
    {
        // Any other MilestoneReward type leaves reward null, so the title and tier size are not
        // touched.
        RankedReward reward = (this.MilestoneReward as RankedReward);
        if (reward)
        {
            this.title.text = reward.title.Localise();
            if (Singleton<Pit>.Instance && Singleton<Pit>.Instance.CurrentEvent && Singleton<Pit>.Instance.CurrentEvent.RankedRewards)
            {
                this.tierSize.text = Singleton<Pit>.Instance.CurrentEvent.RankedRewards.GetTierSizeString(reward);
            }
        }

        foreach (var onlyVisibleWhenCurrentItem in this.onlyVisibleWhenCurrent)
        {
            onlyVisibleWhenCurrentItem.SetActive(this.isCurrent);
        }

        this.PopulateRewards();

        // Zero desaturation for the current tier and inactiveDesat for every other tier. The same
        // value is pushed below to the card buttons and the reward views.
        float desaturateValue = (this.isCurrent ? 0 : this.inactiveDesat);
        this.desaturate.AddMissingDefaultStateItems();
        this.desaturate.SetDesaturation(desaturateValue);

        // The child searches below run after both populate calls, so any elements those calls add
        // are included.
        this.PopulateCardRewards();

        var cards = this.GetComponentsInChildren<CardButton>();
        foreach (var card in cards)
        {
            card.Desaturate = true;
            card.DesaturateAmount = desaturateValue;
        }

        var rewardUIs = this.GetComponentsInChildren<RewardUI>();
        foreach (var rewardUI in rewardUIs)
        {
            UIDesaturate desaturate = rewardUI.GetComponent<UIDesaturate>();
            if (desaturate == null)
            {
                // Reward views without their own desaturate component get one added, so every
                // reward view ends up at the same desaturation.
                desaturate = rewardUI.gameObject.AddComponent<UIDesaturate>();
            }

            desaturate.SetDesaturation(desaturateValue);
        }
    }
}
