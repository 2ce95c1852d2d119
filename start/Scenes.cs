// The host's part: the scenes the game loads by name, built the way the engine would load them
// from its scene files, with the game's own components, the references the scenes would hold, and
// the game data (config resources, localisation) read from data/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Onboarding;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Start
{
    public static class Scenes
    {
        static string dataDir;
        static string serverUri;

        /// <summary>Registers the scenes; the game will talk to the server at serverUri.</summary>
        public static void Register(string data_dir, string server_uri)
        {
            dataDir = data_dir;
            serverUri = server_uri;
            SceneManager.RegisterScene("startup", BuildStartup);
            SceneManager.RegisterScene("empty", () => { });
            SceneManager.RegisterScene("eventsystem", () => new GameObject("EventSystem").AddComponent<EventSystem>());
            SceneManager.RegisterScene("map", MapScene.Build);
            MapScene.RegisterPrefabs();
        }

        /// <summary>The first scene: the level loader with its loading screen, which loads "startup".</summary>
        public static void BuildFirstScene()
        {
            SceneManager.RegisterScene("first", () =>
            {
                GameObject loader = new GameObject("AsyncLevelLoader");
                AsyncLevelLoader component = loader.AddComponent<AsyncLevelLoader>();
                GameObject ui = new GameObject("LoadingUI");
                GameObject group = Child(ui, "LoadingGroup");
                component.LoadingUI = ui;
                component.loadingGroup = group;
                component.background = Child(ui, "Background").AddComponent<Image>();
                component.progressImage = Child(group, "Progress").AddComponent<Image>();
                component.loadingText = Child(group, "Text").AddComponent<Text>();
            });
            SceneManager.LoadScene("first");
        }

        static GameObject Child(GameObject parent, string name)
        {
            return Layout.Child(parent, name);
        }

        /// <summary>A scene object with one of the game's managers; its values, if data/managers holds
        /// them, are loaded once the scene's managers are awake.</summary>
        static T Manager<T>(string name) where T : Component
        {
            T manager = Layout.Add<T>(null, name);
            string file = Path.Combine(dataDir, "managers", typeof(T).Name + ".json");
            if (File.Exists(file))
            {
                PlayerLoop.RunOnMainThread(() => LoadConfig((IConfigResource)manager, file));
            }
            return manager;
        }

        /// <summary>
        /// The persistent managers: the session and its state machine, networking, config data,
        /// content, localisation and the shared UI they use.
        /// </summary>
        static void BuildStartup()
        {
            GameObject session_go = new GameObject("Session");
            StateMachine machine = session_go.AddComponent<StateMachine>();
            machine.initialState = Session.STATE_CHECK_CONNECTION;
            machine.transitions = SessionTransitions();
            Session session = session_go.AddComponent<Session>();
            session.serverUri = serverUri;
            session.LocalServerIP = "127.0.0.1";
            session.serverType = Session.ServerType.Local;
            session.playerPrefab = PrefabValues(Prefab<Player>("Player"));

            Manager<HTTPRequestManager>("HTTPRequestManager");
            Manager<CommandManager>("CommandManager");
            Manager<ConfigPatchManager>("ConfigPatchManager");
            Manager<EventStreaming>("EventStreaming");
            ConnectingUI connecting = Manager<ConnectingUI>("ConnectingUI");
            connecting.ui = Child(connecting.gameObject, "Spinner");
            connecting.ui.SetActive(false);
            MessageBoxManager messages = Manager<MessageBoxManager>("MessageBoxManager");
            MessageBox box = Layout.Prefab<MessageBox>("MessageBox");
            box.gameObject.AddComponent<Button>();
            box.gameObject.AddComponent<CanvasGroup>();
            box.buttonPrefab = Layout.ButtonPrefab("MessageBoxButton");
            messages.ui = box.gameObject;

            PrefabValues(Manager<CardManager>("CardManager"));
            Manager<NotificationManager>("NotificationManager");
            Manager<DailyLogin>("DailyLogin");
            ConfigResourceManager resources = Manager<ConfigResourceManager>("ConfigResourceManager");
            resources.onDemandResources = new List<OnDemandConfigResource>();
            LoadConfigResources(resources);

            // The game's persistent managers, which the map and the battles use.
            GlobalPrefabs(Manager<Globals>("Globals"));
            Manager<DungeonFlow>("DungeonFlow");
            PrefabValues(Manager<DungeonManager>("DungeonManager"));
            Layout.Machine(Manager<DungeonCompletion>("DungeonCompletion").gameObject,
                Layout.T("Inactive", "Start", "DungeonCrawling"), Layout.T("DungeonCrawling", "ShowUI", "ShowUI"), Layout.T("*", "Deactivate", "Inactive"));
            Manager<OnboardingManager>("OnboardingManager");
            Manager<QuestManager>("QuestManager");
            Manager<MissionManager>("MissionManager");
            Manager<DailyQuests>("DailyQuests");
            Manager<ProgressEvents>("ProgressEvents");
            Manager<ArchetypeManager>("ArchetypeManager");
            Manager<CardSpeeds>("CardSpeeds");
            Manager<Crafting>("Crafting");
            Manager<EvoDupesRequirement>("EvoDupesRequirement");
            Shop shop = Manager<Shop>("Shop");
            Layout.Machine(shop.gameObject, Layout.T("Inactive", "Open", "ShopOpen"), Layout.T("ShopOpen", "Close", "Inactive"));
            shop.gameObject.AddComponent<Advertising>();
            shop.shopUIPrefab = ShopUIPrefab();
            Manager<SpecialOfferController>("SpecialOfferController");
            Manager<SubscriptionsManager>("SubscriptionsManager");
            Manager<PremiumTime>("PremiumTime");
            Manager<GoldConversion>("GoldConversion");
            Manager<Challenges>("Challenges");
            Manager<Catacombs>("Catacombs").gameObject.AddComponent<MilestoneRewardsController>();
            Pit pit = Manager<Pit>("Pit");
            pit.gameObject.AddComponent<MilestoneRewardsController>();
            UI(pit.mainUI, "PitUI");
            UI(pit.eventDetailUI, "PitEventUI");
            UI(Manager<InventoryUILoader>("InventoryUILoader").ui, "InventoryUI");
            Manager<Matchmaking>("Matchmaking");
            Manager<BountyManager>("BountyManager");
            Manager<BossLairManager>("BossLairManager").gameObject.AddComponent<MilestoneRewardsController>();
            Manager<GuildController>("GuildController");
            GuildWarController guildWars = Manager<GuildWarController>("GuildWarController");
            guildWars.eventPopUpPrefab = Layout.Prefab("GuildWarEventPopUp", typeof(GuildWarEventPopUp));
            Layout.Machine(guildWars.eventPopUpPrefab,
                Layout.T("Inactive", "ShowMainScreen", "MainScreen"), Layout.T("Inactive", "ShowEndOfEvent", "EndOfEvent"),
                Layout.T("Inactive", "ShowWinnersAnnounced", "WinnersAnnounced"), Layout.T("MainScreen", "ShowInfoPopUp", "InfoPopUp"),
                Layout.T("MainScreen", "ShowDeclaredPopUp", "DeclaredPopUp"), Layout.T("MainScreen", "ShowWarningPopUp", "WarningPopUp"),
                Layout.T("InfoPopUp", "Back", "MainScreen"), Layout.T("DeclaredPopUp", "Back", "MainScreen"), Layout.T("WarningPopUp", "Back", "MainScreen"),
                Layout.T("*", "Back", "Inactive"), Layout.T("*", "Inactivate", "Inactive"));
            Manager<MailMan>("MailMan");
            Manager<ReceivedRewardsManager>("ReceivedRewardsManager");
            Manager<BattleCrescendoManager>("BattleCrescendoManager");
            Manager<BragManager>("BragManager");
            Manager<MusicManager>("MusicManager");
            PrefabValues(Manager<SoundManager>("SoundManager"));
            Manager<ButtonInputManager>("ButtonInputManager");
            Manager<TouchScreenKeyboardWrapper>("TouchScreenKeyboardWrapper");
            Manager<FacebookWrapperAPP>("FacebookWrapperAPP");

            ContentDownloader content = Manager<ContentDownloader>("ContentDownloader");
            content.version = "1";

            LocalisationManager localisation = Manager<LocalisationManager>("LocalisationManager");
            localisation.packages = LoadLocalisation(localisation.transform);
        }

        /// <summary>The prefabs every screen shares: cards, rewards, details windows.</summary>
        static void GlobalPrefabs(Globals globals)
        {
            globals.cardRewardUIPrefab = Layout.Prefab("CardReward", typeof(RewardUI));
            Layout.Add<CardButton>(globals.cardRewardUIPrefab, "Card").gameObject.AddComponent<Button>();
            globals.rewardUIPrefab = Layout.Prefab("Reward", typeof(RewardUI));
            globals.craftingMaterialRewardUIPrefab = Layout.Prefab("CraftingMaterialReward", typeof(RewardUI));
            Layout.Add<CraftingMaterialButton>(globals.craftingMaterialRewardUIPrefab, "Material");
            globals.wildcardRewardUIPrefab = Layout.Prefab("WildcardReward", typeof(RewardUI));
            Layout.Add<WildcardButton>(globals.wildcardRewardUIPrefab, "Wildcard").gameObject.AddComponent<Button>();
            globals.feederCardRewardUIPrefab = Layout.Prefab("FeederCardReward", typeof(RewardUI));
            Layout.Add<FeederCardButton>(globals.feederCardRewardUIPrefab, "FeederCard").gameObject.AddComponent<Button>();
            globals.specialOfferRewardsUIPrefab = Layout.Prefab("RewardsReceived", typeof(RewardsReceivedUI));
            globals.characterInfoUIPrefab = Layout.Prefab("CharacterInfo", typeof(InfoBoxUI));
            globals.goToRelevantDungeonUIPrefab = Layout.Prefab("GoToRelevantDungeon", typeof(GoToRelevantDungeonUI));
            globals.ratingPromptPrefab = Layout.Prefab("RatingPrompt", typeof(RatingPrompt));
            HeroScreens.GlobalPrefabs(globals);
        }

        /// <summary>The shop screen, made while the shop is open: its tabs' item buttons and the gacha box.</summary>
        static GameObject ShopUIPrefab()
        {
            GameObject prefab = Layout.Prefab("ShopUI");
            GachaBoxUI gacha = Layout.Add<GachaBoxUI>(prefab, "GachaBoxUI",
                Layout.T("Inactive", "Activate", "GachaBoxIntro"), Layout.T("GachaBoxIntro", "Content", "GachaBoxContent"),
                Layout.T("GachaBoxContent", "Back", "GachaBoxIntro"), Layout.T("GachaBoxIntro", "Open", "GachaBoxOpen"),
                Layout.T("GachaBoxOpen", "Reveal", "GachaBoxReveal"), Layout.T("GachaBoxReveal", "Back", "GachaBoxIntro"),
                Layout.T("*", "Back", "Inactive"), Layout.T("*", "Close", "Inactive"));
            ShopUI shop = prefab.AddComponent<ShopUI>();
            shop.gachaBoxUI = gacha;
            shop.packButtonPrefab = Layout.Prefab("PackButton", typeof(Button), typeof(ShopPackButton));
            shop.gemOfferButtonPrefab = Layout.Prefab("GemOfferButton", typeof(Button), typeof(GemOfferButton));
            shop.specialOfferButtonPrefab = Layout.Prefab("SpecialOfferButton", typeof(Button), typeof(SpecialOfferButton));
            Layout.Fill(prefab);
            return prefab;
        }

        /// <summary>The session's states: the boot chain, and the failures with their retry.</summary>
        static List<StateMachine.Transition> SessionTransitions()
        {
            List<StateMachine.Transition> t = new List<StateMachine.Transition>
            {
                new StateMachine.Transition(Session.STATE_CHECK_CONNECTION, "Success", Session.STATE_DOWNLOAD_CONTENT),
                new StateMachine.Transition(Session.STATE_DOWNLOAD_CONTENT, "Success", Session.STATE_LOGIN),
                new StateMachine.Transition(Session.STATE_LOGIN, "Success", Session.STATE_LOGGED_IN),
                new StateMachine.Transition("*", "Reboot", Session.STATE_RESETTING),
                new StateMachine.Transition(Session.STATE_RESETTING, "Reset", Session.STATE_CHECK_CONNECTION),
            };
            // A problem is told once: while one is shown, the failures that follow it wait for the retry.
            foreach (string running in new[] { Session.STATE_CHECK_CONNECTION, Session.STATE_DOWNLOAD_CONTENT, Session.STATE_LOGIN, Session.STATE_LOGGED_IN })
            {
                t.Add(new StateMachine.Transition(running, "NetworkFailure", "NetworkError"));
                t.Add(new StateMachine.Transition(running, "Failure", "Error"));
                t.Add(new StateMachine.Transition(running, "DownloadFailed", "DownloadError"));
                t.Add(new StateMachine.Transition(running, "Maintenance", "Maintenance"));
                t.Add(new StateMachine.Transition(running, "BadVersion", "BadVersion"));
                t.Add(new StateMachine.Transition(running, "Banned", "Banned"));
            }
            foreach (string problem in new[] { "NetworkError", "Error", "DownloadError", "Maintenance" })
            {
                t.Add(new StateMachine.Transition(problem, "Retry", Session.STATE_RESETTING));
            }
            return t;
        }

        /// <summary>A prefab: an object kept inactive under a persistent root, never woken itself.</summary>
        static T Prefab<T>(string name) where T : Component
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(PrefabRoot.transform, false);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// A prefab's own values, as its prefab file holds them: data/prefabs/&lt;type&gt;.json, where a
        /// config resource (a card, a hero, a dungeon) is named by its id. They are set once every
        /// config resource exists, before anything starts.
        /// </summary>
        internal static T PrefabValues<T>(T prefab) where T : Component
        {
            string json = File.ReadAllText(Path.Combine(dataDir, "prefabs", typeof(T).Name + ".json"));
            PlayerLoop.RunOnMainThread(() => JsonConvert.PopulateObject(json, prefab, new JsonSerializerSettings { Converters = { new ConfigReference() } }));
            return prefab;
        }

        /// <summary>Reads a config resource reference from its id.</summary>
        class ConfigReference : JsonConverter
        {
            public override bool CanConvert(Type type)
            {
                return typeof(MonoBehaviour).IsAssignableFrom(type) && typeof(IConfigResource).IsAssignableFrom(type);
            }

            public override object ReadJson(JsonReader reader, Type type, object existing, JsonSerializer serializer)
            {
                string id = (string)reader.Value;
                return ConfigResourceManager.Instance.resources.Find(x => type.IsInstanceOfType(x) && ((IConfigResource)x).Id == id);
            }

            public override bool CanWrite
            {
                get { return false; }
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>Reads an on-demand asset reference written "bundle/asset".</summary>
        class AssetReference : JsonConverter
        {
            public override bool CanConvert(Type type)
            {
                return typeof(IOnDemandReference).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null;
            }

            public override object ReadJson(JsonReader reader, Type type, object existing, JsonSerializer serializer)
            {
                string[] path = ((string)reader.Value).Split('/');
                object reference = Activator.CreateInstance(type);
                SetReference(reference, path[0], path[1], path[0] + "-" + path[1]);
                return reference;
            }

            public override bool CanWrite
            {
                get { return false; }
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }

        static GameObject prefabRoot;

        internal static GameObject PrefabRoot
        {
            get
            {
                if (prefabRoot == null)
                {
                    prefabRoot = new GameObject("Prefabs");
                    prefabRoot.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(prefabRoot);
                }
                return prefabRoot;
            }
        }

        /// <summary>
        /// The config resources: data/configs/&lt;component type&gt;/&lt;id&gt;.json, each the component's
        /// config record as its GetConfig writes it, loaded through its own LoadConfig.
        /// </summary>
        static void LoadConfigResources(ConfigResourceManager manager)
        {
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            manager.resources = list;
            string root = Path.Combine(dataDir, "configs");
            List<Action> loads = new List<Action>();
            foreach (string dir in Directory.GetDirectories(root).OrderBy(x => x))
            {
                Type type = typeof(Session).Assembly.GetType(Path.GetFileName(dir), true);
                foreach (string file in Directory.GetFiles(dir, "*.json").OrderBy(x => x))
                {
                    list.AddRange(ConfigPrefab(type, file, loads));
                    // An on-demand reference to it finds the same prefab in a bundle ("configs").
                    AssetBundles.AssetBundleManager.RegisterPrefab(Path.GetFileNameWithoutExtension(file), () =>
                    {
                        List<Action> load = new List<Action>();
                        GameObject copy = ConfigPrefab(type, file, load)[0].gameObject;
                        load.ForEach(x => x());
                        return copy;
                    });
                }
            }
            // Configs name each other by id, so every resource exists before any is loaded; they
            // are loaded once the scene's managers are awake, before anything starts.
            PlayerLoop.RunOnMainThread(() => loads.ForEach(x => x()));
        }

        /// <summary>
        /// A config resource's prefab from its file, with the other components its "_with" lists
        /// (each with its id and config) and the values its "_prefab" sets; its loads are added to
        /// loads. The resources come first in the returned list.
        /// </summary>
        static List<MonoBehaviour> ConfigPrefab(Type type, string file, List<Action> loads)
        {
            GameObject go = new GameObject(Path.GetFileNameWithoutExtension(file));
            go.transform.SetParent(PrefabRoot.transform, false);
            MonoBehaviour resource = (MonoBehaviour)go.AddComponent(type);
            SetConfigId(resource, Path.GetFileNameWithoutExtension(file));
            List<MonoBehaviour> resources = new List<MonoBehaviour> { resource };
            JObject json = JObject.Parse(File.ReadAllText(file));
            JArray with = json["_with"] as JArray;
            foreach (JObject part in with ?? new JArray())
            {
                Component component = go.AddComponent(typeof(Session).Assembly.GetType((string)part["type"], true));
                if (part["id"] != null)
                {
                    SetConfigId(component, (string)part["id"]);
                    resources.Add((MonoBehaviour)component);
                    loads.Add(() => ((IConfigResource)component).LoadConfig(part["config"].ToObject(ConfigType(component, (string)part["config"]["configType"]))));
                }
            }
            loads.Add(() => LoadConfig((IConfigResource)resource, file));
            // "_prefab": the prefab's own values that its config record leaves out (a title, an
            // element, an icon of a bundle).
            if (json["_prefab"] is JObject values)
            {
                loads.Add(() => JsonConvert.PopulateObject(values.ToString(), resource, new JsonSerializerSettings { Converters = { new ConfigReference(), new AssetReference() } }));
            }
            return resources;
        }

        /// <summary>Gives a config resource the id the scene would have saved with it.</summary>
        static void SetConfigId(object resource, string id)
        {
            ConfigId config_id = new ConfigId();
            typeof(ConfigId).GetField("value", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(config_id, id);
            for (Type t = resource.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField("configId", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (field != null && field.FieldType == typeof(ConfigId))
                {
                    field.SetValue(resource, config_id);
                    return;
                }
            }
            throw new InvalidOperationException(resource.GetType() + " holds no config id");
        }

        /// <summary>Reads a config record (its "configType" names the record's class) into a component.</summary>
        static void LoadConfig(IConfigResource resource, string file)
        {
            if (!File.Exists(file))
            {
                return;
            }
            JObject json = JObject.Parse(File.ReadAllText(file));
            resource.LoadConfig(json.ToObject(ConfigType(resource, (string)json["configType"])));
        }

        static Type ConfigType(object resource, string config_type)
        {
            for (Type t = resource.GetType(); t != null; t = t.BaseType)
            {
                Type type = t.GetNestedType(config_type, BindingFlags.Public | BindingFlags.NonPublic);
                if (type != null)
                {
                    return type;
                }
            }
            throw new InvalidOperationException("no config class " + config_type + " in " + resource.GetType());
        }

        /// <summary>Points an on-demand reference at a screen prefab of the "ui" bundle (MapScene registers them).</summary>
        static void UI(object reference, string asset)
        {
            SetReference(reference, "ui", asset, "ui-" + asset);
        }

        /// <summary>Points an on-demand reference at an asset in a bundle, as the scene would hold it.</summary>
        static void SetReference(object reference, string bundle, string asset, string guid)
        {
            foreach (KeyValuePair<string, string> field in new Dictionary<string, string> { { "assetBundleName", bundle }, { "name", asset }, { "guid", guid } })
            {
                reference.GetType().GetField(field.Key, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(reference, field.Value);
            }
        }

        /// <summary>data/localisation/&lt;language&gt;*.json: {"language", "languageString", "font", "strings": {tag: text}}; a language's first file names its font.</summary>
        static List<LocalisationPackage> LoadLocalisation(Transform parent)
        {
            List<LocalisationPackage> packages = new List<LocalisationPackage>();
            foreach (string file in Directory.GetFiles(Path.Combine(dataDir, "localisation"), "*.json").OrderBy(x => x))
            {
                JObject json = JObject.Parse(File.ReadAllText(file));
                // More strings of a language stand in files of their own ("English.shop.json").
                LocalisationPackage package = packages.Find(x => x.language == (string)json["language"]);
                if (package == null)
                {
                    GameObject go = new GameObject((string)json["language"]);
                    go.transform.SetParent(parent, false);
                    package = go.AddComponent<LocalisationPackage>();
                    package.language = (string)json["language"];
                    packages.Add(package);
                }
                if (json["font"] is JObject font)
                {
                    package.languageString = (string)json["languageString"];
                    SetReference(package.font, (string)font["assetBundleName"], (string)font["name"], (string)font["guid"]);
                }
                foreach (JProperty p in ((JObject)json["strings"]).Properties())
                {
                    package.lookUp[p.Name] = (string)p.Value;
                }
            }
            return packages;
        }
    }
}
