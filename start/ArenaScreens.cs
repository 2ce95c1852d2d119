// The host's part: the bounty board and the King's Arena as their scene and prefab files would hold
// them. The startup managers (the bounty manager and its loot tables, the arena with its milestone
// counter, matchmaking), the map's bounty board with its bounty cards and the arena's "no more keys"
// window, and the "ui" bundle's arena screens (PitUI, PitEventUI) with their opponent cards, leaderboard rows, ranked
// reward list, milestone screen and result screen. Each screen has the states and transitions its
// own code implies; a button the scene wired to a public handler that nothing in src calls is wired
// here: in the scene with onClick.AddListener, in a prefab as a persistent listener.
using System.Collections.Generic;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.UI;
using static Start.Layout;

namespace Start
{
    public static class ArenaScreens
    {
        /// <summary>The startup scene's bounty and arena managers.</summary>
        internal static void Startup()
        {
            Scenes.Manager<BountyManager>("BountyManager");
            Scenes.Manager<BountyLoot>("BountyLoot");

            Pit pit = Scenes.Manager<Pit>("Pit");
            // The arena's milestone screen counts the points up: Count, then the rewards it gave.
            MilestoneRewardsController milestones = MilestoneScreens.Controller(pit.gameObject);
            milestones.giveRewardsAutomatically = true;
            milestones.rewardCategory = "arena_milestone";
            pit.milestoneRewardsController = milestones;
            pit.opponentPrefab = OpponentPrefab();
            pit.dungeonCompletionUI = CompletionPrefab();
            Scenes.UI(pit.mainUI, "PitUI");
            Scenes.UI(pit.eventDetailUI, "PitEventUI");

            Matchmaking matchmaking = Scenes.Manager<Matchmaking>("Matchmaking");
            matchmaking.playerPrefab = Object.FindObjectOfType<Session>().playerPrefab;

            // A bounty card shows its rarity's icon (blank art).
            List<Sprite> rarities = Object.FindObjectOfType<Globals>().rewardRarityIcons;
            while (rarities.Count < 5)
            {
                rarities.Add(null);
            }
        }

        /// <summary>The map's parts: the arena's "no more keys" window beside the team window, and the bounty board.</summary>
        internal static void Build(FrontEnd frontEnd, GameObject parent)
        {
            Add<BuyMoreKeysUI>(frontEnd.gameModeWindows, "NoMoreKeysPit").gameObject.SetActive(false);

            BountiesUI bounties = Add<BountiesUI>(parent, "BountiesUI",
                T("Inactive", "Activate", "Active"), T("Active", "Dispatch", "Dispatch"), T("Dispatch", "Back", "Active"),
                T("Active", "Back", "Inactive"), T("*", "Deactivate", "Inactive"));
            bounties.BountyButtonPrefab = BountyCard(Prefab<BountyButton>("BountyButton")).gameObject;
            bounties.BountyButtonPrefab.AddComponent<Button>();
            bounties.BountyButtonPrefab.AddComponent<UIDesaturate>();
            bounties.ClearedBountiesButtonPrefab = Prefab("ClearedBounties", typeof(ClearedBountiesButton));
            bounties.BountyPrefab.AddComponent<Bounty>();
            bounties.ChosenBounty = BountyCard(Add<BountyButton>(bounties.ChooseTeamPanel.gameObject, "ChosenBounty")).gameObject;
            bounties.BonusLootLevel.AddComponent<Image>();
            bounties.DispatchButton.gameObject.AddComponent<Image>();
            bounties.GuaranteedRewardsReceivedUIPrefab = QuestScreens.RewardsPrefab("BountyRewards");
            bounties.BonusRewardsReceivedUIPrefab = QuestScreens.RewardsPrefab("BountyBonusRewards");
            bounties.EmptyBonusRewardsReceivedUIPrefab = QuestScreens.RewardsPrefab("BountyNoBonusRewards");
            bounties.BackButton.onClick.AddListener(bounties.Back);
            bounties.DimmerButton.onClick.AddListener(bounties.Back);
            bounties.MoreLootButton.onClick.AddListener(bounties.MoreLoot);
            // Beside the new bounties' timer: new bounties at once, for gems.
            Add<Button>(bounties.UI, "RefreshButton").onClick.AddListener(() => Singleton<BountyManager>.Instance.RefreshBounties());
            Add<Button>(bounties.UI, "InfoButton").onClick.AddListener(bounties.ShowInfoMessage);
        }

        /// <summary>A bounty's card: its elements and the portraits of the heroes it wants.</summary>
        static BountyButton BountyCard(BountyButton card)
        {
            card.Rarity.AddComponent<Image>();
            card.FillBar.AddComponent<Image>();
            for (int i = 1; i <= 3; i++)
            {
                card.Elements.Add(Add<Image>(card.gameObject, "Element" + i).gameObject);
                card.HeroesRequired.Add(Add<Image>(card.gameObject, "Hero" + i).gameObject);
            }
            return card;
        }

