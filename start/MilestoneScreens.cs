// The host's part: a feature's milestone rewards (the Gauntlet's, the arena's, the boss lair's), as
// the manager's prefab holds them: the MilestoneRewardsController on the manager's object with the
// states its own code implies, the milestone screen it opens (a row per milestone with its rewards,
// the progress bar, the bank, continue and back buttons) and the window of the rewards it gives.
using UnityEngine;
using UnityEngine.UI;
using static Start.Layout;

namespace Start
{
    public static class MilestoneScreens
    {
        /// <summary>
        /// The controller on the holder: Inactive, Count (the screen counts up to the score), then
        /// Finished, or ReceivedRewards when rewards are given (at the top score, or when banked).
        /// </summary>
        public static MilestoneRewardsController Controller(GameObject holder)
        {
            Machine(holder,
                T("Inactive", "Activate", "Count"), T("*", "Finished", "Finished"),
                T("Count", "DisplayReceivedRewards", "ReceivedRewards"), T("Finished", "DisplayReceivedRewards", "ReceivedRewards"),
                T("*", "Deactivate", "Inactive"));
            MilestoneRewardsController controller = holder.AddComponent<MilestoneRewardsController>();
            controller.uiPrefab = ScreenPrefab();
            controller.rewardsReceivedPrefab = QuestScreens.RewardsPrefab("MilestoneRewardsReceived");
            return controller;
        }

        static GameObject ScreenPrefab()
        {
            GameObject prefab = Prefab("MilestoneRewards", typeof(MilestoneRewardsUI));
            MilestoneRewardsUI screen = prefab.GetComponent<MilestoneRewardsUI>();
            screen.milestonePrefab = Prefab("MilestoneReward", typeof(Image), typeof(UIDesaturate), typeof(MilestoneRewardUI));
            MilestoneRewardUI row = screen.milestonePrefab.GetComponent<MilestoneRewardUI>();
            row.background = screen.milestonePrefab.GetComponent<Image>();
            row.rewardCollection.gameObject.SetActive(true);
            row.cardRewardCollection.gameObject.SetActive(true);
            return prefab;
        }
    }
}
