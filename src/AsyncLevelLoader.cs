/*
 * Runs a full-screen loading sequence that swaps game scenes, as a singleton component. LoadLevel
 * or LoadLevels records the scene names and shows the loading screen. Update then starts the
 * DoLoadLevels coroutine, which clears the old scenes, preloads or unloads on-demand assets for
 * the current dungeon, downloads remote bundles and loads each scene additively. The coroutine
 * reports back only through LoadingState. Update reads that value each frame and hands off to the
 * front end, the game or the session, and Hide then closes the screen and sends analytics.
 */
using AssetBundles;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class AsyncLevelLoader : Singleton<AsyncLevelLoader>

{
    /// <summary>
    /// Phases of one load, written by DoLoadLevels and read by Update. Update starts a new load
    /// from Inactive, or from Retry only when there is no Session or the session's state machine is
    /// in "LoggedIn".
    /// </summary>
    public enum ELoadingState
    {
        Inactive,
        Loading,
        FinishedLoading,
        Failed,
        Retry
    }

    // The loading screen, kept across scene loads, with its background, progress bar and text.
    public GameObject LoadingUI;

    /// <summary>
    /// Holds the progress bar. DoLoadLevels turns it on when loading starts, and Update turns it
    /// off once loading has finished, before the screen is hidden.
    /// </summary>
    public GameObject loadingGroup;

    public Image background;

    public Image progressImage;

    public Text loadingText;

    // With an animator, showing and hiding the loading screen runs through its states.
    public bool useAnimation;

    /// <summary>
    /// Becomes true in Start just before the first LoadLevel call.
    /// </summary>
    public bool Ready { get; private set; }

    /// <summary>
    /// Written only by the DoLoadLevels coroutine and by Update. It must return to Inactive before
    /// Update will start another load.
    /// </summary>
    public ELoadingState LoadingState { get; private set; }

    /// <summary>
    /// A non-empty list is what makes Update start loading. DoLoadLevels clears it on success, and
    /// Update clears it on failure.
    /// </summary>
    public List<string> LevelsToLoad { get; private set; }

    /// <summary>
    /// Time of the first LoadLevels call since the last Hide. Zero means unset, so a second request
    /// during a load keeps the earlier start time for analytics.
    /// </summary>
    public float StartTime { get; private set; }

    /// <summary>
    /// References that finished preloading, keyed by their GUID. The dictionary is cleared at the
    /// start of every DoLoadLevels.
    /// </summary>
    public Dictionary<string, object> OnDemandReferences { get; private set; }

    /// <summary>
    /// True until the first Hide, which sends the app-start analytics event instead of a load
    /// event.
    /// </summary>
    private bool initialLoad;

    /// <summary>
    /// Set when the requested levels include "eventsystem". Hide then reports a reboot and resets
    /// the flag.
    /// </summary>
    private bool rebooting;

    /// <summary>
    /// Name that Hide passes to the level-load analytics event.
    /// </summary>
    private string levelLoaded;

    /// <summary>
    /// Lowercased names of remote bundles loaded by one DoLoadLevels. They are unloaded at the
    /// start of the next one.
    /// </summary>
    private List<string> bundlesToUnload;

    /// <summary>
    /// Animator layer index used for every state query. It is always 0.
    /// </summary>
    private int DefaultLayer;

    private int DefaultStateID;

    /// <summary>
    /// Full-path hash of the animator's current state, refreshed in LateUpdate. IsInState compares
    /// against this cached value, not against a live query.
    /// </summary>
    private int CurrentAnimationStateID;

    /// <summary>
    /// Hash of "Base Layer.Hidden", tested by IsHidden.
    /// </summary>
    private int HiddenStateID;

    /// <summary>
    /// Hash of "Base Layer.Load". With animation on, Update waits for this state before it starts
    /// loading.
    /// </summary>
    private int LoadStateID;


    /// <summary>
    /// Sets the first-load flag and the empty level name and bundle list before Unity calls Awake.
    /// </summary>
    public AsyncLevelLoader()
    {
        this.initialLoad = true;
        this.levelLoaded = string.Empty;
        this.bundlesToUnload = new List<string>();
    }

    /// <summary>
    /// Creates the reference dictionary after the base Awake runs, and marks the loader not ready
    /// with no start time.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        this.OnDemandReferences = new Dictionary<string, object>();
        this.Ready = false;
        this.StartTime = 0f;
    }

    /// <summary>
    /// Creates the level list and caches the animator state hashes. It then queues the "startup"
    /// level at once, so the first Update begins the initial load.
    /// </summary>
    public void Start()
    {
        this.LevelsToLoad = new List<string>();
        UnityEngine.Object.DontDestroyOnLoad(this.LoadingUI);
        this.DefaultLayer = 0;
        if (base.Animator)
        {
            // The state the animator starts in is taken as both the default and the current state.
            this.CurrentAnimationStateID = this.DefaultStateID = base.Animator.GetCurrentAnimatorStateInfo(this.DefaultLayer).fullPathHash;
            this.HiddenStateID = Animator.StringToHash("Base Layer.Hidden");
            this.LoadStateID = Animator.StringToHash("Base Layer.Load");
        }
        Ready = true;
        this.LoadLevel("startup");
    }

    /// <summary>
    /// Wraps a single name in a new list for LoadLevels.
    /// </summary>
    public void LoadLevel(string level)
    {
        List<string> levels = new List<string>();
        levels.Add(level);
        this.LoadLevels(levels);
    }

    /// <summary>
    /// Records the requested scenes and opens the loading screen. The actual loading waits until
    /// Update sees LevelsToLoad is non-empty.
    /// </summary>
    public void LoadLevels(List<string> levels)
    {
        foreach (string level in levels)
        {
            Debug.Log("LoadLevels: " + level);
        }
        if (this.StartTime == 0f)
        {
            this.StartTime = Time.realtimeSinceStartup;
        }
        // Chooses what Hide reports. "eventsystem" marks a reboot. A list containing
        // "gff_hybrid_double_trouble" reports its first other entry, or null if there is none.
        // Anything else reports "load_map".
        if (levels.Contains("eventsystem"))
        {
            this.rebooting = true;
        }
        else if (levels.Contains("gff_hybrid_double_trouble"))
        {
            this.levelLoaded = levels.Find((string x) => x != "gff_hybrid_double_trouble");
        }
        else
        {
            this.levelLoaded = "load_map";
        }
        // The caller's list is stored, not copied, so later clearing of LevelsToLoad also empties
        // that list.
        this.LevelsToLoad = levels;
        if (this.useAnimation)
        {
            this.SetTrigger("Load");
        }
        else
        {
            this.LoadingUI.SetActive(true);
        }
        // The background stays black until DoLoadLevels has a sprite in place and sets it to
        // white.
        this.background.color = Color.black;
    }

    /// <summary>
    /// Adds the non-null on-demand prefabs and sound effects of every prop on an action. Because
    /// the target is a set, a reference shared by several props is added only once, as judged by
    /// the set's equality.
    /// </summary>
    private void GetItemsToLoad(ActionBase a, ref HashSet<IOnDemandReference> items_to_load)
    {
        if (a.Props != null)
        {
            foreach (string key in a.Props.Keys)
            {
                Prop prop = a.Props[key];
                if (!prop.onDemandPropPrefab.IsNull)
                {
                    items_to_load.Add(prop.onDemandPropPrefab);
                }
                if (!prop.onDemandPerkPropPrefab.IsNull)
                {
                    items_to_load.Add(prop.onDemandPerkPropPrefab);
                }
                if (!prop.onDemandSoundEffect.IsNull)
                {
                    items_to_load.Add(prop.onDemandSoundEffect);
                }
                if (!prop.onDemandPerkSoundEffect.IsNull)
                {
                    items_to_load.Add(prop.onDemandPerkSoundEffect);
                }
            }
        }
    }

    /// <summary>
    /// Collects assets from every action and card effect under the card, including inactive
    /// children. The card's own weapon and icon references are added by each caller, not here.
    /// </summary>
    private void GetItemsToLoad(Card c, ref HashSet<IOnDemandReference> items_to_load)
    {
        foreach (ActionBase action in c.GetComponentsInChildren<ActionBase>(true))
        {
            this.GetItemsToLoad(action, ref items_to_load);
        }
        foreach (CardEffectBase effect in c.GetComponentsInChildren<CardEffectBase>(true))
        {
            if (!effect.onDemandStatusEffectPrefab.IsNull)
            {
                items_to_load.Add(effect.onDemandStatusEffectPrefab);
            }
        }
    }

    /// <summary>
    /// Gathers everything one combatant prefab may need: its performer when it asks for preloading,
    /// each card prefab and its limit-break card with their weapons and icons, and, for boss-lair
    /// bosses, the status effects of effects under their ability performers.
    /// </summary>
    private void GetItemsToLoad(Combatant c, ref HashSet<IOnDemandReference> items_to_load)
    {
        if (c.ShouldPreloadPerformer())
        {
            items_to_load.Add(c.performerParent);
        }
        foreach (GameObject cardPrefab in c.CardPrefabs)
        {
            Card cardComp = cardPrefab.GetComponent<Card>();
            if (cardComp)
            {
                this.GetItemsToLoad(cardComp, ref items_to_load);
                if (!cardComp.onDemandWeaponPrefab.IsNull)
                {
                    items_to_load.Add(cardComp.onDemandWeaponPrefab);
                }
                if (!cardComp.OnDemandIconImage.IsNull)
                {
                    items_to_load.Add(cardComp.OnDemandIconImage);
                }
            }
        }
        if (c.IsBossLairBoss)
        {
            ArchetypeAbilityPerformer[] componentsInChildren = c.gameObject.GetComponentsInChildren<ArchetypeAbilityPerformer>(true);
            for (int i = 0; i < componentsInChildren.Length; i++)
            {
                CardEffectBase[] componentsInChildren2 = componentsInChildren[i].GetComponentsInChildren<CardEffectBase>(true);
                for (int j = 0; j < componentsInChildren2.Length; j++)
                {
                    if (!componentsInChildren2[j].onDemandStatusEffectPrefab.IsNull)
                    {
                        items_to_load.Add(componentsInChildren2[j].onDemandStatusEffectPrefab);
                    }
                }
            }
        }
        if (c.LimitBreakCardPrefab)
        {
            Card cardComp = c.LimitBreakCardPrefab.GetComponent<Card>();
            if (cardComp)
            {
                this.GetItemsToLoad(cardComp, ref items_to_load);
                if (!cardComp.onDemandWeaponPrefab.IsNull)
                {
                    items_to_load.Add(cardComp.onDemandWeaponPrefab);
                }
                if (!cardComp.OnDemandIconImage.IsNull)
                {
                    items_to_load.Add(cardComp.OnDemandIconImage);
                }
            }
        }
    }

    /// <summary>
    /// Gathers an archetype's needs: its combatant's performer, deck cards, weapon replacements and
    /// the cards behind limit-break or play-card abilities. Limit-break and play-card ability cards
    /// add their weapon but not their icon.
    /// </summary>
    private void GetItemsToLoad(Archetype a, ref HashSet<IOnDemandReference> items_to_load)
    {
        if (a.combatantPrefab.ShouldPreloadPerformer())
        {
            items_to_load.Add(a.combatantPrefab.performerParent);
        }
        if (a.Deck != null)
        {
            foreach (Card c in a.Deck)
            {
                this.GetItemsToLoad(c, ref items_to_load);
                if (!c.onDemandWeaponPrefab.IsNull)
                {
                    items_to_load.Add(c.onDemandWeaponPrefab);
                }
                if (!c.OnDemandIconImage.IsNull)
                {
                    items_to_load.Add(c.OnDemandIconImage);
                }
            }
        }
        foreach (WeaponReplacement replacement in a.WeaponReplacements)
        {
            if (!replacement.onDemandBaseWeapon.IsNull)
            {
                items_to_load.Add(replacement.onDemandBaseWeapon);
            }
            if (!replacement.onDemandReplacementWeapon.IsNull)
            {
                items_to_load.Add(replacement.onDemandReplacementWeapon);
            }
        }
        foreach (ArchetypeAbility ability in a.Abilities)
        {
            if (ability.performerPrefab)
            {
                ArchetypeAbilityLimitBreak limitBreak = ability.performerPrefab as ArchetypeAbilityLimitBreak;
                if (limitBreak && limitBreak.Card)
                {
                    this.GetItemsToLoad(limitBreak.Card, ref items_to_load);
                    if (!limitBreak.Card.onDemandWeaponPrefab.IsNull)
                    {
                        items_to_load.Add(limitBreak.Card.onDemandWeaponPrefab);
                    }
                }
                ArchetypeAbilityPlayCard playCardAbility = ability.performerPrefab as ArchetypeAbilityPlayCard;
                if (playCardAbility && playCardAbility.Card)
                {
                    this.GetItemsToLoad(playCardAbility.Card, ref items_to_load);
                    if (!playCardAbility.Card.onDemandWeaponPrefab.IsNull)
                    {
                        items_to_load.Add(playCardAbility.Card.onDemandWeaponPrefab);
                    }
                }
            }
        }
        // When the onboarding manager has a step that overrides decks, the step's player deck for
        // this archetype is scanned as well. This is because that deck may differ from the
        // archetype's own Deck.
        Onboarding.IOverrideDeck step = Singleton<Onboarding.OnboardingManager>.Instance.GetStep(typeof(Onboarding.IOverrideDeck)) as Onboarding.IOverrideDeck;
        if (step != null)
        {
            List<GameObject> playerDeck = step.GetPlayerDeck(a);
            foreach (GameObject c2 in playerDeck)
            {
                Card cardComp = c2.GetComponent<Card>();
                if (cardComp)
                {
                    this.GetItemsToLoad(cardComp, ref items_to_load);
                    if (!cardComp.onDemandWeaponPrefab.IsNull)
                    {
                        items_to_load.Add(cardComp.onDemandWeaponPrefab);
                    }
                    if (!cardComp.OnDemandIconImage.IsNull)
                    {
                        items_to_load.Add(cardComp.OnDemandIconImage);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds the full asset set for the current dungeon: all its combatant prefabs, every player
    /// team member with an archetype and, in PVP only, every opponent member too.
    /// </summary>
    private void GetItemsToLoad(ref HashSet<IOnDemandReference> items_to_load)
    {
        DungeonBase dungeon = Singleton<DungeonFlow>.Instance.Dungeon;
        foreach (Combatant c in dungeon.GetCombatantPrefabs())
        {
            this.GetItemsToLoad(c, ref items_to_load);
        }
        foreach (CombatTeamMember member in Singleton<DungeonFlow>.Instance.PlayerTeam.Members)
        {
            if (member.Archetype)
            {
                this.GetItemsToLoad(member.Archetype, ref items_to_load);
            }
        }
        if (Singleton<DungeonFlow>.Instance.IsPVP())
        {
            foreach (CombatTeamMember member in Singleton<DungeonFlow>.Instance.OpponentTeam.Members)
            {
                if (member.Archetype)
                {
                    this.GetItemsToLoad(member.Archetype, ref items_to_load);
                }
            }
        }
    }

    /// <summary>
    /// Registers one reference with the loader. When the loader reports it loaded, the reference is
    /// stored in OnDemandReferences under its GUID. References with a null GUID load but are not
    /// recorded.
    /// </summary>
    private void SetupLoader(OnDemandReferenceLoader loader, IOnDemandReference item)
    {
        loader.AddReference(item, delegate ()
        {
            if (item.GUID != null)
            {
                this.OnDemandReferences[item.GUID] = item;
            }
        });
    }

    /// <summary>
    /// Started by Update, and it sets LoadingState to Loading before its first yield. This keeps
    /// Update from starting it twice. It ends by setting FinishedLoading or Failed for Update to
    /// act on.
    /// </summary>
    public IEnumerator DoLoadLevels()
    {
        GC.Collect();
        Debug.Log("DoLoadLevels");
        this.LoadingState = ELoadingState.Loading;
        this.loadingGroup.SetActive(true);
        this.progressImage.fillAmount = 0f;
        // Loads the "empty" scene in single mode so the previous scenes are dropped before
        // anything new is loaded.
        SceneManager.LoadScene("empty");
        Debug.Log("Finished loading empty level");
        foreach (string bundleName in this.bundlesToUnload)
        {
            AssetBundleManager.UnloadAssetBundle(bundleName, true);
            AssetBundleManager.UnloadAssetBundle(bundleName, true);
        }
        this.bundlesToUnload.Clear();
        // Hide clears the sprite in the non-animated path, so it is loaded again from Resources
        // here on the next load.
        if (this.background.sprite == null)
        {
            Sprite backgroundImage = Resources.Load<Sprite>("LS_LoadingScreen_New_01");
            Debug.Log("Finished loading background sprite");
            this.background.sprite = backgroundImage;
        }
        this.background.color = Color.white;
        AsyncOperation async = Resources.UnloadUnusedAssets();
        while (!async.isDone)
        {
            Debug.Log("In the process of unloading unused assets");
            yield return null;
        }
        Debug.Log("Finished unloading unused assets");
        // The progress bar's denominator is the number of requested scenes. Asset preloading does
        // not add to it.
        int num_items_to_load = this.LevelsToLoad.Count;
        // Only a request that includes "gff_hybrid_double_trouble" preloads combatant assets.
        // Every other request unloads the same set of assets if a dungeon exists.
        bool should_load_combatants = this.LevelsToLoad.Contains("gff_hybrid_double_trouble");
        OnDemandReferenceLoader loader = null;
        this.OnDemandReferences.Clear();
        if (should_load_combatants)
        {
            if (Singleton<DungeonFlow>.Instance != null && Singleton<DungeonFlow>.Instance.Dungeon != null)
            {
                HashSet<IOnDemandReference> items_to_load = new HashSet<IOnDemandReference>();
                this.GetItemsToLoad(ref items_to_load);
                loader = new OnDemandReferenceLoader();
                foreach (IOnDemandReference item in items_to_load)
                {
                    this.SetupLoader(loader, item);
                }
                loader.Load();
            }
        }
        else
        {
            // Unloads each asset the current dungeon would use, then waits a frame and releases
            // unused assets, so that leaving the dungeon frees that memory.
            if (Singleton<DungeonFlow>.Instance != null && Singleton<DungeonFlow>.Instance.Dungeon != null)
            {
                HashSet<IOnDemandReference> items_to_load = new HashSet<IOnDemandReference>();
                this.GetItemsToLoad(ref items_to_load);
                foreach (IOnDemandReference item in items_to_load)
                {
                    item.Unload(true);
                }
                yield return new WaitForEndOfFrame();
                async = Resources.UnloadUnusedAssets();
                while (!async.isDone)
                {
                    yield return null;
                }
            }
            this.OnDemandReferences.Clear();
            Debug.Log("Finished unloading combatants");
        }
        List<AssetBundleLoadOperation> level_downloads = new List<AssetBundleLoadOperation>();
        // Remote scenes are downloaded by lowercased bundle name before any scene is loaded. They
        // are recorded so the next load unloads them.
        foreach (string level in LevelsToLoad)
        {
            if (ContentDownloader.Instance != null && ContentDownloader.Instance.IsRemoteBundle(level))
            {
                this.bundlesToUnload.Add(level.ToLower());
                level_downloads.Add(AssetBundleManager.DownloadAsync(level.ToLower()));
            }
        }
        bool downloading = false;
        // The connecting UI is pushed only when there is something to download. It is popped on
        // both the failure and the success path, so pushes and pops stay paired.
        if (AssetBundleManager.TotalDownloadSize > 0)
        {
            downloading = true;
            ConnectingUI.Instance.Push();
        }
        bool failed = false;
        bool finished = true;
        // Polls the reference loader and every download once per frame. finished is reset each
        // pass and cleared by anything still pending. A false result from loader.Update, or any
        // download that finished unsuccessfully, fails the whole load at once.
        do
        {
            finished = true;
            if (loader != null)
            {
                if (!loader.HasLoaded)
                {
                    finished = false;
                    if (!loader.Update())
                    {
                        failed = true;
                    }
                }
            }
            foreach (AssetBundleLoadOperation level_download in level_downloads)
            {
                if (!level_download.IsDone())
                {
                    finished = false;
                }
                else if (!level_download.CompletedSuccessfully())
                {
                    failed = true;
                }
            }
            if (failed)
            {
                Debug.Log("Failed to load");
                if (downloading)
                {
                    ConnectingUI.Instance.Pop();
                }
                LoadingState = ELoadingState.Failed;
                yield break;
            }
            if (!finished)
            {
                yield return null;
            }
        }
        while (!finished && !failed);
        if (downloading)
        {
            ConnectingUI.Instance.Pop();
        }
        float progress = 0f;
        // Scenes load one after another, in list order, all added to the "empty" scene. Example:
        // with two scenes, the first done and the second at 0.5, the bar shows (1 + 0.5) / 2 =
        // 0.75.
        foreach (string level in this.LevelsToLoad)
        {
            if (ContentDownloader.Instance != null && ContentDownloader.Instance.IsRemoteBundle(level))
            {
                // A remote scene that fails to load ends the coroutine as Failed. Local scenes are
                // counted as done with no success check.
                AssetBundleLoadOperation async_op = AssetBundleManager.LoadLevelAsync(level.ToLower(), level, true);
                while (!async_op.IsDone())
                {
                    this.progressImage.fillAmount = (progress + async_op.Progress) / (float)num_items_to_load;
                    yield return null;
                }
                if (async_op.CompletedSuccessfully())
                {
                    progress++;
                }
                else
                {
                    Debug.Log("Failed to load: " + level);
                    LoadingState = ELoadingState.Failed;
                    yield break;
                }
            }
            else
            {
                AsyncOperation async_op = SceneManager.LoadSceneAsync(level, LoadSceneMode.Additive);
                while (!async_op.isDone)
                {
                    this.progressImage.fillAmount = (progress + async_op.progress) / (float)num_items_to_load;
                    yield return null;
                }
                progress++;
            }
            this.progressImage.fillAmount = (float)(progress / (float)num_items_to_load);
        }
        this.progressImage.fillAmount = 1f;
        this.LevelsToLoad.Clear();
        this.LoadingState = ELoadingState.FinishedLoading;
    }

    /// <summary>
    /// Caches the animator's current full-path state hash after each frame's animation update. This
    /// is the value IsInState compares, so Update sees the state from the previous frame.
    /// </summary>
    private void LateUpdate()
    {
        if (this.useAnimation)
        {
            int sid = base.Animator.GetCurrentAnimatorStateInfo(this.DefaultLayer).fullPathHash;
            if (this.CurrentAnimationStateID != sid)
            {
                this.CurrentAnimationStateID = sid;
            }
        }
    }

    /// <summary>
    /// Starts loading once levels are queued, provided the animator has reached the Load state when
    /// animation is used. It then reacts to the result DoLoadLevels left in LoadingState, and it
    /// refreshes the loading text on all other frames.
    /// </summary>
    private void Update()
    {
        if (this.LevelsToLoad.Count > 0)
        {
            if (!this.useAnimation || this.IsInState(this.LoadStateID))
            {
                if (this.LoadingState == AsyncLevelLoader.ELoadingState.Inactive || (this.LoadingState == AsyncLevelLoader.ELoadingState.Retry && (Singleton<Session>.Instance == null || Singleton<Session>.Instance.GetComponent<StateMachine>().CurrentState == "LoggedIn")))
                {
                    base.StartCoroutine(this.DoLoadLevels());
                }
            }
        }
        // Finishing is handed to whichever owner exists. The front end is only hidden. The game is
        // connected and started unless the onboarding manager takes the "AmethystIntro" event. A
        // session in "Resetting" is torn down and sent "Reset" on the next frame.
        if (this.LoadingState == AsyncLevelLoader.ELoadingState.FinishedLoading)
        {
            this.loadingGroup.SetActive(false);
            if (FrontEnd.Instance)
            {
                base.StartCoroutine(this.Hide());
            }
            else if (Game.Instance != null)
            {
                // When SendEvent returns true, the scene is shown but the game is not connected or
                // started here.
                if (!Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("AmethystIntro"))
                {
                    Game.Instance.ConnectToScene();
                    this.SetTrigger("Loaded");
                    Game.Instance.MainCanvas.gameObject.SetActive(true);
                    base.StartCoroutine(this.Hide());
                    Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("OnDungeonLoaded");
                    this.BeginGame();
                }
                else
                {
                    this.SetTrigger("Loaded");
                    Game.Instance.MainCanvas.gameObject.SetActive(true);
                    base.StartCoroutine(this.Hide());
                }
            }
            else if (Singleton<Session>.Instance.GetComponent<StateMachine>().CurrentState == "Resetting")
            {
                Singleton<Session>.Instance.DestroySessionObjects();
                base.StartCoroutine(Singleton<Session>.Instance.GetComponent<StateMachine>().SendEventNextFrame("Reset"));
            }
            // Going back to Inactive lets the next queued request start. It also stops this branch
            // from running again on the following frame.
            this.LoadingState = AsyncLevelLoader.ELoadingState.Inactive;
        }
        else if (this.LoadingState == AsyncLevelLoader.ELoadingState.Failed)
        {
            // On failure, the queue is dropped and the "eventsystem" scene is loaded, then the
            // session state machine is told "DownloadFailed".
            this.LoadingState = AsyncLevelLoader.ELoadingState.Inactive;
            this.LevelsToLoad.Clear();
            SceneManager.LoadScene("eventsystem");
            Singleton<Session>.Instance.GetComponent<StateMachine>().SendEvent("DownloadFailed");
        }
        else if (LocalisationManager.Instance == null)
        {
            this.loadingText.text = "Loading...";
        }
        else
        {
            this.loadingText.text = StringExtension.Localise("FE_LOADING");
        }
    }

    /// <summary>
    /// Tells the dungeon flow's state machine "Initialised" before the game starts.
    /// </summary>
    public void BeginGame()
    {
        Singleton<DungeonFlow>.Instance.GetComponent<StateMachine>().SendEvent("Initialised");
        Game.Instance.StartGame();
    }

    /// <summary>
    /// After a 0.1 second pause, closes the loading screen, by animator trigger or by clearing the
    /// sprite, hiding the UI and releasing unused assets. It then sends one analytics event and
    /// runs front-end follow-ups.
    /// </summary>
    private IEnumerator Hide()
    {
        yield return new WaitForSeconds(0.1f);
        if (this.useAnimation)
        {
            this.SetTrigger("Hide");
        }
        else
        {
            this.background.sprite = null;
            this.LoadingUI.SetActive(false);
            AsyncOperation async = Resources.UnloadUnusedAssets();
            while (!async.isDone)
            {
                yield return null;
            }
        }
        // Only one event is sent per Hide: app start on the first, reboot when flagged, otherwise
        // a level load with the time since StartTime.
        if (this.initialLoad)
        {
            this.initialLoad = false;
            Analytics.OnAppStart();
        }
        else if (this.rebooting)
        {
            Analytics.OnAppReboot(this.StartTime);
            this.rebooting = false;
        }
        else
        {
            Analytics.OnAppLoadLevel(this.StartTime, this.levelLoaded);
        }
        // Only in the front end: authentication is allowed once the player has done the required
        // onboarding step, then the subscription offer, the one-time "SessionStart" onboarding
        // event and the daily login calendar are shown if needed.
        if (FrontEnd.Instance != null)
        {
            if (Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(FrontEnd.Instance.authenticationPrerequisiteStep))
            {
                FrontEnd.Instance.ReadyToAuthenticate = true;
            }
            Singleton<SubscriptionsManager>.Instance.ShowSubscriptionIfNeeded();
            if (!Singleton<Session>.Instance.HasSentSessionStartEvent)
            {
                Singleton<Session>.Instance.HasSentSessionStartEvent = true;
                Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("SessionStart");
            }
            Singleton<DailyLogin>.Instance.ShowDailyLoginCalendarIfNeeded();
        }
        // Clearing StartTime lets the next LoadLevels record a fresh start time.
        this.StartTime = 0f;
        GC.Collect();
    }

    /// <summary>
    /// Does nothing when there is no animator, so callers in the non-animated path may still call
    /// it.
    /// </summary>
    private void SetTrigger(string trigger)
    {
        if (base.Animator)
        {
            base.Animator.SetTrigger(trigger);
        }
    }

    /// <summary>
    /// True only when an animator exists, the cached state matches and layer 0 is not in a
    /// transition. A state that is still being blended into does not count.
    /// </summary>
    public virtual bool IsInState(int state)
    {
        if (base.Animator && this.CurrentAnimationStateID == state && !base.Animator.IsInTransition(this.DefaultLayer))
        {
            return true;
        }
        return false;
    }

    public virtual bool IsHidden()
    {
        return this.IsInState(this.HiddenStateID);
    }
}