        /// <summary>An opponent's card: name, fame, points, the two heroes, and the button that picks them.</summary>
        static PitOpponentUI OpponentPrefab()
        {
            PitOpponentUI opponent = Prefab<PitOpponentUI>("PitOpponent");
            opponent.heroCardPrefab = HeroScreens.HeroItemPrefab().GetComponent<HeroCollectionItem>();
            UnityEventTools.AddPersistentListener(Add<Button>(opponent.Hero1Parent.gameObject, "Cycle").onClick, opponent.CycleArchetype1);
            UnityEventTools.AddPersistentListener(Add<Button>(opponent.Hero2Parent.gameObject, "Cycle").onClick, opponent.CycleArchetype2);
            UnityEventTools.AddPersistentListener(opponent.refreshButton.AddComponent<Button>().onClick, opponent.RefreshArchetypes);
            return opponent;
        }

        /// <summary>The arena's result screen: the points won and the rank, tapped to continue.</summary>
        static GameObject CompletionPrefab()
        {
            DungeonCompletionUI completion = Prefab<DungeonCompletionUI>("PitCompletion");
            completion.tapToContinue.AddComponent<Button>();
            return completion.gameObject;
        }

        /// <summary>The "ui" bundle's arena screens.</summary>
        internal static void RegisterPrefabs()
        {
            AssetBundles.AssetBundleManager.RegisterPrefab("PitUI", PitUIPrefab);
            AssetBundles.AssetBundleManager.RegisterPrefab("PitEventUI", () =>
            {
                GameObject prefab = Prefab("PitEventUI", typeof(PitEventUI));
                Machine(prefab, T("Inactive", "Activate", "Active"), T("*", "ShowResults", "ShowResults"), T("*", "Deactivate", "Inactive"));
                prefab.GetComponent<PitEventUI>().cardIconPrefab = Prefab("CardIcon", typeof(Image));
                return prefab;
            });
        }

        /// <summary>
        /// The arena: matchmaking, the opponents to choose from, the team, the fight's VS screen and
        /// the result, with the key popup, the leaderboard and the reward lists.
        /// </summary>
        static GameObject PitUIPrefab()
        {
            GameObject prefab = Prefab("PitUI", typeof(PitUI));
            Machine(prefab,
                T("Inactive", "Activate", "MatchMaking"), T("MatchMaking", "ChooseOpponent", "ChooseOpponent"), T("MatchMaking", "Back", "Inactive"),
                T("ChooseOpponent", "Refresh", "MatchMaking"), T("ChooseOpponent", "ChooseTeam", "Entry"), T("ChooseOpponent", "Back", "Inactive"),
                T("Entry", "VS", "VS"), T("Entry", "GetExtraKey", "GetExtraKey"), T("GetExtraKey", "Back", "Entry"), T("Entry", "Back", "ChooseOpponent"),
                T("Inactive", "Victory", "Victory"), T("Inactive", "Defeat", "Defeat"), T("Inactive", "Matchmaking", "MatchMaking"),
                T("Victory", "Again", "MatchMaking"), T("Defeat", "Again", "MatchMaking"), T("Victory", "Matchmaking", "MatchMaking"), T("Defeat", "Matchmaking", "MatchMaking"),
                T("Victory", "Back", "Inactive"), T("Defeat", "Back", "Inactive"), T("*", "Close", "Inactive"));
            PitUI pit = prefab.GetComponent<PitUI>();
            pit.autoBattleGO.AddComponent<UIDesaturate>();
            pit.battleButton.gameObject.AddComponent<Image>();
            pit.leaderboardEntryPrefab = Prefab("LeaderboardEntry", typeof(ArenaLeaderboardEntryUI));
            pit.leaderboardUpButtonPrefab = ButtonPrefab("LeaderboardUp");
            pit.leaderboardDownButtonPrefab = ButtonPrefab("LeaderboardDown");
            pit.rankedRewardPrefab = Prefab("RankedRewards", typeof(Button), typeof(RankedRewardsUI));
            pit.rankedRewardPrefab.GetComponent<RankedRewardsUI>().milestonePrefab = RankedRewardPrefab();
            pit.currentRankedReward.gameObject.AddComponent<UIDesaturate>();
            UnityEventTools.AddPersistentListener(pit.eventDetailsButton.onClick, pit.ShowDetails);
            UnityEventTools.AddPersistentListener(pit.arenaRewardsButton.onClick, pit.ShowRewards);
            UnityEventTools.AddPersistentListener(pit.tournamentRewardsButton.onClick, pit.ShowRankedRewards);
            UnityEventTools.AddPersistentListener(pit.myRankButton.onClick, pit.ZoomToMyRank);
            UnityEventTools.AddPersistentListener(pit.prevLeaderboardTierButton.onClick, pit.PreviousLeaderboardTier);
            UnityEventTools.AddPersistentListener(pit.nextLeaderboardTierButton.onClick, pit.NextLeaderboardTier);
            UnityEventTools.AddPersistentListener(Add<Button>(pit.leaderboardWindow, "TopButton").onClick, pit.ZoomToTop);
            UnityEventTools.AddPersistentListener(Add<Button>(pit.leaderboardWindow, "CloseButton").onClick, pit.HideLeaderboard);
            return prefab;
        }

        /// <summary>A tier of the ranked rewards list.</summary>
        static GameObject RankedRewardPrefab()
        {
            return Prefab("RankedReward", typeof(RankedRewardUI), typeof(UIDesaturate));
        }
    }
}
