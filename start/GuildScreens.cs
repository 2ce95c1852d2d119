// The host's part: the guild screens of the map, as the map scene and their prefab files would hold
// them: the guild window (GuildUI: the guilds to join, the invitations, the search, the creation, the
// language and crest pickers) with the guild's page (GuildInfoUI: the hub with its members, the
// chat with its booster and join requests, the management, the invitations), the duel window it
// instantiates, the guild war screen with the war event's popup, and the ended event's reward wheel
// with the war's leaderboard, a guild's standing and the reward tiers. Each screen has the states and
// transitions its own code implies; the buttons the scene wires to a handler nothing in src calls
// are wired here (AddListener on the scene's objects, persistent listeners on prefabs).
using TMPro;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using static Start.Layout;

namespace Start
{
    public static class GuildScreens
    {
        /// <summary>The guild window with the guild's page, and the guild war screen.</summary>
        public static void Build(GameObject parent)
        {
            GuildUI guild = Add<GuildUI>(parent, "GuildUI",
                T("Inactive", "Activate", "Active"), T("Active", "OpenGuild", "Guild"), T("Active", "JoinGuild", "JoinGuild"),
                T("JoinGuild", "JoinGuild", "JoinGuild"), T("JoinGuild", "SearchGuild", "SearchGuild"), T("SearchGuild", "SearchGuild", "SearchGuild"),
                T("SearchGuild", "Back", "JoinGuild"), T("JoinGuild", "CreateGuild", "CreateGuild"), T("CreateGuild", "Back", "JoinGuild"),
                T("CreateGuild", "GuildCreated", "Guild"), T("JoinGuild", "OpenGuild", "Guild"), T("SearchGuild", "OpenGuild", "Guild"),
                T("Guild", "SearchGuild", "SearchGuild"), T("JoinGuild", "Back", "Inactive"), T("Guild", "Back", "Inactive"), T("*", "Quit", "Inactive"));
            Scenes.PrefabValues(guild);
            guild.guildButtonPrefab = Prefab("GuildButton", typeof(GuildButton));
            guild.guildCrestPrefab = Prefab("GuildCrest", typeof(GuildCrest));
            guild.rewardsReceivedPrefab = Singleton<Globals>.Instance.specialOfferRewardsUIPrefab;
            guild.messageAllPrefab = Prefab("MessageAllKeyboard");
            Languages(guild);
            Tap(guild.gameObject, "BackButton", guild.Back);
            Tap(guild.joinGuildTabs, "GuildsTab", guild.ShowGuildsToJoin);
            Tap(guild.joinGuildTabs, "InvitationsTab", guild.ShowInvites);
            Tap(guild.joinGuildTabs, "SearchTab", () => guild.SM.SendEvent("SearchGuild"));
            Tap(guild.joinGuildElements, "CreateTab", () => guild.SM.SendEvent("CreateGuild"));
            guild.searchButton.onClick.AddListener(() => guild.SM.SendEvent("SearchGuild"));
            Tap(guild.searchGuild, "ChooseLanguageButton", guild.ChooseLanguage);
            Tap(guild.searchGuild, "NextMinFameButton", guild.NextMinFameLevel);
            guild.createGuild.onClick.AddListener(guild.CreateGuild);

            GuildInfoUI info = guild.guildInfo = Add<GuildInfoUI>(guild.gameObject, "GuildInfoUI",
                T("Inactive", "OpenGuild", "GuildHub"), T("Inactive", "JoinGuild", "JoinGuild"), T("Inactive", "CreateGuild", "CreateGuild"),
                T("Inactive", "InvitePlayers", "InvitePlayers"), T("JoinGuild", "OpenGuild", "GuildHub"), T("JoinGuild", "Deny", "Inactive"),
                T("JoinGuild", "Back", "Inactive"), T("CreateGuild", "InvitePlayers", "InvitePlayers"), T("CreateGuild", "Back", "Inactive"),
                T("GuildHub", "Back", "Inactive"), T("Manage", "Save", "GuildHub"), T("SearchGuild", "Back", "GuildHub"),
                T("*", "GuildHub", "GuildHub"), T("*", "Chat", "Chat"), T("*", "Manage", "Manage"), T("*", "InvitePlayers", "InvitePlayers"),
                T("*", "SearchGuild", "SearchGuild"), T("*", "Back", "GuildHub"), T("*", "Quit", "Inactive"));
            info.guildUI = guild;
            GuildInfo(info, guild);

            GuildWarUI(parent);
        }

