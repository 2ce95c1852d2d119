// The host's part: the battle scene (DungeonFlow.BattleSceneName) and the dungeons' own scenes, as
// their scene files would hold them. The battle scene holds the Game with its turn keeper, the
// camera, the canvas with the heroes' hands, the timeline, the info panel, the limit-break banner,
// the completion screen and the pause panel, and the prefabs the Game makes per combatant (its
// panel and its hand). A dungeon's scene is its arena: the slots the sides stand in and the centre.
// A combatant's body (its Performer, with the animator controller the battle steps on) is a prefab
// of the "combatants" bundle. The map's dungeon screen, where a battle starts, is built here too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static Start.Layout;

namespace Start
{
    public static class BattleScene
    {
        /// <summary>The body every combatant's data names (in the "combatants" bundle).</summary>
        public const string PerformerAsset = "Performer";

        /// <summary>The battle scene, each dungeon scene that data/ names, and the combatants' bodies.</summary>
        public static void Register(string data_dir)
        {
            SceneManager.RegisterScene(DungeonFlow.BattleSceneName, Build);
            HashSet<string> arenas = new HashSet<string>();
            foreach (string kind in new[] { "Dungeon", "DungeonSequence", "PVPDungeon" })
            {
                string dir = Path.Combine(data_dir, "configs", kind);
                foreach (string file in Directory.Exists(dir) ? Directory.GetFiles(dir, "*.json") : new string[0])
                {
                    string scene = (string)JObject.Parse(File.ReadAllText(file))["sceneName"];
                    if (!string.IsNullOrEmpty(scene) && arenas.Add(scene))
                    {
                        SceneManager.RegisterScene(scene, () => BuildArena(scene));
                    }
                }
            }
            AssetBundles.AssetBundleManager.RegisterPrefab(PerformerAsset, PerformerPrefab);
        }

        /// <summary>
        /// The battle: the Game (with its SynchronizedGame and the battle's debug switches), the
        /// camera, and the canvas with everything the battle shows.
        /// </summary>
        static void Build()
        {
            BeginScene();
            GameObject eventSystem = new GameObject("EventSystem");
            eventSystem.AddComponent<EventSystem>();

            GameObject cameraObject = new GameObject("MainCamera");
            cameraObject.tag = "MainCamera";
            cameraObject.transform.position = new Vector3(0f, 6f, -12f);
            cameraObject.transform.LookAt(Vector3.zero);
            Camera camera = cameraObject.AddComponent<Camera>();
            cameraObject.AddComponent<Animator>();
            // The camera holds its pose: with no clip to pose it each frame, it takes no turn or
            // height adjustments on top of one.
            GameCamera gameCamera = cameraObject.AddComponent<GameCamera>();
            gameCamera.LookAtCurve = new AnimationCurve(new Keyframe { time = 0f, value = 0f }, new Keyframe { time = 1f, value = 1f });
            gameCamera.AdjustCameraOrientation = false;
            gameCamera.AdjustForHeight = false;

            GameObject canvasObject = new GameObject("BattleCanvas");
            canvasObject.AddComponent<RectTransform>().sizeDelta = new Vector2(1920f, 1080f);
            Canvas canvas = canvasObject.AddComponent<Canvas>();

            GameObject gameObject = new GameObject("Game");
            gameObject.AddComponent<SynchronizedGame>();
            gameObject.AddComponent<GameFlow>();
            Game game = gameObject.AddComponent<Game>();
            game.MainCamera = camera;
            game.MainCanvas = canvas;
            game.CombatantUIContainer = Child(canvasObject, "CombatantUIs").transform;
            game.CombatantUIPrefab = CombatantUIPrefab();
            game.CardUI = Hands(canvasObject);
            game.CombatantCardUIPrefab = HandPrefab();
            game.TimeLineUI = Add<TimeLine>(canvasObject, "TimeLine");
            game.TimeLineUI.TimeLineIconPrefab = Prefab("TimeLineIcon");
            Add<Image>(game.TimeLineUI.TimeLineIconPrefab, "Highlight");
            Add<Image>(game.TimeLineUI.TimeLineIconPrefab, "Icon");
            game.InfoPanel = Add<InfoPanel>(canvasObject, "InfoPanel");
            game.LimitBreakAnnounce = Add<LimitBreakAnnounceUI>(canvasObject, "LimitBreakAnnounce");
            game.LimitBreakAnnounce.gameObject.SetActive(true);
            game.completionUI = Add<DungeonCompletionUI>(canvasObject, "DungeonCompletionUI");
            game.completionUI.tapToContinue.AddComponent<Button>();
            CampaignScreens.CompletionRewards(game.completionUI);
            game.completionUI.gameObject.SetActive(false);
            game.BattleProgressUI = Child(canvasObject, "BattleProgress");
            game.CurrentTurnText = Add<Text>(game.BattleProgressUI, "Turn");
            game.TargetingLinePrefab = Prefab("TargetingLine", typeof(TargetingLine));
            game.TargetGroupPrefabs = Enumerable.Range(0, (int)Card.ECardType.NumCardTypes)
                .Select(i => Prefab("TargetGroup" + (Card.ECardType)i, typeof(ParticleSystem), typeof(ParticleSystemAutoDestroy))).ToArray();
            PausePanel(canvasObject);
            ActionDebugger(canvasObject);

            Fill(eventSystem, cameraObject, canvasObject, gameObject);
            // The canvas shows once the level loader has connected the battle to its scenes.
            canvasObject.SetActive(false);
        }

