// The host's part: the campaign's screens beside the dungeon screen the battle's builder lays out
// (BattleScene.DungeonsScreen), as the map scene and their prefab files would hold them: the dungeon
// screen's raid, video and objectives buttons with the raid's rewards window and the objectives
// popup, the campaign locations' labels on the map, the completion screen's rewards, the timed
// challenge's screen, the Gauntlet's screen (Catacombs, "Doom Tower" on the map)
// with its levels, and the "where do I get this?" list the shared Globals prefab holds. The startup
// scene's Gauntlet manager holds its levels (data/prefabs/Catacombs.json) and its milestone rewards.
using System.Linq;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.UI;
using static Start.Layout;

namespace Start
{
    public static class CampaignScreens
    {
        /// <summary>The startup scene's Gauntlet manager, with its levels and its milestone rewards.</summary>
        internal static void Startup()
        {
            Catacombs catacombs = Scenes.Manager<Catacombs>("Catacombs");
            MilestoneScreens.Controller(catacombs.gameObject);
            Scenes.PrefabValues(catacombs);
        }

        /// <summary>The campaign's screens of the map.</summary>
        public static void MapScreens(FrontEnd frontEnd, GameObject parent)
        {
            DungeonsUI dungeons = frontEnd.dungeonsUI;
            dungeons.raidRewardsPrefab = Prefab("RaidRewardsReceived", typeof(RaidRewardsReceivedUI));
            RewardsWindow(dungeons.raidRewardsPrefab);
            dungeons.objectivesPopUpPrefab = ObjectivesPopUpPrefab();

            // A campaign location's label on the map: its name, its lock, and the stars won in it.
            Object.FindObjectOfType<WorldMap>().campaignLocationLabelPrefab = Prefab("CampaignLocationLabel", typeof(CampaignMapLocationLabel));

            Add<ChallengesUI>(parent, "ChallengesUI");

            // The Gauntlet: a button per level, the progress of the chosen one, the team and the milestones.
            CatacombsUI catacombs = Add<CatacombsUI>(parent, "CatacombsUI");
            catacombs.gameObject.AddComponent<StateMachine>();
            catacombs.levelButtons = Enumerable.Range(1, 3).Select(i => Add<Button>(catacombs.ui, "Level" + i)).ToArray();
            catacombs.battleButton.gameObject.AddComponent<Image>();
        }

        /// <summary>The completion screen of a battle shows the rewards the dungeon gave.</summary>
        public static void CompletionRewards(DungeonCompletionUI completion)
        {
            completion.rewardsUI.gameObject.SetActive(true);
            RewardsWindow(completion.rewardsUI.gameObject);
        }

        /// <summary>A window of received rewards: its list of rewards, dismissed by a tap.</summary>
        static void RewardsWindow(GameObject prefab)
        {
            RewardsReceivedUI window = prefab.GetComponent<RewardsReceivedUI>();
            window.ownRewardCollection.gameObject.SetActive(true);
        }

        /// <summary>A dungeon's objectives: its three stars at the difficulty (won ones shown) with their texts, and its loot.</summary>
        static GameObject ObjectivesPopUpPrefab()
        {
            GameObject prefab = Prefab("CampaignObjectivesPopUp", typeof(CanvasGroup), typeof(CampaignObjectivesPopUp));
            CampaignObjectivesPopUp popup = prefab.GetComponent<CampaignObjectivesPopUp>();
            popup.contentCanvas = prefab.GetComponent<CanvasGroup>();
            popup.rewardCollection.gameObject.SetActive(true);
            popup.ObjectiveStars = Enumerable.Range(1, 3).Select(i => Add<Image>(prefab, "ObjectiveStar" + i)).ToArray();
            popup.TopStars = Enumerable.Range(1, 3).Select(i => Add<Image>(prefab, "TopStar" + i)).ToArray();
            popup.ObjectiveText = Enumerable.Range(1, 3).Select(i => Add<Text>(prefab, "Objective" + i)).ToArray();
            UnityEventTools.AddPersistentListener(Child(prefab, "CloseButton").AddComponent<Button>().onClick, popup.Close);
            return prefab;
        }

        /// <summary>
        /// The "where do I get this?" list: a button per place that drops the item (a dungeon with its
        /// elements and stars at its difficulty, the arena, a Gauntlet level or the store), each wired to go there.
        /// </summary>
        public static GameObject GoToRelevantDungeonPrefab()
        {
            GameObject prefab = Prefab("GoToRelevantDungeon", typeof(GoToRelevantDungeonUI));
            GoToRelevantDungeonUI list = prefab.GetComponent<GoToRelevantDungeonUI>();
            list.dungeonList.AddComponent<VerticalLayoutGroup>();
            UnityEventTools.AddPersistentListener(Child(prefab, "CloseButton").AddComponent<Button>().onClick, list.Close);
            list.dungeonButtonPrefab = Prefab("GoToDungeonButton", typeof(Button), typeof(GoToDungeonButton));
            GoToDungeonButton button = list.dungeonButtonPrefab.GetComponent<GoToDungeonButton>();
            button.elementIcons = Enumerable.Range(1, 2).Select(i => Add<Image>(button.elementsAndStars, "Element" + i)).ToArray();
            button.starIcons = Enumerable.Range(1, 3).Select(i => Add<Image>(button.stars, "Star" + i)).ToArray();
            UnityEventTools.AddPersistentListener(list.dungeonButtonPrefab.GetComponent<Button>().onClick, button.Go);
            return prefab;
        }
    }
}