        /// <summary>The language picker: a toggle for each language of the game, and any language last.</summary>
        static void Languages(GuildUI guild)
        {
            foreach (string language in new[] { "English", "French" })
            {
                Add<Text>(Add<Toggle>(guild.languages, language).gameObject, "Label").text = language;
            }
            guild.anyLanguageToggle = Add<Toggle>(guild.languages, "AnyLanguage");
            Tap(guild.languages, "ConfirmButton", guild.ConfirmLanguageChoice);
        }

        /// <summary>The guild's page: its header, hub, chat, management and invitations, and the prefabs of their rows.</summary>
        static void GuildInfo(GuildInfoUI info, GuildUI guild)
        {
            GameObject requestButton = Prefab("RequestBoosterButton", typeof(Button), typeof(GuildBoosterButton));
            info.requestBoosterButtonPrefab = requestButton;
            info.guildMemberButtonPrefab = Prefab("GuildMember", typeof(GuildMemberButton));
            GuildMemberButton member = info.guildMemberButtonPrefab.GetComponent<GuildMemberButton>();
            UnityEventTools.AddPersistentListener(member.button.onClick, member.OnTapMember);
            info.guildInviteButtonPrefab = Prefab("GuildInvite", typeof(GuildInviteButton));
            info.infoChatPrefab = Prefab("InfoMessage", typeof(GuildInfoMessageUI));
            info.playerChatPrefab = Prefab("PlayerMessage", typeof(GuildChatElement));
            info.neutralChatPrefab = Prefab("NeutralMessage", typeof(GuildChatElement));
            info.requestBoosterPrefab = Prefab("BoosterRequest", typeof(GuildBoosterRequestMessageUI));
            info.requestJoinPrefab = Prefab("JoinRequest", typeof(GuildJoinRequestMessageUI));
            info.boosterDonorPrefab = Prefab("BoosterDonor");
            Add<Text>(info.boosterDonorPrefab, "Name");
            info.guildDuelPrefab = DuelPrefab();
            // The page makes its duel window from the prefab when the chat first opens: the scene
            // holds none, so the blank the scene's filling gives it goes once the scene is built.
            PlayerLoop.RunOnMainThread(() =>
            {
                Object.Destroy(info.guildDuel.gameObject);
                info.guildDuel = null;
            });

            // The header's edits, in the creation and the management.
            Tap(info.guildInfoElements, "EditNameButton", guild.EditGuildName);
            Tap(info.guildInfoElements, "EditMottoButton", guild.EditGuildMotto);
            Tap(info.guildInfoElements, "EditCrestButton", guild.EditCrest);
            Tap(info.guildInfoElements, "LanguageButton", guild.ChooseLanguage);
            Tap(info.guildInfoElements, "NextMinFameButton", guild.NextMinFameLevel);
            Tap(info.guildInfoElements, "PrevMinFameButton", guild.PrevMinFameLevel);
            Tap(info.guildInfoElements, "NextAccessButton", guild.NextMembershipType);
            Tap(info.guildInfoElements, "PrevAccessButton", guild.PrevMembershipType);
            info.saveButton.onClick.AddListener(() => info.SM.SendEvent("Save"));

            // The tabs of the player's guild.
            Tap(info.guildTabs, "ChatTab", () => info.SM.SendEvent("Chat"));
            Tap(info.guildTabs, "MyGuildTab", () => info.SM.SendEvent("GuildHub"));
            Tap(info.guildTabs, "SearchTab", () => info.SM.SendEvent("SearchGuild"));
            Tap(info.guildHubElements, "ManageButton", () => info.SM.SendEvent("Manage"));
            Tap(info.guildHubElements, "LeaveButton", guild.LeaveGuild);
            info.inviteButton.AddComponent<Button>().onClick.AddListener(() => info.SM.SendEvent("InvitePlayers"));
            info.messageAllButton.AddComponent<Button>().onClick.AddListener(guild.MessageAll);
            info.duelButton.AddComponent<Button>();

            // Joining a guild shown.
            info.joinButton.onClick.AddListener(info.JoinGuild);
            info.denyButton.AddComponent<Button>().onClick.AddListener(() => info.SM.SendEvent("Deny"));

            // A member's rank and place, in the management.
            GuildMemberInfo memberInfo = info.memberInfo;
            memberInfo.transform.Find("kickButtonRow/kickButton").GetComponent<Button>().onClick.AddListener(memberInfo.KickMember);
            memberInfo.transform.Find("demoteButtonRow/demoteButton").GetComponent<Button>().onClick.AddListener(memberInfo.DemoteMember);
            memberInfo.transform.Find("PromoteButtonRow/PromoteButton").GetComponent<Button>().onClick.AddListener(memberInfo.PromoteMember);
            Tap(info.memberInfoElements, "CloseButton", info.FinishEditingMember);

            // The players found to invite.
            info.searchButton.onClick.AddListener(info.DoSearch);

            // The chat: say something, the booster requests and donations, the gift box.
            Tap(info.chatElements, "SayButton", info.SaySomething);
            Tap(info.numRequestsAboveContainer, "Button", info.NextRequestAbove);
            Tap(info.numRequestsBelowContainer, "Button", info.NextRequestBelow);
            Tap(info.donateBoostersWindow, "CloseButton", info.CloseDonateBoosterWindow);
            info.giftCollectButton.onClick.AddListener(info.CollectBonusGift);
        }