        /// <summary>The heroes' panel: one hero's or two heroes' entries, the switch button and the AI controls.</summary>
        static CardUI Hands(GameObject canvas)
        {
            // Shown once the game starts and gives it its heroes (Game.StartGame).
            CardUI hands = Add<CardUI>(canvas, "CardUI");
            hands.SwitchHeroButton.gameObject.AddComponent<UIDesaturate>();
            hands.SingleHeroUI = HeroEntry(hands.SingleHeroElemets, "Hero");
            hands.TwoHeroUI = new[] { HeroEntry(hands.TwoHeroElemets, "Hero1"), HeroEntry(hands.TwoHeroElemets, "Hero2") };
            // The scene wires the AI controls to the panel's handlers.
            hands.AutoUseTrait.onValueChanged.AddListener(on => hands.OnTogggleAutoUseTrait());
            hands.AgressionSlider.onValueChanged.AddListener(value => hands.OnChangeAgression());
            hands.gameObject.SetActive(false);
            return hands;
        }

        static CardUI.HeroEntry HeroEntry(GameObject parent, string name)
        {
            GameObject container = Child(parent, name);
            return new CardUI.HeroEntry
            {
                Container = container.transform,
                Icon = Add<Image>(container, "Icon"),
                Banner = Add<Image>(container, "Banner"),
                Title = Add<Text>(container, "Title"),
            };
        }

        /// <summary>A hero's hand: its card slots (each with its empty picture) and cards that are dragged onto targets.</summary>
        static GameObject HandPrefab()
        {
            GameObject prefab = Prefab("CombatantCardUI", typeof(CombatantCardUI));
            CombatantCardUI hand = prefab.GetComponent<CombatantCardUI>();
            // The hand moves by its own tweens: its animator is off.
            prefab.AddComponent<Animator>().enabled = false;
            hand.CardList.AddComponent<CanvasGroup>();
            hand.BoardBG.AddComponent<CanvasGroup>();
            hand.BoardBG.AddComponent<Image>();
            hand.LimitBreakButton.gameObject.AddComponent<Image>();
            UnityEventTools.AddPersistentListener(hand.LimitBreakButton.onClick, hand.DoLimitBreak);
            hand.LimitBreakChargingPrefab = Prefab("LimitBreakCharging", typeof(ParticleSystemAutoDestroy));
            hand.LimitBreakChargedPrefab = Prefab("LimitBreakCharged", typeof(ParticleSystemAutoDestroy));
            hand.CardSlotPrefab = Prefab("CardSlot");
            Add<Image>(hand.CardSlotPrefab, "Empty");
            hand.CardPrefab = Prefab("BattleCard", typeof(Button), typeof(CardButton), typeof(CardButtonMovement));
            // The effects a card in the hand shows: picked up, aimed at, and its buffs.
            CardButton card = hand.CardPrefab.GetComponent<CardButton>();
            foreach (string effect in new[] { "Tap", "Targeted", "TargetedFriendly", "Buffed", "Debuffed", "Haste", "Slow" })
            {
                card.Particles[effect] = new CardParticleItem { ParticlePrefab = Prefab("Card" + effect, typeof(ParticleSystem), typeof(ParticleSystemAutoDestroy)) };
            }
            return prefab;
        }

