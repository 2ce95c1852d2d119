// The host's part: the Boss Lair, as the startup scene, the map scene and their prefab files would
// hold it: the lair's manager with its milestone rewards (their screen and the rewards received),
// the lair's screens under BossLairUI (landing with the boss's details, hero select, the guild ally
// popups, keys, push, second wind, card offer, info, passive info, damage leaderboard, the top bar)
// with the states and transitions their own code implies, and the boss's preview camera. The
// scene's buttons call the screens' public handlers, which nothing in src calls, as the scene wires
// them.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using static Start.Layout;

namespace Start
{
    public static class BossLairScreens
    {
        /// <summary>
        /// The startup scene's lair manager: its values from data/prefabs, the weakness buff a
        /// weakness card's copy takes in a fight, and its milestone rewards, given as the boss's
        /// level passes each one, with their screen.
        /// </summary>
        internal static void Manager()
        {
            BossLairManager manager = Scenes.PrefabValues(Scenes.Manager<BossLairManager>("BossLairManager"));
            GameObject go = manager.gameObject;
            Add<CardStatsModifier>(go, "WeaknessBuff").gameObject.SetActive(true);
            MilestoneRewardsController milestones = MilestoneScreens.Controller(go);
            milestones.rewardCategory = BossLairManager.BOSS_LAIR_REWARDS_CATEGORY;
            milestones.giveRewardsAutomatically = true;
        }

