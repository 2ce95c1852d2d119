// The host's part: the map scene ("map", DungeonFlow.MapSceneName), as its scene file would hold it:
// the front end with its side buttons and canvases, the world map with a building for each
// FrontEnd.MapLocation, the map camera, the wallet and the root object of each screen that the map
// opens, each with the states and transitions its own code implies.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Start.Layout;

namespace Start
{
    public static class MapScene
    {
        public static void Build()
        {
            BeginScene();
            GameObject eventSystem = new GameObject("EventSystem");
            eventSystem.AddComponent<EventSystem>();

            GameObject canvasObject = new GameObject("FrontEndCanvas");
            canvasObject.AddComponent<RectTransform>();
            Canvas canvas = canvasObject.AddComponent<Canvas>();
            FrontEnd frontEnd = Add<FrontEnd>(null, "FrontEnd");
            frontEnd.FrontEndCanvas = canvas;
            frontEnd.ShopUILayer = Child(canvasObject, "ShopUILayer").transform;
            frontEnd.OnboardingUILayer = Child(canvasObject, "OnboardingUILayer").transform;
            Add<LetterBox>(canvasObject, "LetterBox");

            SideButtons(frontEnd, Child(canvasObject, "SideButtons"));
            CurrenciesUI wallet = Add<CurrenciesUI>(frontEnd.header = Child(canvasObject, "Header"), "Currencies");

            WorldMap world = Map();
            OnboardingScreens.MapViews(world);
            GameObject screens = Child(canvasObject, "Screens");
            Screens(frontEnd, screens);

            Fill(eventSystem, canvasObject, frontEnd.gameObject, world.gameObject);
        }

        /// <summary>The screens that the "ui" bundle holds, loaded on demand.</summary>
        public static void RegisterPrefabs()
        {
            ShopScreens.RegisterPrefabs();
            HeroScreens.RegisterPrefabs();
            ArenaScreens.RegisterPrefabs();
        }

        /// <summary>The side buttons: those whose listener the front end adds hold a Button; the others are wired as the scene wires them.</summary>
        static void SideButtons(FrontEnd frontEnd, GameObject parent)
        {
            frontEnd.cardShopSideButton = ButtonHolder(parent, "CardShopSideButton");
            frontEnd.specialOfferSideButton = ButtonHolder(parent, "SpecialOfferSideButton");
            frontEnd.calendarLoginSideButton = ButtonHolder(parent, "CalendarLoginSideButton");
            frontEnd.guildWarsSideButton = ButtonHolder(parent, "GuildWarsSideButton");
            frontEnd.dailyQuestsSideButton = ButtonHolder(parent, "DailyQuestsSideButton");

            frontEnd.mailBoxSideButton = Wired(parent, "MailBoxSideButton", () => Singleton<MailBoxUI>.Instance.Open());
            frontEnd.inventorySideButton = Wired(parent, "InventorySideButton", () => Singleton<InventoryUILoader>.Instance.Open());
            frontEnd.heroesSideButton = Wired(parent, "HeroesSideButton", () => Singleton<TavernUI>.Instance.OpenUpgradeScreen());
            frontEnd.cardManagementButton = Wired(parent, "CardManagementButton", () => Singleton<CardManagement>.Instance.Open());
            frontEnd.missionsSideButton = Wired(parent, "MissionsSideButton", () => Singleton<FrontEnd>.Instance.missions.SendEvent("Activate"));
        }

        static GameObject ButtonHolder(GameObject parent, string name)
        {
            GameObject holder = Child(parent, name);
            Add<Button>(holder, "Button");
            return holder;
        }

        static GameObject Wired(GameObject parent, string name, UnityEngine.Events.UnityAction onClick)
        {
            GameObject holder = Child(parent, name);
            holder.AddComponent<Button>().onClick.AddListener(onClick);
            return holder;
        }

        /// <summary>
        /// The world map: a building for each location, with its animator and tap target; the
        /// hero hire and the bounty board stand in the tavern's view, and each campaign location of
        /// the dungeon manager in the campaign's.
        /// </summary>
        static WorldMap Map()
        {
            GameObject root = new GameObject("WorldMap_All");
            WorldMap world = root.AddComponent<WorldMap>();
            world.TouchCamera = Add<TouchCamera>(root, "MapCamera");
            world.TouchCamera.gameObject.AddComponent<Camera>();
            BoxCollider bounds = Child(root, "CameraBounds").AddComponent<BoxCollider>();
            bounds.size = new Vector3(200f, 50f, 200f);
            world.TouchCamera.DefaultCameraBounds = bounds;
            foreach (FrontEnd.MapLocation location in new[] { FrontEnd.MapLocation.Campaign, FrontEnd.MapLocation.Apothecary, FrontEnd.MapLocation.DoomTower, FrontEnd.MapLocation.Gauntlet, FrontEnd.MapLocation.Tavern, FrontEnd.MapLocation.KingsArena, FrontEnd.MapLocation.Guild, FrontEnd.MapLocation.BossLair })
            {
                world.mapLocations.Add(Building<MapLocation>(root, location));
            }
            GameObject tavern = world.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Tavern).transform.parent.gameObject;
            foreach (FrontEnd.MapLocation location in new[] { FrontEnd.MapLocation.HeroHire, FrontEnd.MapLocation.Bounty })
            {
                world.tavernSubLocations.Add(Building<PathedMapLocation>(tavern, location));
            }
            GameObject campaign = Child(root, "CampaignLocations");
            foreach (DungeonSequence sequence in Singleton<DungeonManager>.Instance.dungeonSequences)
            {
                GameObject place = Child(campaign, sequence.Id);
                place.AddComponent<Animator>();
                DungeonSequenceLocation tap = Add<DungeonSequenceLocation>(place, "Location");
                tap.gameObject.AddComponent<BoxCollider>();
                tap.dungeonSequence = sequence;
                world.dungeonSequenceLocations.Add(tap);
            }
            return world;
        }

        static T Building<T>(GameObject parent, FrontEnd.MapLocation location) where T : MapLocation
        {
            GameObject building = Child(parent, location.ToString());
            building.AddComponent<Animator>();
            T tap = Add<T>(building, "Location");
            tap.gameObject.AddComponent<BoxCollider>();
            tap.location = location;
            tap.LocationTag = "MAP_" + location.ToString().ToUpperInvariant();
            return tap;
        }

        static void Screens(FrontEnd frontEnd, GameObject parent)
        {
            BattleScene.DungeonsScreen(frontEnd, parent);
            CampaignScreens.MapScreens(frontEnd, parent);

            // The game-mode windows: the team window, with the arena's key popup beside it (and the bounty board).
            frontEnd.gameModeWindows = Child(parent, "GameModeWindows");
            HeroScreens.TeamWindow(frontEnd);
            ArenaScreens.Build(frontEnd, parent);

            HeroScreens.Build(frontEnd, parent);

            QuestScreens.Build(frontEnd, parent);
            SettingsScreens.Build(frontEnd, parent);
            BossLairScreens.Build(frontEnd, parent);

            GuildScreens.Build(parent);
            ShopScreens.MapScreens(frontEnd, parent);
            OnboardingScreens.MapScreens(parent);
        }
    }
}
