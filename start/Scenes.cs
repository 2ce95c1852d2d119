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
        internal static string dataDir;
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
            BattleScene.Register(dataDir);
        }

        /// <summary>The first scene: the level loader with its loading screen, which loads "startup".</summary>
        public static void BuildFirstScene()
        {
            SceneManager.RegisterScene("first", () =>
            {
                GameObject loader = new GameObject("AsyncLevelLoader");
                AsyncLevelLoader component = loader.AddComponent<AsyncLevelLoader>();
                GameObject ui = new GameObject("LoadingUI");
                ui.AddComponent<RectTransform>();
                ui.AddComponent<Canvas>();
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
        /// them, are loaded once the scene's managers are awake, and its plain ones (numbers, flags)
        /// are on it before its Awake, as a scene's serialized values are.</summary>
        internal static T Manager<T>(string name) where T : Component
        {
            T manager = Layout.Add<T>(null, name);
            string file = Path.Combine(dataDir, "managers", typeof(T).Name + ".json");
            if (File.Exists(file))
            {
                JObject json = JObject.Parse(File.ReadAllText(file));
                Values.Set(manager, manager.gameObject, new JObject(json.Properties().Where(x => x.Value.Type == JTokenType.Integer || x.Value.Type == JTokenType.Float || x.Value.Type == JTokenType.Boolean)));
                // Its "_with" parts stand on the manager's object, as on a config resource's prefab.
                List<Action> parts = new List<Action>();
                With(manager.gameObject, json, new List<MonoBehaviour>(), parts, parts);
                PlayerLoop.RunOnMainThread(() => { LoadConfig((IConfigResource)manager, file); parts.ForEach(x => x()); });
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
            GlobalPrefabs(PrefabValues(Manager<Globals>("Globals")));
            Manager<DungeonFlow>("DungeonFlow");
            PrefabValues(Manager<DungeonManager>("DungeonManager"));
            Layout.Machine(Manager<DungeonCompletion>("DungeonCompletion").gameObject,
                Layout.T("Inactive", "Start", "DungeonCrawling"), Layout.T("DungeonCrawling", "ShowUI", "ShowUI"), Layout.T("*", "Deactivate", "Inactive"));
            OnboardingScreens.Startup(Manager<OnboardingManager>("OnboardingManager"));
            PrefabValues(Manager<QuestManager>("QuestManager"));
            Manager<MissionManager>("MissionManager");
            PrefabValues(Manager<DailyQuests>("DailyQuests"));
            OnboardingScreens.ProgressPopups(Manager<ProgressEvents>("ProgressEvents"));
            Manager<ArchetypeManager>("ArchetypeManager");
            Manager<CardSpeeds>("CardSpeeds");
            Manager<Crafting>("Crafting");
            Manager<EvoDupesRequirement>("EvoDupesRequirement");
            ShopScreens.Startup();
            Manager<Challenges>("Challenges");
            CampaignScreens.Startup();
            ArenaScreens.Startup();
            UI(Manager<InventoryUILoader>("InventoryUILoader").ui, "InventoryUI");
            BossLairScreens.Manager();
            PrefabValues(Manager<GuildController>("GuildController"));
            GuildScreens.Startup(Manager<GuildWarController>("GuildWarController"));
            Manager<MailMan>("MailMan");
            Manager<TipOfTheDay>("TipOfTheDay");
            Manager<ReceivedRewardsManager>("ReceivedRewardsManager");
            Manager<BattleCrescendoManager>("BattleCrescendoManager");
            Manager<BragManager>("BragManager");
            Manager<MusicManager>("MusicManager");
            PrefabValues(Manager<SoundManager>("SoundManager"));
            Manager<ButtonInputManager>("ButtonInputManager");
            Manager<TouchScreenKeyboardWrapper>("TouchScreenKeyboardWrapper");
            Manager<FacebookWrapperAPP>("FacebookWrapperAPP");

            Manager<ContentDownloader>("ContentDownloader");

            LocalisationManager localisation = Manager<LocalisationManager>("LocalisationManager");
            localisation.packages = LoadLocalisation(localisation.transform);
        }

        /// <summary>The prefabs every screen shares: cards, rewards, details windows.</summary>
        static void GlobalPrefabs(Globals globals)
        {
            globals.uiDesaturationMaterial = new Material(Shader.Find("UI/Desaturate")) { name = "UIDesaturation" };
            SettingsScreens.GlobalPrefabs(globals);
            HeroScreens.GlobalPrefabs(globals);
            globals.characterInfoUIPrefab = BattleScene.InfoBoxPrefab();
            globals.goToRelevantDungeonUIPrefab = CampaignScreens.GoToRelevantDungeonPrefab();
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
            JObject values = JObject.Parse(File.ReadAllText(Path.Combine(dataDir, "prefabs", typeof(T).Name + ".json")));
            PlayerLoop.RunOnMainThread(() => Values.Set(prefab, prefab.gameObject, values));
            return prefab;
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
        /// (each with its id and config, on the prefab or a child of it, with its serialized
        /// "values"), and the prefab's own serialized "_values" (those its config record leaves out);
        /// its loads are added to loads. The resources come first in the returned list.
        /// </summary>
        static List<MonoBehaviour> ConfigPrefab(Type type, string file, List<Action> loads)
        {
            GameObject go = new GameObject(Path.GetFileNameWithoutExtension(file));
            go.transform.SetParent(PrefabRoot.transform, false);
            MonoBehaviour resource = (MonoBehaviour)go.AddComponent(type);
            SetConfigId(resource, Path.GetFileNameWithoutExtension(file));
            List<MonoBehaviour> resources = new List<MonoBehaviour> { resource };
            JObject json = JObject.Parse(File.ReadAllText(file));
            List<Action> values = new List<Action>();
            With(go, json, resources, loads, values);
            loads.Add(() => LoadConfig((IConfigResource)resource, file));
            // The prefab's own serialized values ("_values", "values" of a part) come after the configs.
            if (json["_values"] is JObject rootValues)
            {
                loads.Add(() => Values.Set(resource, go, rootValues));
            }
            loads.AddRange(values);
            return resources;
        }

        /// <summary>
        /// The parts a file's "_with" lists, added to the prefab (each with its id and config, on the
        /// prefab or a child of it); their config loads are added to loads, their serialized
        /// "values" to values.
        /// </summary>
        static void With(GameObject go, JObject json, List<MonoBehaviour> resources, List<Action> loads, List<Action> values)
        {
            foreach (JObject part in (json["_with"] as JArray) ?? new JArray())
            {
                // A part may stand on a child object of the prefab ("child": its path).
                GameObject holder = part["child"] == null ? go : BattleScene.ChildAt(go, (string)part["child"]);
                Component component = holder.AddComponent(typeof(Session).Assembly.GetType((string)part["type"], true));
                if (part["id"] != null)
                {
                    SetConfigId(component, (string)part["id"]);
                    resources.Add((MonoBehaviour)component);
                    loads.Add(() => ((IConfigResource)component).LoadConfig(part["config"].ToObject(ConfigType(component, (string)part["config"]["configType"]))));
                }
                if (part["values"] is JObject partValues)
                {
                    values.Add(() => Values.Set(component, go, partValues));
                }
            }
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
        internal static void UI(object reference, string asset)
        {
            SetReference(reference, "ui", asset, "ui-" + asset);
        }

        /// <summary>Points an on-demand reference at an asset in a bundle, as the scene would hold it.</summary>
        internal static void SetReference(object reference, string bundle, string asset, string guid)
        {
            foreach (KeyValuePair<string, string> field in new Dictionary<string, string> { { "assetBundleName", bundle }, { "name", asset }, { "guid", guid } })
            {
                Type type = reference.GetType();
                while (type.GetField(field.Key, BindingFlags.Instance | BindingFlags.NonPublic) == null)
                {
                    type = type.BaseType;
                }
                type.GetField(field.Key, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(reference, field.Value);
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