        /// <summary>The duel window: the guildmates to duel, then the team against the chosen one's heroes.</summary>
        static GameObject DuelPrefab()
        {
            GameObject prefab = Prefab("GuildDuel", typeof(StateMachine), typeof(GuildDuelUI));
            prefab.GetComponent<StateMachine>().transitions = new System.Collections.Generic.List<StateMachine.Transition>
            {
                T("Inactive", "Activate", "ChooseOpponent"), T("ChooseOpponent", "ChooseTeam", "ChooseTeam"),
                T("ChooseTeam", "Back", "ChooseOpponent"), T("ChooseOpponent", "Back", "Inactive"), T("*", "Deactivate", "Inactive"),
            };
            GuildDuelUI duel = prefab.GetComponent<GuildDuelUI>();
            duel.battleButton.gameObject.AddComponent<Image>();
            duel.battleButton.gameObject.AddComponent<UIDesaturate>();
            duel.donatedArchetypeUI.button.AddComponent<Button>();
            Add<UIDesaturate>(duel.donatedArchetypeUI.gameObject, "Desaturate");
            duel.guildDuelMemberButtonPrefab = Prefab("GuildDuelMember", typeof(Button), typeof(GuildDuelMemberButton));
            GuildDuelMemberButton member = duel.guildDuelMemberButtonPrefab.GetComponent<GuildDuelMemberButton>();
            UnityEventTools.AddPersistentListener(member.GetComponent<Button>().onClick, member.OnTapMember);
            duel.guildWarBattleMemberButtonPrefab = Prefab("GuildWarBattleMember", typeof(Button), typeof(GuildWarBattleMemberButton));
            GuildWarBattleMemberButton warMember = duel.guildWarBattleMemberButtonPrefab.GetComponent<GuildWarBattleMemberButton>();
            UnityEventTools.AddPersistentListener(warMember.GetComponent<Button>().onClick, warMember.OnTapMember);
            Tap(duel.ui, "BackButton", () => duel.SM.SendEvent("Back"));
            return prefab;
        }

