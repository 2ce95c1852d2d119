// The host's part: the screens of the settings area as the map scene and the Globals prefabs hold
// them: the mailbox, the settings panel (its sliders, toggles and buttons wired to the handlers the
// scene wires them to), the player's profile with its name entry, the rating prompt, and the
// rewards popup and reward views that every screen shares.
using System;
using System.Reflection;
using TMPro;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.UI;
using static Start.Layout;

namespace Start
{
    public static class SettingsScreens
    {
        /// <summary>The area's screens on the map.</summary>
        public static void Build(FrontEnd frontEnd, GameObject parent)
        {
            MailBoxUI mail = Add<MailBoxUI>(parent, "MailBoxUI");
            mail.gameObject.AddComponent<StateMachine>();
            mail.messagePrefab = Prefab("MailMessage", typeof(Button));
            Add<Text>(mail.messagePrefab, "Title");
            Add<Text>(mail.messagePrefab, "Text");

            Profile(parent);
            SettingsPanel(frontEnd, parent);
        }

        /// <summary>The player's profile; its name entry holds the profile's name field and OK button.</summary>
        static void Profile(GameObject parent)
        {
            PlayerProfileUI profile = Add<PlayerProfileUI>(parent, "PlayerProfileUI");
            profile.gameObject.AddComponent<StateMachine>();
            EnterYourName entry = Add<EnterYourName>(profile.ui, "EnterYourName");
            entry.okButton.gameObject.AddComponent<Image>();
            // The field shows what is typed in the entry's text.
            entry.inputField.onValueChanged.AddListener(text => entry.result.text = text);
            profile.nameInput = entry.inputField;
            profile.saveNameButton = entry.okButton;
        }

        static void SettingsPanel(FrontEnd frontEnd, GameObject parent)
        {
            Settings settings = Add<Settings>(parent, "Settings",
                T("Inactive", "Activate", "Active"), T("Active", "Languages", "Languages"), T("Languages", "Back", "Active"),
                T("Active", "Deactivate", "Inactive"), T("*", "Quit", "Inactive"));
            Button open = Child(frontEnd.header, "SettingsButton").AddComponent<Button>();
            open.onClick.AddListener(() => settings.SM.SendEvent("Activate"));

            settings.masterVolume.onValueChanged.AddListener(v => settings.OnMasterVolumeChanged());
            settings.musicVolume.onValueChanged.AddListener(v => settings.OnMusicVolumeChanged());
            settings.qualityLevel.onValueChanged.AddListener(v => settings.OnQualityChanged());
            settings.powerSaveToggle.onValueChanged.AddListener(on => settings.OnPowerSaveChanged());
            // The language toggles are one group: turning one on turns the others off.
            Toggle[] languages = { settings.english, settings.french, settings.german, settings.italian, settings.spanish, settings.portuguese,
                settings.turkish, settings.russian, settings.traditionalChinese, settings.simplifiedChinese, settings.korean, settings.japanese };
            foreach (Toggle language in languages)
            {
                Toggle toggle = language;
                toggle.onValueChanged.AddListener(on =>
                {
                    foreach (Toggle other in languages)
                    {
                        if (on && other != toggle)
                        {
                            other.isOn = false;
                        }
                    }
                });
                toggle.onValueChanged.AddListener(on => settings.OnLanguageChanged());
            }
            settings.languagesButton.onClick.AddListener(() => settings.SM.SendEvent("Languages"));
            Add<Button>(settings.languagesPanel, "BackButton").onClick.AddListener(() => settings.SM.SendEvent("Back"));
            settings.facebookButton.onClick.AddListener(settings.OnFacebookButtonPressed);
            settings.facebookSignOutButton.onClick.AddListener(settings.OnFacebookSignoutButtonPressed);
            settings.achievementsButton.onClick.AddListener(settings.OpenPlatformAchievements);
            Add<Button>(settings.ui, "KongregateButton").onClick.AddListener(settings.OpenKongregateWindow);
            settings.resume.onClick.AddListener(() => settings.SM.SendEvent("Deactivate"));
            settings.quitDungeon.onClick.AddListener(settings.QuitDungeon);
            settings.reportCheat.onClick.AddListener(settings.ReportCheat);
            Add<Button>(settings.ui, "CloseButton").onClick.AddListener(() => settings.SM.SendEvent("Deactivate"));
        }

        /// <summary>The Globals prefabs of the rewards (the views a reward is shown by, and the
        /// rewards-received popup) and the rating prompt.</summary>
        public static void GlobalPrefabs(Globals globals)
        {
            globals.cardRewardUIPrefab = Prefab("CardReward", typeof(RewardUI));
            Add<CardButton>(globals.cardRewardUIPrefab, "Card").gameObject.AddComponent<Button>();
            // A plain reward's view opens its preview when tapped.
            globals.rewardUIPrefab = Prefab("Reward", typeof(Button), typeof(PreviewableRewardUI));
            UnityEventTools.AddPersistentListener(globals.rewardUIPrefab.GetComponent<Button>().onClick, globals.rewardUIPrefab.GetComponent<PreviewableRewardUI>().OnPointerClick);
            globals.craftingMaterialRewardUIPrefab = Prefab("CraftingMaterialReward", typeof(RewardUI));
            Add<CraftingMaterialButton>(globals.craftingMaterialRewardUIPrefab, "Material");
            globals.wildcardRewardUIPrefab = Prefab("WildcardReward", typeof(RewardUI));
            Add<WildcardButton>(globals.wildcardRewardUIPrefab, "Wildcard").gameObject.AddComponent<Button>();
            globals.feederCardRewardUIPrefab = Prefab("FeederCardReward", typeof(RewardUI));
            Add<FeederCardButton>(globals.feederCardRewardUIPrefab, "FeederCard").gameObject.AddComponent<Button>();

            GameObject received = Prefab("RewardsReceived");
            RewardCollection collection = Add<RewardCollection>(received, "Rewards");
            RewardsReceivedUI popup = received.AddComponent<RewardsReceivedUI>();
            popup.ownRewardCollection = collection;
            Fill(received);
            globals.specialOfferRewardsUIPrefab = received;

            GameObject rating = Prefab("RatingPrompt", typeof(RatingPrompt));
            RatingPrompt prompt = rating.GetComponent<RatingPrompt>();
            // One to three stars ask for feedback; four and five open the store.
            for (int stars = 1; stars <= 5; stars++)
            {
                UnityEventTools.AddIntPersistentListener(Child(prompt.RatingBanner, "Star" + stars).AddComponent<Button>().onClick, stars <= 3 ? prompt.BadRating : prompt.GoodRating, stars);
            }
            UnityEventTools.AddPersistentListener(ButtonOf(prompt.ProvideFeedbackButton).onClick, prompt.ProvideFeedback);
            UnityEventTools.AddPersistentListener(Child(rating, "CloseButton").AddComponent<Button>().onClick, prompt.Close);
            globals.ratingPromptPrefab = rating;
        }

        static Button ButtonOf(GameObject go)
        {
            return go.GetComponent<Button>() ?? go.AddComponent<Button>();
        }
    }
}
