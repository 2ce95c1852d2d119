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
            GameObject eventSystem = new GameObject("EventSystem");
            eventSystem.AddComponent<EventSystem>();

            GameObject canvasObject = new GameObject("FrontEndCanvas");
            Canvas canvas = canvasObject.AddComponent<Canvas>();
            FrontEnd frontEnd = Add<FrontEnd>(null, "FrontEnd");
            frontEnd.FrontEndCanvas = canvas;
            frontEnd.ShopUILayer = Child(canvasObject, "ShopUILayer").transform;
            frontEnd.OnboardingUILayer = Child(canvasObject, "OnboardingUILayer").transform;

            SideButtons(frontEnd, Child(canvasObject, "SideButtons"));
            CurrenciesUI wallet = Add<CurrenciesUI>(frontEnd.header = Child(canvasObject, "Header"), "Currencies");

            WorldMap world = Map();
            GameObject screens = Child(canvasObject, "Screens");
            Screens(frontEnd, screens);

            Fill(eventSystem, canvasObject, frontEnd.gameObject, world.gameObject);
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

        /// <summary>The world map: a building for each location, with its animator and tap target.</summary>
        static WorldMap Map()
        {
            GameObject root = new GameObject("WorldMap_All");
            WorldMap world = root.AddComponent<WorldMap>();
            world.TouchCamera = Add<TouchCamera>(root, "MapCamera");
            world.TouchCamera.gameObject.AddComponent<Camera>();
            foreach (FrontEnd.MapLocation location in new[] { FrontEnd.MapLocation.Campaign, FrontEnd.MapLocation.Apothecary, FrontEnd.MapLocation.DoomTower, FrontEnd.MapLocation.Gauntlet, FrontEnd.MapLocation.Tavern, FrontEnd.MapLocation.KingsArena, FrontEnd.MapLocation.Guild, FrontEnd.MapLocation.Bounty, FrontEnd.MapLocation.HeroHire, FrontEnd.MapLocation.BossLair })
            {
                GameObject building = Child(root, location.ToString());
                building.AddComponent<Animator>();
                MapLocation tap = Add<MapLocation>(building, "Location");
                tap.gameObject.AddComponent<BoxCollider>();
                tap.location = location;
                tap.LocationTag = "MAP_" + location.ToString().ToUpperInvariant();
                world.mapLocations.Add(tap);
            }
            return world;
        }

        static void Screens(FrontEnd frontEnd, GameObject parent)
        {
            // The location's dungeon screen runs on the front end's "dungeons" machine.
            frontEnd.dungeonsUI = Add<DungeonsUI>(parent, "DungeonsUI");
            frontEnd.dungeons = Machine(frontEnd.dungeonsUI.gameObject);
        }
    }
}