        /// <summary>The lair's screens in the map scene, and the boss's preview.</summary>
        internal static void Build(FrontEnd frontEnd, GameObject parent)
        {
            BossLairUI lair = Add<BossLairUI>(parent, "BossLairUI",
                T("Inactive", "Activate", "LandingScreen"), T("Inactive", "Appeared", "BossIsBackPopup"), T("BossIsBackPopup", "Activate", "LandingScreen"),
                T("LandingScreen", "ChooseTeam", "HeroSelectScreen"), T("LandingScreen", "Purchase", "BuyCardOfferPopup"),
                T("LandingScreen", "Refresh", "SecondWindPopup"), T("HeroSelectScreen", "Refresh", "PushHeroPopup"),
                T("LandingScreen", "ShowRewards", "MilestoneRewardsScreen"), T("HeroSelectScreen", "ShowRewards", "MilestoneRewardsScreen"),
                T("LandingScreen", "Details", "BossLairInfoPopup"), T("HeroSelectScreen", "Details", "BossLairInfoPopup"),
                T("LandingScreen", "ShowLeaderboard", "DamageLeaderboardScreen"), T("HeroSelectScreen", "ShowLeaderboard", "DamageLeaderboardScreen"),
                T("*", "NotEnoughKeys", "NotEnoughKeysPopup"),
                T("HeroSelectScreen", "ShowGuild", "GuildMemberSelectPopup"), T("GuildMemberSelectPopup", "ChooseHero", "GuildHeroSelectPopup"),
                T("GuildHeroSelectPopup", "ArchetypeSelected", "HeroSelectScreen"), T("*", "ChooseTeam", "HeroSelectScreen"),
                T("PushHeroPopup", "Back", "HeroSelectScreen"), T("GuildMemberSelectPopup", "Back", "HeroSelectScreen"), T("GuildHeroSelectPopup", "Back", "HeroSelectScreen"),
                T("LandingScreen", "Back", "Inactive"), T("BossIsBackPopup", "Back", "Inactive"), T("*", "Back", "LandingScreen"),
                T("*", "Deactivate", "Inactive"));
            GameObject root = lair.gameObject;
            Set(lair, "backBtns", new[] { Add<Button>(root, "BackButton") });

            BossLairLandingScreen landing = Get<BossLairLandingScreen>(lair, "landingScreen");
            Landing(landing);
            BossLairTopButtonBarLayer top = Get<BossLairTopButtonBarLayer>(lair, "topButtonBar");
            Wire(top, "InfoButton", top.OnInfoPressed);
            Wire(top, "MilestoneRewardsButton", top.OnMilestoneRewardsPressed);
            Wire(top, "LeaderboardButton", top.OnDamageLeaderboardPressed);
            Wire(top, "MoreKeysButton", top.OnMoreKeysPressed);

            BossLairHeroSelectScreen heroes = Get<BossLairHeroSelectScreen>(lair, "heroSelectScreen");
            // The battle buttons show as the team window makes them ready.
            ButtonOf(heroes, "battleButton").gameObject.AddComponent<Image>();
            ButtonOf(heroes, "autoBattleButton").gameObject.AddComponent<Image>();
            ButtonOf(heroes, "battleButton").onClick.AddListener(heroes.OnBattlePressed);
            ButtonOf(heroes, "autoBattleButton").onClick.AddListener(heroes.OnAutoBattlePressed);
            Get<GameObject>(heroes, "guildHeroEmptyContainer").AddComponent<Button>().onClick.AddListener(heroes.OnGuildHeroSelectPressed);
            Get<HeroCollectionItem>(heroes, "guildHeroDisplay").gameObject.AddComponent<Button>().onClick.AddListener(heroes.OnGuildHeroSelectPressed);

            BossLairNotEnoughKeysPopup keys = Get<BossLairNotEnoughKeysPopup>(lair, "notEnoughKeysPopup");
            Wire(keys, "BuyOneButton", keys.OnBuyOnePressed);
            Wire(keys, "BuyMultipleButton", keys.OnBuyMultiplePressed);
            BossLairPushHeroPopup push = Get<BossLairPushHeroPopup>(lair, "pushHeroPopup");
            Wire(push, "PushButton", push.OnPushHeroPressed);
            SecondWindPopup secondWind = Get<SecondWindPopup>(lair, "secondWindPopup");
            Wire(secondWind, "BuyButton", secondWind.OnBuyPressed);
            BossLairCardOfferPopup offer = Get<BossLairCardOfferPopup>(lair, "cardOfferPopup");
            Wire(offer, "GetNowButton", offer.OnGetNowPressed);
            offer.cardContainers = new List<GameObject> { Child(offer.gameObject, "Card1"), Child(offer.gameObject, "Card2"), Child(offer.gameObject, "Card3") };
            offer.cardNotLoadedContainers = new List<GameObject> { Child(offer.gameObject, "Loading1"), Child(offer.gameObject, "Loading2"), Child(offer.gameObject, "Loading3") };
            offer.cardRarityTexts = new List<TextMeshProUGUI>(Texts(offer.gameObject, "Rarity", 3));
            BossLairPassiveInfoPopup passive = Get<BossLairPassiveInfoPopup>(lair, "passiveInfoPopup");
            Wire(passive, "CloseButton", passive.OnBackPressed);
            Set(Get<BossLairInfoPopup>(lair, "infoPopup"), "infoTextFields", Texts(Get<BossLairInfoPopup>(lair, "infoPopup").gameObject, "Info", 4));

            BossLairGuildMemberSelectPopup members = Get<BossLairGuildMemberSelectPopup>(lair, "guildMemberSelectPopup");
            members.guildMemberButtonPrefab = Prefab("GuildMemberButton", typeof(LayoutElement), typeof(Button), typeof(GuildMemberButton));
            GuildMemberButton member = members.guildMemberButtonPrefab.GetComponent<GuildMemberButton>();
            member.button = members.guildMemberButtonPrefab.GetComponent<Button>();
            // The lair's row of a member shows no rank stars.
            Object.Destroy(Get<Image>(member, "memberStars").gameObject);
            Set(member, "memberStars", null);
            UnityEditor.Events.UnityEventTools.AddPersistentListener(member.button.onClick, member.OnTapMember);
            Get<BossLairGuildHeroSelectPopup>(lair, "guildHeroSelectPopup").heroUIPrefab = HeroScreens.HeroItemPrefab();

            Leaderboard(Get<BossLairDamageLeaderboardScreen>(lair, "damageLeaderboardScreen"));

            Add<BossLairBossVisualManager>(parent, "BossLairBossVisual");
        }