        /// <summary>
        /// The guild war screen of the map: the battle log with its rows, the battle keys and the
        /// attack on the enemy guild (a duel window in the war's mode), the window to buy keys, and
        /// the heroes to lend a guildmate.
        /// </summary>
        static void GuildWarUI(GameObject parent)
        {
            GuildWarUI war = Add<GuildWarUI>(parent, "GuildWarUI", T("Inactive", "Activate", "Battlelog"), T("*", "Deactivate", "Inactive"));
            GameObject battle = Object.Instantiate(DuelPrefab());
            battle.transform.SetParent(war.transform, false);
            Object.Destroy(war.battleUI.gameObject);
            war.battleUI = battle.GetComponent<GuildDuelUI>();
            war.battleInfoPrefab = Prefab("GuildWarBattleInfo", typeof(GuildWarBattleInfoUI));
            war.battleInfoPrefab.GetComponent<GuildWarBattleInfoUI>().button.gameObject.SetActive(true);
            war.donationHeroPrefab = Prefab<HeroCollectionItem>("DonationHero");
            war.donationHeroPrefab.gameObject.AddComponent<Button>();
            war.battleKeysPopupPrefab = Prefab("BattleKeysPopup", typeof(MessageBoxBattleKeys));
        }

        /// <summary>
        /// The guild war controller's event popup, reward wheel and reward tiers, prefabs it
        /// instantiates on the front end's canvas. (The duel window shows the guildmate chosen on
        /// the arena's opponent card, Pit.opponentPrefab, start/ArenaScreens.cs.)
        /// </summary>
        public static void Startup(GuildWarController guildWars)
        {
            guildWars.eventPopUpPrefab = Prefab("GuildWarEventPopUp", typeof(StateMachine), typeof(GuildWarEventPopUp));
            GuildWarEventPopUp popUp = guildWars.eventPopUpPrefab.GetComponent<GuildWarEventPopUp>();
            foreach (Button button in new[] { popUp.helpButton, popUp.warBoxButton, popUp.winnersRewardsButton })
            {
                button.gameObject.AddComponent<UIDesaturate>();
            }
            popUp.topWinnersPrefab = Prefab("TopWinner", typeof(GuildWarTopGuild));
            guildWars.rewardWheelUIPrefab = RewardWheelPrefab();
            guildWars.rewardsUIPrefab = Prefab("GuildWarRewardsUI", typeof(GuildWarRewardsUI));
            guildWars.rewardsUIPrefab.GetComponent<GuildWarRewardsUI>().rewardPrefab = Prefab("GuildWarReward", typeof(GuildWarRewardUI));
            guildWars.eventPopUpPrefab.GetComponent<StateMachine>().transitions = new System.Collections.Generic.List<StateMachine.Transition>
            {
                T("Inactive", "ShowMainScreen", "MainScreen"), T("Inactive", "ShowEndOfEvent", "EndOfEvent"),
                T("Inactive", "ShowWinnersAnnounced", "WinnersAnnounced"), T("MainScreen", "ShowInfoPopUp", "InfoPopUp"),
                T("MainScreen", "ShowDeclaredPopUp", "DeclaredPopUp"), T("MainScreen", "ShowWarningPopUp", "WarningPopUp"),
                T("InfoPopUp", "Back", "MainScreen"), T("DeclaredPopUp", "Back", "MainScreen"), T("WarningPopUp", "Back", "MainScreen"),
                T("*", "Back", "Inactive"), T("*", "Inactivate", "Inactive"),
            };
        }

