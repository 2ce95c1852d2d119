/*
 * Fills one numbered reward row. Populate shades the background by the parity of the row number,
 * sets the number and a localised description, and places the reward's own icon object under
 * iconPosition with its quantity and background hidden. GetRewardDescription picks a localisation
 * key first by reward container type, then by reward subtype or card rarity, and formats it with
 * the quantity. Any combination without a key yields an empty description.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class GuildWarRewardDescription : MonoBehaviour
{
    public Image bg;
    public Color evenNumberColor = Color.white;
    public Color oddNumberColor = Color.white;
    public Text numberText;
    public Text descriptionText;
    public Transform iconPosition;

    public void Populate(int number, RewardContainer reward)
    {
        // Even numbers take evenNumberColor. All others take oddNumberColor, including negative
        // odd numbers, whose remainder is -1. This gives alternating row shading.
        if (number % 2 == 0)
        {
            bg.color = evenNumberColor;
        }
        else
        {
            bg.color = oddNumberColor;
        }
        numberText.text = number.ToString();
        descriptionText.text = GetRewardDescription(reward);

        // The icon object comes from the reward itself. It is parented with worldPositionStays
        // false, so the fixed 0.9 scale and the 12-unit downward offset are relative to
        // iconPosition.
        var container = reward.CreateRewardGO();
        container.transform.SetParent(iconPosition, false);
        container.transform.localScale = new Vector3(0.9f, 0.9f, 1.0f);
        container.transform.localPosition = new Vector3(0.0f, -12.0f, 0.0f);

        // Get rid of any quantity or BG.. we don't need them for this UI
        var reward_ui = container.GetComponent<RewardUI>();
        // Unity's object truth test skips this when the created object has no RewardUI component.
        if (reward_ui)
        {
            reward_ui.BG.gameObject.SetActive(false);
            reward_ui.quantity.gameObject.SetActive(false);
        }
    }

    private string GetRewardDescription(RewardContainer reward)
    {
        // Stays empty whenever no case below matches, and the method then returns an empty string.
        var ret = string.Empty;
        switch (reward.type)
        {
            case RewardContainerType.Reward:
                {
                    // Basic rewards return early because their amount is scaled: a quantity of 3
                    // with baseAmountOffset 100 formats as 300. An unlisted reward type leaves ret
                    // empty and falls through to the empty result.
                    switch (reward.basicReward.rewardType)
                    {
                        case Reward.RewardType.Gold:
                            ret = "GW_REWARD_WHEEL_10".Localise();
                            break;
                        case Reward.RewardType.Gems:
                            ret = "GW_REWARD_WHEEL_11".Localise();
                            break;
                        case Reward.RewardType.CraftingMaterial:
                            ret = "GW_REWARD_WHEEL_12".Localise();
                            break;
                        case Reward.RewardType.RaidKey:
                            ret = "GW_REWARD_WHEEL_13".Localise();
                            break;
                        case Reward.RewardType.DungeonKey:
                            ret = "GW_REWARD_WHEEL_14".Localise();
                            break;
                        case Reward.RewardType.Fragments:
                            ret = "GW_REWARD_WHEEL_17".Localise();
                            break;
                    }
                    if (!ret.Equals(string.Empty))
                    {
                        return string.Format(ret, reward.quantity * reward.basicReward.baseAmountOffset);
                    }
                }
                break;
            case RewardContainerType.Card:
                // Card and on-demand card rewards use the same key for each rarity. A rarity that
                // is not listed gives no description.
                switch (reward.card.CardRarity)
                {
                    case Card.ECardRarity.SuperRare: ret = "GW_REWARD_WHEEL_01".Localise(); break;
                    case Card.ECardRarity.Rare: ret = "GW_REWARD_WHEEL_02".Localise(); break;
                    case Card.ECardRarity.Uncommon: ret = "GW_REWARD_WHEEL_03".Localise(); break;
                    case Card.ECardRarity.SSRare: ret = "GW_REWARD_WHEEL_15".Localise(); break;
                }
                break;
            case RewardContainerType.FeederCard:
                // Feeder cards have no SSRare case, so that rarity yields an empty description.
                switch (reward.feederCard.rarity)
                {
                    case Card.ECardRarity.SuperRare: ret = "GW_REWARD_WHEEL_07".Localise(); break;
                    case Card.ECardRarity.Rare: ret = "GW_REWARD_WHEEL_08".Localise(); break;
                    case Card.ECardRarity.Uncommon: ret = "GW_REWARD_WHEEL_09".Localise(); break;
                }
                break;
            case RewardContainerType.OnDemandCard:
                {
                    // The rarity can only be read from the loaded reference. An unloaded card logs
                    // an error and returns an empty description without formatting.
                    if (!reward.onDemandCard.IsLoaded)
                    {
                        Debug.LogError("GuildWarRewardDescription - On demand card not loaded");
                        return string.Empty;
                    }
                    var real_card = reward.onDemandCard.GetReference().GetComponent<Card>();
                    switch (real_card.CardRarity)
                    {
                        case Card.ECardRarity.SuperRare: ret = "GW_REWARD_WHEEL_01".Localise(); break;
                        case Card.ECardRarity.Rare: ret = "GW_REWARD_WHEEL_02".Localise(); break;
                        case Card.ECardRarity.Uncommon: ret = "GW_REWARD_WHEEL_03".Localise(); break;
                        case Card.ECardRarity.SSRare: ret = "GW_REWARD_WHEEL_15".Localise(); break;
                    }
                }
                break;
            case RewardContainerType.Wildcard:
                switch (reward.wildcard.rarity)
                {
                    case Card.ECardRarity.SuperRare: ret = "GW_REWARD_WHEEL_04".Localise(); break;
                    case Card.ECardRarity.Rare: ret = "GW_REWARD_WHEEL_05".Localise(); break;
                    case Card.ECardRarity.Uncommon: ret = "GW_REWARD_WHEEL_06".Localise(); break;
                    case Card.ECardRarity.SSRare: ret = "GW_REWARD_WHEEL_16".Localise(); break;
                }
                break;
        }
        // Every non-basic type formats with the raw quantity as the only argument.
        if (!ret.Equals(string.Empty))
        {
            return string.Format(ret, reward.quantity);
        }
        return string.Empty;
    }
}