        /// <summary>The landing screen: the boss's details, its weakness cards, the fight, hunt and offer buttons, the next milestone.</summary>
        static void Landing(BossLairLandingScreen landing)
        {
            GameObject go = landing.gameObject;
            ButtonOf(landing, "fightButton").onClick.AddListener(landing.OnFightPressed);
            ButtonOf(landing, "secondWindButton").onClick.AddListener(landing.OnSecondWindPressed);
            ButtonOf(landing, "huntMinionsButton").onClick.AddListener(landing.OnHuntMinionsPressed);
            Get<GameObject>(landing, "offerAvalibleObject").AddComponent<Button>().onClick.AddListener(landing.OnCardOfferPressed);
            Get<GameObject>(landing, "bossRewardPanel").AddComponent<Button>().onClick.AddListener(landing.OnMilestoneRewardsPressed);
            Set(landing, "bossWeaknessCardPositions", new[] { Child(go, "WeaknessCard1"), Child(go, "WeaknessCard2"), Child(go, "WeaknessCard3") });
            Set(landing, "bossWeaknessCardNotLoadedImages", new[] { Child(go, "WeaknessCardLoading1"), Child(go, "WeaknessCardLoading2"), Child(go, "WeaknessCardLoading3") });
            Set(landing, "bossWeaknessTexts", Texts(go, "WeaknessText", 3));
            Get<MilestoneRewardUI>(landing, "reward_ui").gameObject.AddComponent<UIDesaturate>();

            // The details panel is part of the landing screen: it shows with it.
            BossLairBossDetailsPanel details = Get<BossLairBossDetailsPanel>(landing, "bossDetails");
            details.gameObject.SetActive(true);
            details.bossPassiveTexts = Texts(details.gameObject, "Passive", 3);
            details.bossPassiveInfoButtons = new[] { Add<Button>(details.gameObject, "PassiveInfo1"), Add<Button>(details.gameObject, "PassiveInfo2"), Add<Button>(details.gameObject, "PassiveInfo3") };
            details.bossPassiveInfoButtons[0].onClick.AddListener(details.OnPassiveOnePressed);
            details.bossPassiveInfoButtons[1].onClick.AddListener(details.OnPassiveTwoPressed);
            details.bossPassiveInfoButtons[2].onClick.AddListener(details.OnPassiveThreePressed);
            details.bannerImages = new[] { Add<Image>(details.gameObject, "Banner") };
            details.elementColourPanels = new[] { Add<Image>(details.gameObject, "ElementPanel") };
            Add<Button>(details.gameObject, "AuraButton").onClick.AddListener(details.OnAuraPressed);
        }

        /// <summary>The leaderboard: ten rows, the global/guild, top/me, page and damage/time buttons.</summary>
        static void Leaderboard(BossLairDamageLeaderboardScreen board)
        {
            List<ArenaLeaderboardEntryUI> rows = new List<ArenaLeaderboardEntryUI>();
            for (int i = 1; i <= 10; i++)
            {
                rows.Add(Add<ArenaLeaderboardEntryUI>(board.gameObject, "Entry" + i));
            }
            board.leaderboardEntries = rows.ToArray();
            board.globalsButton.onClick.AddListener(board.OnGlobalPressed);
            board.guildButton.onClick.AddListener(board.OnGuildPressed);
            board.topPlayersButton.onClick.AddListener(board.OnTopPlayersPressed);
            board.meButton.onClick.AddListener(board.OnMyPositionPressed);
            board.pageUpButton.onClick.AddListener(board.PageUp);
            board.pageDownButton.onClick.AddListener(board.PageDown);
            board.damageButton.onClick.AddListener(board.OnDamagePressed);
            board.finishTimeButton.onClick.AddListener(board.OnFinishTimePressed);
        }

        static TextMeshProUGUI[] Texts(GameObject parent, string name, int count)
        {
            TextMeshProUGUI[] texts = new TextMeshProUGUI[count];
            for (int i = 0; i < count; i++)
            {
                texts[i] = Add<TextMeshProUGUI>(parent, name + (i + 1));
            }
            return texts;
        }

        /// <summary>A button of the screen that the scene wires to one of its handlers.</summary>
        static void Wire(Component screen, string name, UnityAction handler)
        {
            Add<Button>(screen.gameObject, name).onClick.AddListener(handler);
        }

        static Button ButtonOf(Component screen, string field)
        {
            return Get<Button>(screen, field);
        }

        /// <summary>A serialized field of a screen (most are private to it), as the scene holds it.</summary>
        static T Get<T>(object owner, string field)
        {
            return (T)Field(owner, field).GetValue(owner);
        }

        static void Set(object owner, string field, object value)
        {
            Field(owner, field).SetValue(owner, value);
        }

        static System.Reflection.FieldInfo Field(object owner, string name)
        {
            for (System.Type t = owner.GetType(); t != null; t = t.BaseType)
            {
                System.Reflection.FieldInfo f = t.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                if (f != null)
                {
                    return f;
                }
            }
            throw new System.MissingFieldException(owner.GetType().Name, name);
        }
    }
}