        /// <summary>The info box of a card or combatant in battle: its title and a row (icon and text) per value.</summary>
        internal static GameObject InfoBoxPrefab()
        {
            GameObject prefab = Prefab("CharacterInfo", typeof(InfoBoxUI));
            InfoBoxUI info = prefab.GetComponent<InfoBoxUI>();
            info.boxContainer.AddComponent<CanvasGroup>();
            Add<Image>(info.InfoBoxStatusItemPrefab, "Icon");
            Add<TMPro.TextMeshProUGUI>(info.InfoBoxStatusItemPrefab, "Text");
            return prefab;
        }

        /// <summary>The panel over a combatant: a tap target the size of the combatant (a tap shows its info box), with its health and what it plays.</summary>
        static GameObject CombatantUIPrefab()
        {
            GameObject prefab = Prefab("CombatantUI", typeof(Image), typeof(Button), typeof(CombatantUI));
            prefab.GetComponent<RectTransform>().sizeDelta = new Vector2(120f, 160f);
            CombatantUI ui = prefab.GetComponent<CombatantUI>();
            UnityEventTools.AddPersistentListener(prefab.GetComponent<Button>().onClick, ui.ShowInfo);
            ui.StatusEffectIconPrefab = Prefab<Image>("StatusEffectIcon");
            ui.ElementIconPrefab = Prefab<Image>("ElementIcon");
            foreach (Graphic part in prefab.GetComponentsInChildren<Graphic>(true))
            {
                part.raycastTarget = part.gameObject == prefab;
            }
            return prefab;
        }

        /// <summary>
        /// The pause panel: the settings screen of the battle, opened by the pause button, whose quit
        /// button (which the scene wires to the settings' quit) ends the dungeon; in the arena its report
        /// button reports the opponent.
        /// </summary>
        static void PausePanel(GameObject canvas)
        {
            Settings settings = Add<Settings>(canvas, "PausePanel",
                T("Inactive", "Activate", "Active"), T("Active", "Languages", "Languages"), T("Languages", "Back", "Active"),
                T("Active", "Deactivate", "Inactive"), T("*", "Quit", "Inactive"));
            settings.gameObject.SetActive(true);
            settings.quitDungeon.gameObject.AddComponent<QuitButton>();
            settings.quitDungeon.onClick.AddListener(settings.QuitDungeon);
            settings.resume.onClick.AddListener(() => settings.SM.SendEvent("Deactivate"));
            settings.reportCheat.onClick.AddListener(settings.ReportCheat);
            Child(canvas, "PauseButton").AddComponent<Button>().onClick.AddListener(() => settings.SM.SendEvent("Activate"));
        }

