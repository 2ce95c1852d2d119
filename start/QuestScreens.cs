// The host's part: the screens of the daily login, the quests and the daily quests on the map, the
// progress toasts, the arena's ranked reward screen and the window of received rewards that every
// screen shares, as their scene and prefab files would hold them. The screens' buttons whose
// listeners the code adds are left to it; each state machine has the transitions its code implies.
using UnityEngine;
using UnityEngine.UI;
using static Start.Layout;

namespace Start
{
    public static class QuestScreens
    {
        /// <summary>The map's quest screens (QuestUI is the missions side button's screen) and its toasts.</summary>
        public static void Build(FrontEnd frontEnd, GameObject parent)
        {
            QuestUI quests = Add<QuestUI>(parent, "QuestUI",
                T("Inactive", "Activate", "QuestList"), T("Inactive", "ChapterIntro", "ChapterIntro"), T("ChapterIntro", "Activate", "QuestList"),
                T("QuestList", "Details", "QuestDetails"), T("QuestDetails", "Back", "QuestList"),
                T("QuestList", "ToggleAchievements", "AchievementList"), T("AchievementList", "ToggleAchievements", "QuestList"),
                T("AchievementList", "Details", "AchievementDetails"), T("AchievementDetails", "Back", "AchievementList"),
                T("QuestList", "ShowRewards", "ShowRewards"), T("QuestDetails", "QuestRewards", "ShowRewards"), T("ShowRewards", "CloseQuestRewards", "QuestList"),
                T("AchievementDetails", "ShowRewards", "ShowAchievementRewards"), T("ShowAchievementRewards", "CloseQuestRewards", "AchievementList"),
                T("QuestList", "Refresh", "QuestList"), T("AchievementList", "Refresh", "AchievementList"), T("AchievementList", "Back", "QuestList"),
                T("QuestList", "Back", "Inactive"), T("*", "Quit", "Inactive"), T("*", "CloseQuestScreen", "Inactive"));
            frontEnd.missions = quests.GetComponent<StateMachine>();
            quests.backButton.onClick.AddListener(() => quests.SM.SendEvent("Back"));
            quests.questButton = Prefab("QuestButton", typeof(Button), typeof(QuestButton));
            quests.achievementButtonPrefab = Prefab("AchievementButton", typeof(Button), typeof(AchievementButton));
            quests.objectiveButton = Prefab("ObjectiveButton", typeof(Button), typeof(ObjectiveButton));
            quests.chapterRewardsPrefab = RewardsPrefab("ChapterRewards");
            quests.rewardsReceivedUI = QuestRewards(quests.gameObject);
            // The scene wires the tabs to switch the lists and the rewards panel's button to close it.
            quests.AchievementTab.AddComponent<Button>().onClick.AddListener(() => quests.SM.SendEvent("ToggleAchievements"));
            quests.QuestsTab.AddComponent<Button>().onClick.AddListener(() => quests.SM.SendEvent("ToggleAchievements"));
            quests.rewardsReceivedUI.tapToContinue.onClick.AddListener(() => quests.SM.SendEvent("CloseQuestRewards"));

            DailyQuestsUI daily = Add<DailyQuestsUI>(parent, "DailyQuestsUI",
                T("Inactive", "Activate", "Active"), T("Active", "ShowRewards", "ShowRewards"), T("ShowRewards", "Back", "Active"),
                T("Active", "Back", "Inactive"), T("*", "Deactivate", "Inactive"));
            daily.questButtonPrefab = Prefab("DailyQuestButton", typeof(DailyQuestButton));
            daily.rewardsReceived = QuestRewards(daily.gameObject);
            daily.rewardsReceived.tapToContinue.onClick.AddListener(() => daily.SM.SendEvent("Back"));

            DailyLoginUI login = Add<DailyLoginUI>(parent, "DailyLoginUI",
                T("Inactive", "Activate", "Active"), T("Inactive", "Onboarding", "Onboarding"), T("Active", "ShowCalendarLoginTease", "Onboarding"), T("Onboarding", "OK", "Active"),
                T("Active", "ShowRewardPopUp", "RewardPopUp"), T("RewardPopUp", "Back", "Active"),
                T("Active", "Back", "Inactive"), T("*", "Deactivate", "Inactive"));
            login.claimButton.gameObject.AddComponent<UIDesaturate>();
            login.rewardPrefab = Prefab("DailyLoginItem", typeof(DailyLoginItem));
            Add<Button>(login.rewardPrefab, "Button");

            // The toasts of objectives' progress stand over the map's screens.
            ToastNotifier toasts = Add<ToastNotifier>(frontEnd.FrontEndCanvas.gameObject, "ToastNotifier");
            toasts.toastPrefab = Prefab("ObjectiveToast", typeof(ToastNotificationObjective));
            ToastNotificationObjective toast = toasts.toastPrefab.GetComponent<ToastNotificationObjective>();
            toast.PopInTime = 0.3f;
            toast.PopOutTime = 0.3f;
        }

        /// <summary>A quest screen's rewards panel: the rewards collected, and the fame they brought.</summary>
        static QuestRewardsReceivedUI QuestRewards(GameObject screen)
        {
            QuestRewardsReceivedUI rewards = Add<QuestRewardsReceivedUI>(screen, "QuestRewards");
            rewards.rewardCollection.gameObject.SetActive(true);
            return rewards;
        }

        /// <summary>A window of received rewards, with its lists of rewards, kept for Instantiate.</summary>
        public static GameObject RewardsPrefab(string name)
        {
            GameObject prefab = Prefab(name, typeof(RewardsReceivedUI));
            RewardsReceivedUI rewards = prefab.GetComponent<RewardsReceivedUI>();
            rewards.ownRewardCollection.gameObject.SetActive(true);
            rewards.rewardCollection.gameObject.SetActive(true);
            return prefab;
        }

        /// <summary>
        /// The ranked rewards of an arena event (PitUI.rankedRewardPrefab): a row for each rank
        /// tier, closed by its back button or a tap. RankedRewardsUI is internal to the game, so
        /// its row prefab is set as the prefab file would set it.
        /// </summary>
        public static GameObject RankedRewardsPrefab()
        {
            System.Type type = typeof(Session).Assembly.GetType("RankedRewardsUI", true);
            GameObject prefab = Prefab("RankedRewardsUI", typeof(Button), type);
            type.GetField("milestonePrefab").SetValue(prefab.GetComponent(type), Prefab("RankedReward", typeof(RankedRewardUI)));
            return prefab;
        }
    }
}
