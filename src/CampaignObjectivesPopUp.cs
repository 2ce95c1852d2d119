/*
 * Shows a dungeon's three star objectives and a summary of its rewards for the current DungeonFlow
 * difficulty. Setting Dungeon hides the content, registers the popup with ButtonInputManager so
 * the back button can close it, fills in stars and objective texts, and builds reward tables for
 * the RewardCollection. Update fades the content in once rewardCollection reports it is ready.
 * Setting a null dungeon closes the popup instead.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class CampaignObjectivesPopUp : MonoBehaviour, IBackButtonClosable
{
    public CanvasGroup contentCanvas;
    public RewardCollection rewardCollection;
    public Image[] ObjectiveStars;
    public Image[] TopStars;
    public Text[] ObjectiveText;

    private void Update()
    {
        float target = this.rewardCollection.isReadyToDisplay ? 1f : 0f;
        // Mathf.Lerp clamps its factor to 0–1, so the alpha eases toward the target exponentially.
        // At 60 fps the factor is about 0.33 per frame; below 20 fps it reaches 1 and the alpha
        // snaps to the target.
        this.contentCanvas.alpha = Mathf.Lerp(this.contentCanvas.alpha, target, Time.deltaTime * 20f);
    }

    public DungeonBase Dungeon
    {
        set
        {
            // Hidden until the new rewards report they are ready, so content from the previous
            // dungeon is never faded in.
            this.contentCanvas.alpha = 0f;
            DungeonBase dungeonBase = value;
            if (dungeonBase)
            {
                Singleton<ButtonInputManager>.Instance.AddUIToClose(this);
                int dungeonStars = Singleton<Session>.Instance.Player.GetDungeonStars(dungeonBase);
                // Uses the same star bit layout as the map nodes: three bits per difficulty,
                // shifted by 3 for ELITE and by 6 for EPIC.
                for (int i = 0; i < 3; i++)
                {
                    int starBit = 1 << i;
                    if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.ELITE)
                    {
                        starBit <<= 3;
                    }
                    else if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.EPIC)
                    {
                        starBit <<= 6;
                    }
                    this.ObjectiveStars[i].gameObject.SetActive((starBit & dungeonStars) != 0);
                    this.TopStars[i].gameObject.SetActive((starBit & dungeonStars) != 0);
                }
                this.ObjectiveText[0].text = string.Format("DC_COMPLETE_STAR".Localise(), new object[0]);
                this.ObjectiveText[1].text = string.Format("DC_TURN_STAR".Localise(), dungeonBase.GetMaxTurns(Singleton<DungeonFlow>.Instance.Difficulty));
                this.ObjectiveText[2].text = string.Format("DC_HEALTH_STAR".Localise(), dungeonBase.GetRequiredHealthPercent(Singleton<DungeonFlow>.Instance.Difficulty));
                // Amounts are summed per reward type and per crafting material. A value of -1
                // marks an entry shown without a fixed amount: raid keys, possible feeder drops,
                // and materials taken from drop rates.
                Dictionary<Reward.RewardType, int> guaranteedRewards = new Dictionary<Reward.RewardType, int>();
                Dictionary<FeederCard, int> possibleFeedersRewards = new Dictionary<FeederCard, int>();
                Dictionary<CraftingMaterial, int> guaranteedMaterialRewards = new Dictionary<CraftingMaterial, int>();
                foreach (Reward reward in dungeonBase.GetSortedRewards(Singleton<DungeonFlow>.Instance.Difficulty))
                {
                    if (reward.rewardType == Reward.RewardType.CraftingMaterial)
                    {
                        if (guaranteedMaterialRewards.ContainsKey(reward.craftingMaterial))
                        {
                            Dictionary<CraftingMaterial, int> materialRewards;
                            CraftingMaterial material;
                            (materialRewards = guaranteedMaterialRewards)[material = reward.craftingMaterial] = materialRewards[material] + reward.GetReward(dungeonBase.GetRewardLevel(Singleton<DungeonFlow>.Instance.Difficulty));
                        }
                        else
                        {
                            guaranteedMaterialRewards.Add(reward.craftingMaterial, reward.GetReward(dungeonBase.GetRewardLevel(Singleton<DungeonFlow>.Instance.Difficulty)));
                        }
                    }
                    else if (reward.rewardType == Reward.RewardType.RaidKey)
                    {
                        // Raid keys are listed once, with no amount.
                        if (!guaranteedRewards.ContainsKey(reward.rewardType))
                        {
                            guaranteedRewards.Add(reward.rewardType, -1);
                        }
                    }
                    else if (guaranteedRewards.ContainsKey(reward.rewardType))
                    {
                        Dictionary<Reward.RewardType, int> typeRewards;
                        Reward.RewardType rewardType;
                        (typeRewards = guaranteedRewards)[rewardType = reward.rewardType] = typeRewards[rewardType] + reward.GetReward(dungeonBase.GetRewardLevel(Singleton<DungeonFlow>.Instance.Difficulty));
                    }
                    else
                    {
                        guaranteedRewards.Add(reward.rewardType, reward.GetReward(dungeonBase.GetRewardLevel(Singleton<DungeonFlow>.Instance.Difficulty)));
                    }
                }
                // Feeder cards come from drop rates, so they are listed as possible drops with -1
                // rather than as guaranteed amounts.
                foreach (FeederCardReward feederCardReward in dungeonBase.GetRewards<FeederCardReward>(Singleton<DungeonFlow>.Instance.Difficulty))
                {
                    foreach (DropRateBasedReward<FeederCard>.DropRate dropRate in feederCardReward.dropRates)
                    {
                        if (!possibleFeedersRewards.ContainsKey(dropRate.reward))
                        {
                            possibleFeedersRewards.Add(dropRate.reward, -1);
                        }
                    }
                }
                List<CraftingMaterialReward> wholeMaterialRewards = new List<CraftingMaterialReward>();
                foreach (CraftingMaterialReward craftingMaterialReward in dungeonBase.GetRewards<CraftingMaterialReward>(Singleton<DungeonFlow>.Instance.Difficulty))
                {
                    // Rewards flagged dontShowIndividualMaterials are passed whole instead of
                    // being split into their materials.
                    if (craftingMaterialReward.dontShowIndividualMaterials)
                    {
                        wholeMaterialRewards.Add(craftingMaterialReward);
                    }
                    else
                    {
                        foreach (DropRateBasedReward<CraftingMaterial>.DropRate materialDropRate in craftingMaterialReward.dropRates)
                        {
                            // A material that already has a guaranteed total keeps it; only
                            // materials not yet listed are added with -1.
                            if (!guaranteedMaterialRewards.ContainsKey(materialDropRate.reward))
                            {
                                guaranteedMaterialRewards.Add(materialDropRate.reward, -1);
                            }
                        }
                    }
                }
                List<PreviewableCraftingMaterialReward> previewableRewards = dungeonBase.GetRewards<PreviewableCraftingMaterialReward>(Singleton<DungeonFlow>.Instance.Difficulty);
                // Clearing first removes the previous dungeon's rewards before the new tables are
                // shown.
                this.rewardCollection.Clear();
                this.rewardCollection.Initialise(guaranteedRewards, null, possibleFeedersRewards, null, null, guaranteedMaterialRewards, null, previewableRewards, wholeMaterialRewards, null, true, true);
            }
            else
            {
                this.Close();
            }
        }
    }

    public void Close()
    {
        // Destroys the whole popup object; setting a null Dungeon also ends here.
        Object.Destroy(base.gameObject);
    }
}