        /// <summary>
        /// The reward wheel of an ended war event (GuildWarController.rewardWheelUIPrefab): the
        /// wheel of six slices (a tier's prizes take the first), its spin button, the prizes described, the received
        /// prize's popup, and the buttons to the event's leaderboard and the guild's standing.
        /// </summary>
        static GameObject RewardWheelPrefab()
        {
            GameObject prefab = Prefab("GuildWarRewardWheel", typeof(StateMachine), typeof(GuildWarRewardWheelUI));
            StateMachine machine = prefab.GetComponent<StateMachine>();
            machine.initialState = "Wheel";
            machine.transitions = new System.Collections.Generic.List<StateMachine.Transition> { T("Wheel", "ShowRewardPopUp", "RewardPopUp"), T("RewardPopUp", "Back", "Wheel") };
            GuildWarRewardWheelUI wheel = prefab.GetComponent<GuildWarRewardWheelUI>();
            wheel.ui.AddComponent<Button>();
            wheel.spinButton.gameObject.AddComponent<UIDesaturate>();
            wheel.wheel.gameObject.SetActive(true);
            for (int i = 0; i < 6; i++)
            {
                wheel.wheel.slices.Add(Child(wheel.wheel.gameObject, "Slice" + i));
            }
            Scenes.PrefabValues(wheel.wheel);
            wheel.rewardDescriptionPrefab = Prefab("RewardDescription", typeof(GuildWarRewardDescription));
            wheel.rewardPopUp.ownRewardCollection.gameObject.SetActive(true);
            wheel.rewardPopUp.rewardCollection.gameObject.SetActive(true);
            wheel.guildStandingPrefab = GuildStandingPrefab();
            wheel.leaderboardPrefab = Prefab("GuildWarLeaderboard", typeof(GuildWarLeaderboard));
            GuildWarLeaderboard leaderboard = wheel.leaderboardPrefab.GetComponent<GuildWarLeaderboard>();
            leaderboard.leaderboardEntryPrefab = Prefab("LeaderboardEntry", typeof(Button), typeof(GuildWarLeaderboardEntryUI));
            GuildWarLeaderboardEntryUI entry = leaderboard.leaderboardEntryPrefab.GetComponent<GuildWarLeaderboardEntryUI>();
            entry.guildStandingPrefab = wheel.guildStandingPrefab;
            UnityEventTools.AddPersistentListener(entry.GetComponent<Button>().onClick, entry.OnTapMember);
            leaderboard.leaderboardUpButtonPrefab = ButtonPrefab("LeaderboardUp");
            leaderboard.leaderboardDownButtonPrefab = ButtonPrefab("LeaderboardDown");
            UnityEventTools.AddPersistentListener(leaderboard.tierUpButton.onClick, leaderboard.NextLeaderboardTier);
            UnityEventTools.AddPersistentListener(leaderboard.tierDownButton.onClick, leaderboard.PreviousLeaderboardTier);
            UnityEventTools.AddPersistentListener(leaderboard.topGuildsButton.onClick, leaderboard.ZoomToTop);
            UnityEventTools.AddPersistentListener(leaderboard.myGuildButton.onClick, leaderboard.ZoomToMyGuild);
            leaderboard.topPrize.gameObject.SetActive(true);
            return prefab;
        }

        /// <summary>A guild's standing in the war: its tier and its members' scores and spins.</summary>
        static GameObject GuildStandingPrefab()
        {
            GameObject prefab = Prefab("GuildWarGuildStanding", typeof(GuildWarGuildStanding));
            prefab.GetComponent<GuildWarGuildStanding>().playersListEntryPrefab = Prefab("GuildWarMember", typeof(GuildWarMemberButton));
            return prefab;
        }

        /// <summary>A button of the scene under the parent, wired to its handler.</summary>
        static Button Tap(GameObject parent, string name, UnityAction onClick)
        {
            Button button = Add<Button>(parent, name);
            button.onClick.AddListener(onClick);
            return button;
        }
    }
}