        /// <summary>
        /// The developers' action debugger, switched off: switched on (with the battle's
        /// DebugActions), it gives each combatant a panel listing its cards and the heroes or
        /// monsters it could become, and plays the picked card's actions on demand, a button each.
        /// </summary>
        static void ActionDebugger(GameObject canvas)
        {
            ActionDebugger debugger = Add<ActionDebugger>(canvas, "ActionDebugger");
            debugger.gameObject.SetActive(false);
            debugger.CharacterPanelContainer = Child(debugger.gameObject, "Panels").transform;
            debugger.CharacterPanelPrefab = Prefab("ActionDebuggerCharacter", typeof(ActionDebuggerCharacter));
            ActionDebuggerCharacter panel = debugger.CharacterPanelPrefab.GetComponent<ActionDebuggerCharacter>();
            panel.CardListItemPrefab = Prefab("ActionDebuggerCard", typeof(Button), typeof(ActionDebuggerCard));
            panel.CombatantListItemPrefab = Prefab("ActionDebuggerCombatant", typeof(Button), typeof(LayoutElement), typeof(CanvasGroup), typeof(ActionDebuggerCharacterListItem));
            // A button per handler: the panel's for its combatant, the debugger's for the selected one.
            foreach (UnityAction handler in new UnityAction[] { panel.DoCardAction, panel.CancelCardAction, panel.AdvanceTurn, panel.DoIntro, panel.JumpToCard, panel.SetAlmostDead, panel.ToggleSpeed })
            {
                UnityEventTools.AddPersistentListener(Add<Button>(panel.gameObject, handler.Method.Name).onClick, handler);
            }
            foreach (UnityAction handler in new UnityAction[] { debugger.CreateCardInstance, debugger.CastCard, debugger.CancelCast })
            {
                Add<Button>(debugger.gameObject, handler.Method.Name).onClick.AddListener(handler);
            }
            // The cheats: each toggle and slider sets its property, as the prefab's inspector binds them.
            Bind(panel.KeepAliveToggle.onValueChanged, panel, nameof(panel.KeepAlive));
            Bind(panel.PreventChargingToggle.onValueChanged, panel, nameof(panel.PreventCharging));
            Bind(panel.AlwaysPerkToggle.onValueChanged, panel, nameof(panel.AlwaysPerk));
            Bind(panel.MaxCardToggle.onValueChanged, panel, nameof(panel.MaxCard));
            Bind(panel.AccuracyModifierSlider.onValueChanged, panel, nameof(panel.AccuracyModifier));
            Bind(panel.AgilityModifierSlider.onValueChanged, panel, nameof(panel.AgilityModifier));
            // The monsters it offers: every combatant no hero is.
            HashSet<Combatant> heroes = new HashSet<Combatant>(ArchetypeManager.Instance.archetypes.Select(x => x.combatantPrefab));
            debugger.allEnemies = ConfigResourceManager.Instance.resources.OfType<Combatant>().Where(x => !heroes.Contains(x)).ToList();
        }

        /// <summary>A control's value sets the property: its setter is the control's persistent listener.</summary>
        static void Bind<T>(UnityEvent<T> changed, UnityEngine.Object target, string property)
        {
            UnityEventTools.AddPersistentListener(changed, (UnityAction<T>)target.GetType().GetProperty(property).SetMethod.CreateDelegate(typeof(UnityAction<T>), target));
        }

        /// <summary>
        /// A dungeon's arena: three slots for the player's heroes and five for the enemies, named as
        /// Game.ConnectToScene sorts them, facing each other across the centre, and the arena's light.
        /// </summary>
        static void BuildArena(string name)
        {
            GameObject root = new GameObject(name);
            Child(root, "CentreMarker");
            for (int i = 0; i < 3; i++)
            {
                Slot(root, "Player" + (i + 1), new Vector3(-4f - 2f * i, 0f, 2f * i - 2f));
            }
            for (int i = 0; i < 5; i++)
            {
                Slot(root, "Enemy" + (i + 1), new Vector3(4f + 1.5f * (i % 2), 0f, 3f * i - 6f));
            }
            BattleArena arena = root.AddComponent<BattleArena>();
            arena.DirectionalLight = Child(root, "Light").AddComponent<Light>();
        }

        static void Slot(GameObject root, string name, Vector3 position)
        {
            GameObject slot = Child(root, name);
            slot.transform.position = position;
            slot.transform.LookAt(Vector3.zero);
            slot.AddComponent<CombatantSlot>();
        }

