/*
 * Drives the pause and settings menu. A StateMachine fetched in Start moves between Inactive,
 * Active and Languages, and an ActivationController shows or hides panels and buttons by
 * conditions on that state, on whether a battle (Game.Instance) or the front end exists, and on
 * sign-in status. Every frame, Update also sets the game's time scale, whether the quit button can
 * be used and whether the screen may sleep. The handlers write audio, graphics, power-save and
 * language choices to the player record, PlayerPrefs or the server command queue, while
 * QuitDungeon and ReportCheat send battle-level events.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SocialPlatforms;
using System.Xml.Serialization;

public partial class Settings : Singleton<Settings>
{
    public GameObject ui;

    // Battle-only controls
    public Button resume;
    public Button quitDungeon;
    public GameObject arenaPanel;
    public Text arenaOpponentName;
    public Button reportCheat;

    // Sound and graphics
    public Slider musicVolume;
    public Slider masterVolume;
    public Slider qualityLevel;
    public Toggle powerSaveToggle;

    // Accounts and content
    public Button facebookButton;
    public Button facebookSignOutButton;
    public Button googlePlaySignInButton;
    public Button googlePlaySignOutButton;
    public Button achievementsButton;
    public Button clearCacheButton;
    public Button downloadAllButton;

    // Debug options (kept hidden)
    public Toggle soakTestToggle;
    public Toggle useCollectionCardsToggle;

    // Languages
    public Button languagesButton;
    public GameObject languagesPanel;
    public Toggle english;
    public Toggle french;
    public Toggle german;
    public Toggle italian;
    public Toggle spanish;
    public Toggle portuguese;
    public Toggle turkish;
    public Toggle russian;
    public Toggle traditionalChinese;
    public Toggle simplifiedChinese;
    public Toggle korean;
    public Toggle japanese;

    private ActivationController activation;
    /// <summary>
    /// Set in Start; Update and the handlers read CurrentState from it, relying on Unity running
    /// Start before the first Update.
    /// </summary>
    private StateMachine sm;
    private UIDesaturate quitDesat;
    private bool powerSave;
    /// <summary>The current arena opponent has been reported; the button hides.</summary>
    private bool CheatReported;

    public Settings()
    {
        // Created in the constructor so it already exists when Start registers objects and Update
        // refreshes them.
        activation = new ActivationController();
    }

    public StateMachine SM
    {
        get { return sm; }
    }

    protected override bool Persistent
    {
        get
        {
            return false;
        }
    }

    void Update()
    {
        activation.Update();

        // The slider's top is taken from GetMaxAllowedQuality each frame, and the slider is
        // disabled when that top is not above its minimum.
        if (qualityLevel)
        {
            qualityLevel.maxValue = GetMaxAllowedQuality();
            qualityLevel.interactable = GetMaxAllowedQuality() > qualityLevel.minValue;
        }

        if (Game.Instance)
        {
            // Quit is usable only while a round is being played and once the onboarding step
            // "AllowQuitDungeon" is completed; the desaturation follows the same test, 0 when
            // usable and 1 when not.
            if (Game.Instance.GameManager.IsPlayingRound() && Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("AllowQuitDungeon"))
            {
                quitDungeon.interactable = true;

                if (quitDesat)
                {
                    quitDesat.SetDesaturation(0);
                }
            }
            else
            {
                quitDungeon.interactable = false;

                if (quitDesat)
                {
                    quitDesat.SetDesaturation(1);
                }
            }
        }

        bool allowScreenSleep = true;

        if (Game.Instance)
        {
            // Refreshes the arena opponent's name every frame, but only when an opponent with a
            // player record is present.
            if (Singleton<Pit>.Instance && Singleton<Pit>.Instance.Opponent != null
                && Singleton<Pit>.Instance.Opponent.player)
            {
                arenaOpponentName.text = Singleton<Pit>.Instance.Opponent.player.PlayerName;
            }

            // The branches run in priority order: the open menu freezes time outright, then a
            // pausing info box eases it towards 0, then a debug speed above 1 wins, then normal
            // play eases towards the game speed, and otherwise time eases back to 1.
            if (sm.CurrentState == "Active")
            {
                Time.timeScale = 0;
            }
            else if (InfoBoxUI.Instance && InfoBoxUI.Instance.ShouldPauseGame())
            {
                // Pause game if info box IS pausing.
                Time.timeScale = Mathf.Lerp(Time.timeScale, 0, 0.2f);
            }
            else if (Game.Instance.DebugGameSpeed > 1f)
            {
                Time.timeScale = Game.Instance.DebugGameSpeed;
            }
            else if (Game.Instance.GameManager.IsPlayingRound() || Game.Instance.GameManager.IsWaitingToStart())
            {
                // Lerp steps are per frame, not per second, so they still progress while time is
                // scaled down: from 1 towards a game speed of 2 with 0.1, the scale goes 1.1,
                // 1.19, 1.271, and the info-box pause with 0.2 goes 1, 0.8, 0.64.
                Time.timeScale = Mathf.Lerp(Time.timeScale, 1f * Game.Instance.GameSpeed, 0.1f);
            }
            else
            {
                Time.timeScale = Mathf.Lerp(Time.timeScale, 1f, 0.1f);
            }

            // The screen is kept awake only while time runs above 0.1 and the player team has
            // heroes on auto-play; in every other case, including outside battle, the system sleep
            // setting applies.
            if (Time.timeScale > 0.1f && Singleton<DungeonFlow>.Instance && Singleton<DungeonFlow>.Instance.PlayerTeam != null && Singleton<DungeonFlow>.Instance.PlayerTeam.HasAutoPlayHeroes())
            {
                allowScreenSleep = false;
            }
        }


        // Screen Sleep
        if (allowScreenSleep)
        {
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
        }
        else
        {
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
        }
    }

    private bool AssetBundleButtonsAvailable()
    {
        return Singleton<FrontEnd>.Instance != null;
    }

    // Use this for initialization
    void Start()
    {
        // Any stored value other than 1 reads as off; only the toggle is set here, while the frame
        // rate is changed by OnPowerSaveChanged.
        int powerSavingEnabled = PlayerPrefs.GetInt("PowerSave", 0);
        powerSave = powerSavingEnabled == 1 ? true : false;
        powerSaveToggle.isOn = powerSave;

        sm = GetComponent<StateMachine>();

        // Each registration pairs an object with its show condition; the ones whose condition
        // returns false keep those controls hidden in every state.
        activation.Add(ui, () => sm.CurrentState != "Inactive");
        activation.Add(languagesPanel, () => sm.CurrentState == "Languages");
        activation.Add(quitDungeon.transform.parent.gameObject, () => Game.Instance != null);
        activation.Add(resume.transform.parent.gameObject, () => Game.Instance != null);

        activation.Add(languagesButton.transform.parent.gameObject, () => Singleton<FrontEnd>.Instance != null);
        activation.Add(clearCacheButton.transform.parent.gameObject, () => AssetBundleButtonsAvailable());
        activation.Add(achievementsButton.gameObject, () => false);
        activation.Add(googlePlaySignInButton.gameObject, () => false);
        activation.Add(googlePlaySignOutButton.gameObject, () => false);

        activation.Add(soakTestToggle.transform.parent.gameObject, () => false);
        activation.Add(useCollectionCardsToggle.transform.parent.gameObject, () => false);
        // The arena panel needs a battle, Pit mode and a known opponent, the same three checks
        // ReportCheat makes before sending.
        activation.Add(arenaPanel.gameObject, () => Game.Instance != null && Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Pit && Singleton<Pit>.Instance.Opponent != null);

        activation.Add(reportCheat.gameObject, () => Game.Instance != null && !CheatReported);

        activation.Add(facebookButton.gameObject, () => Singleton<FacebookWrapperAPP>.Instance != null && Singleton<FacebookWrapperAPP>.Instance.IsInitialised && !Singleton<FacebookWrapperAPP>.Instance.IsLoggedIn);
        activation.Add(facebookSignOutButton.gameObject, () => Singleton<FacebookWrapperAPP>.Instance != null && Singleton<FacebookWrapperAPP>.Instance.IsInitialised && Singleton<FacebookWrapperAPP>.Instance.IsLoggedIn);


        // The desaturation component is added at runtime and then driven by Update together with
        // the quit button's interactable state.
        quitDesat = quitDungeon.gameObject.AddComponent<UIDesaturate>();

        // Sliders start from the player's stored volumes; their change handlers write back to the
        // player record, which is saved on leaving Active.
        musicVolume.value = Singleton<Session>.Instance.Player.MusicVolume;
        masterVolume.value = Singleton<Session>.Instance.Player.MasterVolume;

        clearCacheButton.onClick.AddListener(() => { Singleton<ContentDownloader>.Instance.CleanCache(); });
        downloadAllButton.onClick.AddListener(() => { Singleton<ContentDownloader>.Instance.DownloadAll(); });
    }

    public void OpenPlatformAchievements()
    {

        Social.ShowAchievementsUI();
    }

    public void QuitDungeon()
    {
        // The steps run in order: keys are paid, a boss-lair run is reported failed with the
        // boss's current health, the dungeon's state machine gets Quit, and this menu deactivates.
        Singleton<DungeonFlow>.Instance.PayKeysForDungeon(true);

        if (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.BossLair)
            Singleton<BossLairManager>.Instance.OnDungeonFailed(null, Singleton<DungeonFlow>.Instance.GetBossHealth(), true);

        Singleton<DungeonFlow>.Instance.GetComponent<StateMachine>().SendEvent("Quit");
        sm.SendEvent("Deactivate");
        // Restores normal time, because Update holds it at 0 while the menu is Active.
        Time.timeScale = 1;

        //
        // When were going to a boss lair, our timing might not work, so dont fire a quit here.
        // Instead, we fire the quit in the BossLairManager.OnDungeonFailed()
        //
        if (Singleton<DungeonFlow>.Instance.GameMode != DungeonFlow.EGameMode.BossLair)
            Analytics.OnQuitBattle();

        // Pit runs get OnQuit and the Quit flag; after that, any mode reports the battle end with
        // the dungeon's Success value.
        if (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Pit)
        {
            Singleton<Pit>.Instance.OnQuit();
            Singleton<Pit>.Instance.Quit = true;
        }

        Singleton<BragManager>.Instance.OnBattleEnd(Singleton<DungeonFlow>.Instance.GameMode, Singleton<DungeonFlow>.Instance.Success);
    }

    public void ReportCheat()
    {
        // Set before the checks, so the report button's condition hides it even when no report is
        // sent.
        CheatReported = true;

        if (Game.Instance != null && Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Pit && Singleton<Pit>.Instance.Opponent != null)
        {
            // Builds a single report_cheat command carrying the opponent's name and player id,
            // which is sent at once rather than queued.
            CommandManager.Command cmd = new CommandManager.Command
            {
                cmd = "report_cheat",
            };
            cmd.args.Add("name", Singleton<Pit>.Instance.Opponent.player.PlayerName);
            cmd.args.Add("playerId", Singleton<Pit>.Instance.Opponent.playerId);

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(cmd);
            // The validator only logs the server response and accepts it.
            packet.validate = (command_response) =>
            {
                Debug.Log("Server response: " + command_response);
                return true;
            };

            Singleton<CommandManager>.Instance.SendImmediate(packet);
        }
    }

    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        // Enter is logged only when coming from Inactive, so going back from Languages to Active
        // does not count as a new visit.
        if (change.To == "Active")
        {
            if (change.From == "Inactive")
                Analytics.OnNavAction("settings", "main_area", "enter");

            // The download-all row is set here, on each entry to Active, rather than through the
            // activation list: it shows only in the front end while content is still missing.
            if (Singleton<FrontEnd>.Instance != null && !Singleton<ContentDownloader>.Instance.AllDownloaded)
            {
                downloadAllButton.transform.parent.gameObject.SetActive(true);
            }
            else
            {
                downloadAllButton.transform.parent.gameObject.SetActive(false);
            }

            // Syncs the quality slider to the level actually in use.
            qualityLevel.value = QualitySettings.GetQualityLevel();
        }
        else if(change.To == "Inactive" && change.From == "Active")
        {
            // Volume changes made while the menu is open are saved only on this step from Active
            // to Inactive.
            Singleton<Session>.Instance.Player.SaveAudioPreferences();
            
        }
        else if (change.To == "Languages")
        {
            // Ticks the toggle that matches the active language when the languages panel opens.
            SetLanguage();
        }
    }

    public void OnMasterVolumeChanged()
    {
        Singleton<Session>.Instance.Player.MasterVolume = masterVolume.value;
    }

    public void OnMusicVolumeChanged()
    {
        Singleton<Session>.Instance.Player.MusicVolume = musicVolume.value;
    }

    public static int GetMaxAllowedQuality()
    {
        // The cap is fixed at 3, and Update uses it as the quality slider's maximum.
        int maxQuality = 3;

        return maxQuality;
    }

    public void OnPowerSaveChanged()
    {
        powerSave = powerSaveToggle.isOn;
        // Stored as 1 or 0 under PowerSave and saved straight away; the frame target is 15 with
        // power save on and 30 otherwise.
        int value = (powerSave == false) ? 0 : 1;
        PlayerPrefs.SetInt("PowerSave", value);
        PlayerPrefs.Save();

        if (powerSave)
            Application.targetFrameRate = 15;
        else
            Application.targetFrameRate = 30;
    }

    public void OnSoakTestChanged()
    {
        return;
    }

    public void OnUseCollectionCardsChanged()
    {
        return;
    }

    public void OnQualityChanged()
    {
        // The slider value is rounded to the nearest level, so 2.6 becomes 3; the level is
        // applied, announced to QualityLevelActivator and stored under GraphicsQuality.
        int quality = Mathf.RoundToInt(qualityLevel.value);
        QualitySettings.SetQualityLevel(quality, true);

        QualityLevelActivator.OnUpdateQualityLevel();

        PlayerPrefs.SetInt("GraphicsQuality", quality);
        PlayerPrefs.Save();

        // Uses the battle camera when a battle exists, otherwise the world map's touch camera, and
        // changes no effects when neither is found.
        Camera mainCamera = null;

        if (Game.Instance)
        {
            mainCamera = Game.Instance.MainCamera;
        }
        else if (Singleton<WorldMap>.Instance && Singleton<WorldMap>.Instance.TouchCamera)
        {
            mainCamera = Singleton<WorldMap>.Instance.TouchCamera.GetComponent<Camera>();
        }

        if (mainCamera)
        {
            FastFog fastFogScript = mainCamera.GetComponent<FastFog>();
            GlobalFog globalFogScript = mainCamera.GetComponent<GlobalFog>();
            MobileBloom bloomScript = mainCamera.GetComponent<MobileBloom>();

            // At level 3 or above, global fog and bloom are on and fast fog is off; below 3 it is
            // the reverse. Each component is touched only if the camera has it.
            bool allowSEFS = Settings.AllowScreenSpaceEffects();

            if (allowSEFS)
            {
                if (fastFogScript)
                {
                    fastFogScript.enabled = false;
                }
                if (globalFogScript)
                {
                    globalFogScript.enabled = true;
                }
                if (bloomScript)
                {
                    bloomScript.enabled = true;
                }
            }
            else
            {
                if (fastFogScript)
                {
                    fastFogScript.enabled = true;
                }
                if (globalFogScript)
                {
                    globalFogScript.enabled = false;
                }
                if (bloomScript)
                {
                    bloomScript.enabled = false;
                }
            }
        }
    }

    public static bool AllowScreenSpaceEffects()
    {
        // Reads the level currently applied, so right after OnQualityChanged it reflects the new
        // choice.
        return QualitySettings.GetQualityLevel() >= 3; 
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Restores normal time when the menu is destroyed, since Update may have left it at 0
        // while Active.
        Time.timeScale = 1;
    }

    private void SetLanguage()
    {
        string language = Singleton<LocalisationManager>.Instance.ActiveLanguage;

        // A null language, or one not listed, ticks English. The names must match the ones
        // OnLanguageChanged produces, for example "Brazilian Portuguese" for the portuguese
        // toggle.
        if (language != null)
        {
            switch (language)
            {
                case "English":
                    english.isOn = true;
                    break;
                case "French":
                    french.isOn = true;
                    break;
                case "German":
                    german.isOn = true;
                    break;
                case "Italian":
                    italian.isOn = true;
                    break;
                case "Spanish":
                    spanish.isOn = true;
                    break;
                case "TraditionalChinese":
                    traditionalChinese.isOn = true;
                    break;
                case "SimplifiedChinese":
                    simplifiedChinese.isOn = true;
                    break;
                case "Korean":
                    korean.isOn = true;
                    break;
                case "Japanese":
                    japanese.isOn = true;
                    break;
                case "Russian":
                    russian.isOn = true;
                    break;
                case "Turkish":
                    turkish.isOn = true;
                    break;
                case "Brazilian Portuguese":
                    portuguese.isOn = true;
                    break;
                default:
                    english.isOn = true;
                    break;
            }
        }
        else
        {
            english.isOn = true;
        }
    }

    public void OnLanguageChanged()
    {
        string language = String.Empty;

        // Takes the first ticked toggle in this order; if none is ticked, the name stays empty and
        // the method returns below.
        if (english.isOn)
            language = "English";
        else if (french.isOn)
            language = "French";
        else if (german.isOn)
            language = "German";
        else if (italian.isOn)
            language = "Italian";
        else if (spanish.isOn)
            language = "Spanish";
        else if (portuguese.isOn)
            language = "Brazilian Portuguese";
        else if (turkish.isOn)
            language = "Turkish";
        else if (traditionalChinese.isOn)
            language = "TraditionalChinese";
        else if (simplifiedChinese.isOn)
            language = "SimplifiedChinese";
        else if (korean.isOn)
            language = "Korean";
        else if (japanese.isOn)
            language = "Japanese";
        else if (russian.isOn)
            language = "Russian";

        if (language == String.Empty)
        {
            return;
        }

        // Nothing is done when the choice equals the active language or a switch is still running,
        // so ticking the current language's toggle starts no new switch.
        if (Singleton<LocalisationManager>.Instance.ActiveLanguage == language)
        {
            return;
        }

        if (Singleton<LocalisationManager>.Instance.SwitchingLanguage)
        {
            return;
        }

        // The coroutine runs on this component; the choice is then stored under the language key
        // and queued to the server as set_language with AddPacket, not sent immediately.
        StartCoroutine(Singleton<LocalisationManager>.Instance.SetLanguage(language));

        PlayerPrefs.SetString("language", language);

        PlayerPrefs.Save();

        // Send command to change language for persistence
        CommandManager.Command c = new CommandManager.Command
        {
            cmd = "set_language"
        };
        c.args.Add("language", language);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(c);

        Singleton<CommandManager>.Instance.AddPacket(packet);


    }

    public void OpenKongregateWindow()
    {
        KongregateAPI.GetAPI().Mobile.OpenKongregateWindow();
    }

    public void OnFacebookButtonPressed()
    {
        // Both sign-in handlers do nothing unless the wrapper exists and is initialised, the same
        // test that decides whether their buttons show.
        if (Singleton<FacebookWrapperAPP>.Instance == null || !Singleton<FacebookWrapperAPP>.Instance.IsInitialised)
            return;

        Singleton<FacebookWrapperAPP>.Instance.CallFBLogin();
    }

    public void OnFacebookSignoutButtonPressed()
    {
        if (Singleton<FacebookWrapperAPP>.Instance == null || !Singleton<FacebookWrapperAPP>.Instance.IsInitialised)
            return;

        Singleton<FacebookWrapperAPP>.Instance.CallFBLogout();
    }

}