        /// <summary>
        /// A combatant's body: the parent the Game puts in a slot, holding the model with its
        /// animator and Performer, and the points things attach to (the hip, the head and the point
        /// over the head where its panel and numbers go; the model itself is its root).
        /// </summary>
        static GameObject PerformerPrefab()
        {
            GameObject prefab = Child(Scenes.PrefabRoot, PerformerAsset);
            GameObject model = Child(prefab, "Model");
            model.AddComponent<Animator>().runtimeAnimatorController = PerformerController;
            Performer performer = model.AddComponent<Performer>();
            foreach (KeyValuePair<AttachmentPoint, float> point in new Dictionary<AttachmentPoint, float> { { AttachmentPoint.Hip, 1f }, { AttachmentPoint.Head, 1.8f }, { AttachmentPoint.TextRoot, 2.4f } })
            {
                GameObject at = Child(model, point.Key.ToString());
                at.transform.localPosition = new Vector3(0f, point.Value, 0f);
                performer.Attachments.Add(new Performer.Attachment { Point = point.Key, Transform = at.transform });
            }
            return prefab;
        }

        static RuntimeAnimatorController performerController;

        /// <summary>
        /// The combatants' animator controller: the layers and states PerformerAnims names, with the
        /// transitions the parameters the battle sets imply. No state has a clip, so a state left
        /// by its exit time lasts a frame; the charge waits for the attack and a death stays.
        /// </summary>
        static RuntimeAnimatorController PerformerController
        {
            get
            {
                if (performerController != null)
                {
                    return performerController;
                }
                RuntimeAnimatorController c = new RuntimeAnimatorController { name = "Performer" };

                AnimatorControllerLayer combat = c.AddLayer("Combat");
                AnimatorState idle = combat.AddState("Idle");
                AnimatorState intro = combat.AddState("Intro");
                AnimatorState draw = combat.AddState("Draw");
                AnimatorState charge_into = combat.AddState("ChargeInto");
                AnimatorState charge = combat.AddState("Charge");
                AnimatorState attack = combat.AddState("Attack");
                AnimatorState blocked = combat.AddState("AttackBlocked");
                AnimatorState looped = combat.AddState("LoopedAction");
                AnimatorState draw_shield = combat.AddState("DrawShield");
                AnimatorState sheathe_shield = combat.AddState("SheatheShield");
                AnimatorState sheathe_from_charge = combat.AddState("SheatheShieldFromCharge");
                On(idle, charge, PerformerAnims.NAME_PARAM_CHARGE);
                On(idle, charge_into, "ChargeShield");
                On(idle, draw, PerformerAnims.NAME_PARAM_DRAW);
                On(idle, draw_shield, "DrawShield");
                On(idle, sheathe_shield, "SheatheShield");
                On(charge_into, charge, PerformerAnims.NAME_PARAM_CHARGE);
                On(charge, attack, PerformerAnims.NAME_PARAM_ATTACK);
                On(charge, blocked, PerformerAnims.NAME_PARAM_BLOCKED_ATTACK);
                On(charge, sheathe_from_charge, "SheatheShield");
                On(looped, idle, "LoopedActionOutOf");
                foreach (AnimatorState done in new[] { intro, draw, attack, blocked, draw_shield, sheathe_shield, sheathe_from_charge })
                {
                    Ends(done, idle);
                }

                AnimatorControllerLayer hit = c.AddLayer("HitReact");
                AnimatorState hit_idle = hit.AddState("Idle");
                AnimatorState react = hit.AddState("HitReact");
                AnimatorState death = hit.AddState("Death");
                AnimatorState break_shield = hit.AddState("BreakShield");
                AnimatorState celebrate_into = hit.AddState("CelebrateInto");
                AnimatorState celebrate = hit.AddState("Celebrate");
                On(hit_idle, react, PerformerAnims.NAME_PARAM_HIT_REACT);
                On(hit_idle, break_shield, PerformerAnims.NAME_PARAM_SHIELD_BREAK);
                hit.AddAnyStateTransition(death).AddCondition(AnimatorConditionMode.If, 0f, PerformerAnims.NAME_PARAM_DEATH);
                Ends(react, hit_idle);
                Ends(break_shield, hit_idle);
                Ends(celebrate_into, celebrate);
                Ends(celebrate, hit_idle);

                c.AddLayer("RightArm").AddState("Idle");

                AnimatorControllerLayer flinch = c.AddLayer("Flinch");
                AnimatorState flinch_idle = flinch.AddState("New State");
                AnimatorState flinch_once = flinch.AddState("Flinch");
                AnimatorState flinch_loop = flinch.AddState("FlinchLoop");
                On(flinch_idle, flinch_once, PerformerAnims.NAME_PARAM_FLINCH);
                Ends(flinch_once, flinch_idle);
                On(flinch_loop, flinch_idle, PerformerAnims.NAME_PARAM_FLINCH_LOOP);

                performerController = c;
                return c;
            }
        }

        /// <summary>from -> to when the trigger is set.</summary>
        static void On(AnimatorState from, AnimatorState to, string trigger)
        {
            from.AddTransition(to).AddCondition(AnimatorConditionMode.If, 0f, trigger);
        }

        /// <summary>from -> to once from has played.</summary>
        static void Ends(AnimatorState from, AnimatorState to)
        {
            from.AddTransition(to).hasExitTime = true;
        }

        // ---- the map's dungeon screen ----

        /// <summary>
        /// The location's dungeon screen (on the front end's "dungeons" machine, whose transitions
        /// DungeonsUI sets): the list of the location's dungeons, each a node tapped to pick it, the
        /// difficulty tabs and the battle button that enters the picked dungeon with the team.
        /// </summary>
        public static void DungeonsScreen(FrontEnd frontEnd, GameObject parent)
        {
            frontEnd.dungeonsUI = Add<DungeonsUI>(parent, "DungeonsUI");
            frontEnd.dungeons = Machine(frontEnd.dungeonsUI.gameObject);
            frontEnd.dungeonsUI.dungeonNodePrefab = DungeonNodePrefab();
            frontEnd.dungeonsUI.battleButton.gameObject.AddComponent<Image>();
            frontEnd.dungeonsUI.difficultyTabs = Enum.GetNames(typeof(DungeonBase.EDungeonDifficulty))
                .Select(x => Add<Button>(frontEnd.dungeonsUI.gameObject, "Tab" + x)).ToArray();
        }

        /// <summary>A dungeon of the list: its stars, element, loot and weakness icons, tapped as a button.</summary>
        static GameObject DungeonNodePrefab()
        {
            GameObject prefab = Prefab("DungeonNode", typeof(Button), typeof(CampaignNodeUI));
            CampaignNodeUI node = prefab.GetComponent<CampaignNodeUI>();
            node.EliteFlourish.AddComponent<Image>();
            node.EpicFlourish.AddComponent<Image>();
            node.FilledStars = Icons(prefab, "Star", 3);
            node.ElementIcons = Icons(prefab, "Element", 2);
            node.LootIcons = Icons(Child(prefab, "Loot"), "Loot", 3);
            node.WeaknessIcons = Icons(prefab, "Weakness", 2);
            return prefab;
        }

        static Image[] Icons(GameObject parent, string name, int count)
        {
            return Enumerable.Range(1, count).Select(i => Add<Image>(parent, name + i)).ToArray();
        }

        // ---- prefab parts from data ----

        /// <summary>
        /// The child at a path ("A/B") of a prefab, made when missing; "" is the prefab itself. A
        /// part of a prefab waits inactive (a card's effects until they are applied to a target).
        /// </summary>
        internal static GameObject ChildAt(GameObject root, string path)
        {
            GameObject at = root;
            foreach (string name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Transform child = at.transform.Find(name);
                if (child == null)
                {
                    child = Child(at, name).transform;
                    child.gameObject.SetActive(false);
                }
                at = child.gameObject;
            }
            return at;
        }

    }
}
