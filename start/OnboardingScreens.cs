// The host's part: the tutorial's prefabs as the scene and prefab files would hold them: the
// onboarding manager's conversation window (two speakers, a tap that shows the next line), its
// message box and highlight, the map camera's views the map's introduction flies through, and each
// step's prefab (data/configs/Onboarding.*): a StateMachine with the states its code reads and the
// events the game sends it, the message box its messages use and the effects it instantiates.
using System;
using System.Collections.Generic;
using Onboarding;
using UnityEngine;
using UnityEngine.UI;
using static Start.Layout;

namespace Start
{
    public static class OnboardingScreens
    {
        /// <summary>The steps' machines: the states each step's code reads, on the events the game and the step send.</summary>
        static readonly Dictionary<Type, StateMachine.Transition[]> machines = new Dictionary<Type, StateMachine.Transition[]>
        {
            // The map opens for the session, the battle loads (the Amethyst's apology), the fight
            // begins (the intro), a card played at each prompt, the rewards, and the completion
            // screen's tap to the outro, which takes the player back to the map.
            [typeof(ElementalFirstDungeon)] = new[]
            {
                T("Inactive", "SessionStart", "GoToBattle"),
                T("GoToBattle", "AmethystIntro", "AmethystIntro"),
                T("AmethystIntro", "BeginFight", "Intro"),
                T("Intro", "OK", "DragFirstCard"),
                T("DragFirstCard", "CardPlayed", "WaitForFirstCard"),
                T("WaitForFirstCard", "ReadyToPlayCard", "DragSecondCard"),
                T("DragSecondCard", "CardPlayed", "WaitForSecondCard"),
                T("WaitForSecondCard", "ReadyToPlayCard", "FinishHim"),
                T("FinishHim", "CardPlayed", "WaitForBattleOver"),
                T("WaitForSecondCard", "GiveDungeonRewards", "GiveDungeonRewards"),
                T("FinishHim", "GiveDungeonRewards", "GiveDungeonRewards"),
                T("WaitForBattleOver", "GiveDungeonRewards", "GiveDungeonRewards"),
                T("GiveDungeonRewards", "TapToContinue", "Outro"),
            },
            // The second battle (its own dungeon only): the hero ready to play, a faster card asked
            // for, the fight finished, its rewards, and the completion screen's tap to the outro,
            // whose OK takes the player back to the map.
            [typeof(SecondDungeonA)] = new[]
            {
                T("Inactive", "ReadyToPlayCard", "DragFirstCard"),
                T("DragFirstCard", "CardPlayed", "WaitForFirstCard"),
                T("WaitForFirstCard", "ReadyToPlayCard", "AfterFirstCard"),
                T("AfterFirstCard", "CardPlayed", "WaitForBattleOver"),
                T("WaitForFirstCard", "GiveDungeonRewards", "WaitForBattleOver"),
                T("AfterFirstCard", "GiveDungeonRewards", "WaitForBattleOver"),
                T("WaitForBattleOver", "GiveDungeonRewards", "WaitForBattleOver"),
                T("WaitForBattleOver", "TapToContinue", "Outro"),
                T("Outro", "FrontEnd", "Finished"),
            },
            // The forest's battle (its own dungeon only): the round begins with the conversation,
            // the guided card tapped as asked, then dragged; the taunting goblin misses, the other one
            // taunts, the fight is finished, and the outro's conversation takes the player back.
            [typeof(SecondDungeonB)] = new[]
            {
                T("Inactive", "BeginFight", "PreIntro"),
                T("PreIntro", "OK", "Intro"),
                T("Intro", "TapCard", "DragFirstCard"),
                T("DragFirstCard", "CardPlayed", "WaitForFirstCard"),
                T("WaitForFirstCard", "ReadyToPlayCard", "EnemyMissed"),
                T("EnemyMissed", "CardPlayed", "WaitForBattleOver"),
                T("WaitForFirstCard", "GiveDungeonRewards", "WaitForBattleOver"),
                T("EnemyMissed", "GiveDungeonRewards", "WaitForBattleOver"),
                T("WaitForBattleOver", "GiveDungeonRewards", "WaitForBattleOver"),
                T("WaitForBattleOver", "TapToContinue", "Outro"),
                T("Outro", "FrontEnd", "Finished"),
            },
            // The first battle after Bree is hired (whichever dungeon): the first round waited for,
            // Bree's and the elements' conversations, the card strong against the enemy dragged, and
            // the next card played ends the step.
            [typeof(ElementsIntro)] = new[]
            {
                T("Inactive", "OnDungeonLoaded", "WaitForFirstRound"),
                T("WaitForFirstRound", "BeginFight", "BreeIntro"),
                T("BreeIntro", "OK", "Intro"),
                T("Intro", "OK", "DragCard"),
                T("DragCard", "CardPlayed", "WaitForCard"),
                T("WaitForCard", "ReadyToPlayCard", "Outro"),
                T("Outro", "CardPlayed", "Finished"),
            },
            // A location's dungeon screen opened where elite is open: the elite tab with its
            // message, whose OK ends the step (without a message, at once).
            [typeof(OnboardingElite)] = new[]
            {
                T("Inactive", "Activate", "Active"),
                T("Active", "OK", "Finished"),
                T("Active", "Deactivate", "Finished"),
            },
            // The lock holds from the step's unlock (active on the map) until its quest is done.
            [typeof(LockDungeonUntilQuestComplete)] = new[]
            {
                T("Inactive", "Map", "Active"),
                T("Inactive", "Deactivate", "Finished"),
                T("Active", "Deactivate", "Finished"),
            },
            // The map (once the first battle is done), the camera's flight (OK), the conversation
            // (OK), the quest screen opened at the prompt, and a quest's details.
            [typeof(MapIntro)] = new[]
            {
                T("Inactive", "Map", "PreIntro"),
                T("PreIntro", "OK", "Intro"),
                T("Intro", "OK", "PromptQuest"),
                T("PromptQuest", "QuestScreen", "QuestScreen"),
                T("QuestScreen", "QuestDetails", "Finished"),
            },
            // The tavern pointed at once the player has fame (the god ray, the conversation, the
            // tavern opened, its hire screen opened), the hire ends it.
            [typeof(HireBree)] = new[]
            {
                T("Inactive", "ObjectiveOpenTavernScreen", "PulseTavern"),
                T("Inactive", "BreeInParty", "Finished"),
                T("PulseTavern", "OK", "Intro"),
                T("Intro", "OK", "ShowTavern"),
                T("ShowTavern", "OK", "PulseHeroHire"),
                T("PulseHeroHire", "OK", "IntroHeroHire"),
                T("IntroHeroHire", "OK", "ShowHeroHire"),
                T("ShowHeroHire", "HireHero", "Finished"),
            },
            // The hire screen asked for while its quest is active, then the hire.
            [typeof(HireBrom)] = new[]
            {
                T("Inactive", "ObjectiveOpenTavernScreen", "HireHero"),
                T("HireHero", "HireHero", "Finished"),
            },
            // The card shop opened, the pack bought and laid out, a card turned, the opening closed.
            [typeof(BuyCardsBree)] = BuyCardsMachine(),
            [typeof(BuyCardsBrom)] = BuyCardsMachine(),
            // The quest's prompt points at the shop first.
            [typeof(BuyCardsMonty)] = BuyCardsMachine(T("Inactive", "ObjectiveOpenCardShop", "Intro"), T("Intro", "CardShop", "CardShop")),
            // Card management opened, the deck editor, a card swapped in, back to the heroes.
            [typeof(EquipCardsBree)] = new[]
            {
                T("Inactive", "OpenCardManagement", "CardManagement"),
                T("CardManagement", "Deck", "Deck"),
                T("Deck", "EditedDeck", "EditedDeck"),
                T("EditedDeck", "ChooseHero", "Finished"),
            },
            // The quest's prompt points at card management; the swap, the outro's message.
            [typeof(EquipCards)] = new[]
            {
                T("Inactive", "ObjectiveOpenCardManagement", "Intro"),
                T("Intro", "OpenCardManagement", "CardManagement"),
                T("CardManagement", "Deck", "Deck"),
                T("Deck", "EditedDeck", "EditedDeck"),
                T("EditedDeck", "Outro", "Outro"),
                T("Outro", "Finished", "Finished"),
            },
            // The dungeon's rewards (the feeders) or the map once it is won, card management
            // opened, its conversation, the upgrade's quest done, back to the heroes.
            [typeof(UpgradeCard)] = new[]
            {
                T("Inactive", "GiveDungeonRewards", "GetFeeders"),
                T("GetFeeders", "Map", "Intro"),
                T("Inactive", "Map", "Intro"),
                T("Intro", "OpenCardManagement", "CardManagementIntro"),
                T("CardManagementIntro", "OK", "CardManagement"),
                T("CardManagement", "QuestComplete", "Outro"),
                T("Outro", "Finished", "Finished"),
            },
            // The map (its progress shown first), the message's card management, a pack bought.
            [typeof(CardManagementIntro)] = new[]
            {
                T("Inactive", "Map", "DeckSizeIncrease"),
                T("DeckSizeIncrease", "CardManagementMessage", "CardManagementMessage"),
                T("CardManagementMessage", "OpenCardManagement", "CardManagement"),
                T("CardManagement", "PackOpened", "BoughtPack"),
            },
            // The quest's prompt opens the heroes, the party screen, the ability unlocked.
            [typeof(UnlockTrait)] = new[]
            {
                T("Inactive", "ObjectiveOpenPartyScreen", "Intro"),
                T("Intro", "OpenPartyScreen", "Unlock"),
                T("Unlock", "UnlockAbility", "Finished"),
            },
            // The map shows the heroes now for hire; a hire ends it.
            [typeof(UnlockArchetypes)] = new[]
            {
                T("Inactive", "Map", "Map"),
                T("Map", "HireHero", "NewHeroPicked"),
            },
            // The quest screen closed leads to the campaign's building (the campaign opens), its
            // view to the first location, whose dungeon screen ends the step.
            [typeof(CampaignIntro)] = new[]
            {
                T("Inactive", "CloseQuestScreen", "WorldMap"),
                T("WorldMap", "CampaignMap", "CampaignMap"),
                T("CampaignMap", "WorldMap", "WorldMap"),
                T("CampaignMap", "OpenDungeonScreen", "Finished"),
            },
            // The quest screen closed (its rewards collected unlocked the step) puts it in rating
            // mode; the map then ends it, with the rating prompt once the prologue is over.
            [typeof(BreeToKnollsWood)] = new[]
            {
                T("Inactive", "CloseQuestScreen", "Active"),
                T("Active", "Map", "Finished"),
            },
            // The feature intros. A quest's rewards collected: the map points at the quests, the quest
            // screen, its rewards shown, and closed.
            [typeof(CollectQuestRewards)] = new[]
            {
                T("Inactive", "Map", "Intro"),
                T("Intro", "QuestScreen", "QuestScreen"),
                T("QuestScreen", "QuestRewards", "QuestRewards"),
                T("QuestRewards", "CloseQuestRewards", "Finished"),
            },
            // The map shows the calendar's tease; its claim button (OnClickedOk) ends the step.
            [typeof(OnboardingCalendarIntro)] = new[]
            {
                T("Inactive", "Map", "Active"),
                T("Active", "Deactivate", "Finished"),
            },
            // The map's conversation (its second line), the board pointed at and tapped, opened once
            // pulled, its first bounty tapped, the team sent, and the bounty's collection.
            [typeof(BountyIntro)] = new[]
            {
                T("Inactive", "Map", "BountyBoardIntro"),
                T("BountyBoardIntro", "OK", "PulseBountyBoard"),
                T("PulseBountyBoard", "BountyOnboarding", "OpenBountyBoard"),
                T("OpenBountyBoard", "OK", "PulseBountyCard"),
                T("PulseBountyCard", "BountyCardClicked", "Team"),
                T("Team", "Dispatch", "TheJoke"),
                T("TheJoke", "CollectBounty", "Finished"),
            },
            // The evolution's introduction on the map (or a closed quest screen), its rewards collected.
            [typeof(NewEvoOnboarding1)] = new[]
            {
                T("Inactive", "Map", "Intro"),
                T("Inactive", "CloseQuestScreen", "Intro"),
                T("Intro", "Deactivate", "Finished"),
            },
            // The first step's rewards dismissed (or the map): the Apothecary pointed at; the
            // conversation's OK opens it on the card, and the next conversation's OK ends the step.
            [typeof(NewEvoOnboarding2)] = new[]
            {
                T("Inactive", "EvoSecondStep", "EvoSecondStep"),
                T("Inactive", "Map", "EvoSecondStep"),
                T("EvoSecondStep", "OK", "GoToApothecary"),
                T("GoToApothecary", "OK", "Finished"),
            },
            // The second step's rewards dismissed (or the map): the conversation, the evolve button,
            // the conversation after the evolution.
            [typeof(NewEvoOnboarding3)] = new[]
            {
                T("Inactive", "EvoThirdStep", "EvoThirdStep"),
                T("Inactive", "Map", "EvoThirdStep"),
                T("EvoThirdStep", "OK", "Evolve"),
                T("Evolve", "OK", "CardEvolved"),
                T("CardEvolved", "OK", "Finished"),
            },
            // The map: the conversation, then the merge explanation that fits the newest legendary.
            [typeof(LegendaryIntro)] = new[]
            {
                T("Inactive", "Map", "Intro"),
                T("Intro", "SRLowLevel", "SRLowLevel"),
                T("Intro", "SREquipped", "SREquipped"),
                T("Intro", "CanMerge", "CanMerge"),
                T("*", "Finish", "Finished"),
            },
            // Cards revealed: the fragments' message over them, its OK.
            [typeof(FragmentsIntro1)] = new[]
            {
                T("Inactive", "AllCardsRevealed", "Intro"),
                T("Intro", "Finish", "Finished"),
            },
            // The first fragments step's OK: the shop, its fragment prices, the message's OK.
            [typeof(FragmentsIntro2)] = new[]
            {
                T("Inactive", "FragmentsIntro2", "ShopOpen"),
                T("ShopOpen", "SwitchPrice", "PriceSwitch"),
                T("PriceSwitch", "Finish", "Finished"),
            },
            // The second step's rewards dismissed: the pack bought with fragments, its cards
            // revealed, the message's OK.
            [typeof(FragmentsIntro3)] = new[]
            {
                T("Inactive", "FragmentsIntro3", "SilverPackActive"),
                T("SilverPackActive", "PackOpened", "BoughtPack"),
                T("BoughtPack", "AllCardsRevealed", "AllCardsRevealed"),
                T("AllCardsRevealed", "Finish", "Finished"),
            },
            // A pack's bonus rewards shown; the card opening closed.
            [typeof(ShopRewards)] = new[]
            {
                T("Inactive", "ShopRewards", "Active"),
                T("Active", "CardOpeningUIClosed", "Finished"),
            },
            // The arena opened (its ActivateEvent): the message and its OK.
            [typeof(OnboardingModal)] = new[]
            {
                T("Inactive", "Activate", "Active"),
                T("Active", "OK", "Finished"),
                T("Active", "Deactivate", "Finished"),
            },
        };

        /// <summary>A pack step's machine: the card shop opened, the pack bought and laid out, a card turned, the opening closed.</summary>
        static StateMachine.Transition[] BuyCardsMachine(params StateMachine.Transition[] prompt)
        {
            return new List<StateMachine.Transition>(prompt)
            {
                T("Inactive", "CardShop", "CardShop"),
                T("CardShop", "PackOpened", "BoughtPack"),
                T("BoughtPack", "ActionCardOpened", "PackOpened"),
                T("BoughtPack", "CardOpeningUIClosed", "Finished"),
                T("PackOpened", "CardOpeningUIClosed", "Finished"),
            }.ToArray();
        }

        /// <summary>The manager's narrators, windows and highlight; the steps' prefabs once the config resources are loaded.</summary>
        public static void Startup(OnboardingManager manager)
        {
            Scenes.PrefabValues(manager);
            // No art: each narrator's portrait, small icon and banner are blank.
            manager.NarratorIcon = new Sprite[4];
            manager.NarratorIconSmall = new Sprite[4];
            manager.NarratorBanner = new Sprite[4];
            manager.ConversationUIPrefab = Conversation();
            manager.HighlightPrefab = Prefab("OnboardingHighlight", typeof(Image));
            OnboardingMessageUI message = Message();
            GameObject effect = Prefab("OnboardingEffect", typeof(Transform));
            PlayerLoop.RunOnMainThread(() =>
            {
                foreach (MonoBehaviour resource in ConfigResourceManager.Instance.resources)
                {
                    if (resource is OnboardingStep step)
                    {
                        Step(step, message, effect);
                    }
                }
            });
        }

        /// <summary>
        /// The progress popups the guide waits on (fame, a hero hired or levelled, heroes unlocked, a
        /// new place): each shows itself on "Activate" and its OK button closes it.
        /// </summary>
        public static void ProgressPopups(ProgressEvents events)
        {
            events.fameLevelPrefab = Popup("FameLevelPopup", typeof(ProgressEventUI));
            events.hireHeroPrefab = Popup("HireHeroPopup", typeof(ProgressEventHireHero));
            events.archetypeLevelPrefab = Popup("ArchetypeLevelPopup", typeof(ProgressEventUI));
            events.newArchetypesUnlockedPrefab = Popup("NewArchetypesPopup", typeof(ProgressEventUI));
            events.locationPrefab = Popup("LocationPopup", typeof(ProgressEventUI));
        }

        static GameObject Popup(string name, Type type)
        {
            GameObject popup = Prefab(name, typeof(StateMachine), type);
            StateMachine machine = popup.GetComponent<StateMachine>();
            machine.transitions = new List<StateMachine.Transition> { T("Inactive", "Activate", "Active"), T("Active", "Deactivate", "Inactive") };
            UnityEditor.Events.UnityEventTools.AddStringPersistentListener(Add<Button>(popup, "OkButton").onClick, machine.SendEvent, "Deactivate");
            return popup;
        }

        /// <summary>A step's prefab: its machine, the message box of its messages, its effects.</summary>
        static void Step(OnboardingStep step, OnboardingMessageUI message, GameObject effect)
        {
            StateMachine machine = step.gameObject.AddComponent<StateMachine>();
            if (machines.TryGetValue(step.GetType(), out StateMachine.Transition[] transitions))
            {
                machine.transitions = new List<StateMachine.Transition>(transitions);
            }
            foreach (OnboardingStep.OnboardingMessage m in step.Messages)
            {
                m.UIPrefab = message;
            }
            switch (step)
            {
                case ElementalFirstDungeon first:
                    first.amethystIntroBackground = effect;
                    break;
                case CampaignIntro campaign:
                    campaign.GodRayPrefab = effect;
                    break;
                case ElementsIntro elements:
                    elements.ElementsIntroUIPrefab = Prefab("ElementsIntroUI", typeof(Image));
                    break;
                case SecondDungeonB forest:
                    forest.tauntPrefab = Prefab("OnboardingTaunt", typeof(Taunt));
                    // The taunting goblin's blows always miss: accuracy down by 100%.
                    AccuracyModifier miss = Prefab("OnboardingForceMiss", typeof(AccuracyModifier)).GetComponent<AccuracyModifier>();
                    miss.Mode = AccuracyModifier.EMode.Descrease;
                    miss.LevelUpData.baseValue = 100;
                    forest.forceMissEffect = miss.gameObject;
                    break;
                case HireBree hire:
                    hire.GodRayPrefab = effect;
                    break;
                case BountyIntro bounty:
                    bounty.GodRayPrefab = effect;
                    break;
                case NewEvoOnboarding2 evo2:
                    evo2.GodRayPrefab = effect;
                    evo2.evoStep1Prefab = ConfigResourceManager.Instance.GetResource<OnboardingStep>("onboarding_new_evo_1").gameObject;
                    break;
                case NewEvoOnboarding3 evo3:
                    evo3.evoStep1Prefab = ConfigResourceManager.Instance.GetResource<OnboardingStep>("onboarding_new_evo_1").gameObject;
                    break;
                case FragmentsIntro2 fragments2:
                    fragments2.rewardsPopUpPrefab = QuestScreens.RewardsPrefab("FragmentsRewards");
                    break;
            }
        }

        /// <summary>
        /// The map's tutorial screens: the evolution's introduction (its panel, the rewards its first
        /// step gives, previewed, the collect button) and the rewards window each evolution step shows.
        /// </summary>
        public static void MapScreens(GameObject parent)
        {
            EvoOnboardingUI evo = Add<EvoOnboardingUI>(parent, "EvoOnboardingUI",
                T("Inactive", "Activate", "Onboarding"), T("*", "ShowRewardPopUp", "RewardPopUp"), T("*", "Deactivate", "Inactive"));
            evo.rewardsPreview = Child(evo.gameObject, "RewardsPreview");
            evo.rewardsPreview.AddComponent<RewardCollection>();
            evo.rewardsPopUpPrefab = QuestScreens.RewardsPrefab("EvoRewards");
            string[] steps = { "onboarding_new_evo_1", "onboarding_new_evo_2", "onboarding_new_evo_3" };
            evo.evoSteps = new List<OnboardingStep>(Array.ConvertAll(steps, id => ConfigResourceManager.Instance.GetResource<OnboardingStep>(id)));
            evo.evoStep1Prefab = evo.evoSteps[0].gameObject;
        }

        /// <summary>The map camera's views of the map's introduction: from the clouds down to the campaign.</summary>
        public static void MapViews(WorldMap world)
        {
            foreach (string view in new[] { "InTheClouds", "MapIntro" })
            {
                BoxCollider bounds = Child(world.gameObject, view + "Bounds").AddComponent<BoxCollider>();
                bounds.size = new Vector3(200f, 50f, 200f);
                world.TouchCamera.CameraOverrides[view] = new TouchCamera.OverrideData { CameraBounds = bounds, Rotation = Quaternion.identity };
            }
            world.TouchCamera.CameraOverrides["InTheClouds"].CameraOffset = new Vector3(0f, 60f, -20f);
            world.TouchCamera.CameraOverrides["MapIntro"].CameraOffset = new Vector3(0f, 20f, -10f);
            world.TouchCamera.CameraOverrides["MapIntro"].Time = 1f;
        }

        /// <summary>The conversation window: a speaker on each side, the "next" button, and a tap anywhere that shows the next line.</summary>
        static GameObject Conversation()
        {
            ConversationUI conversation = Layout.Prefab<ConversationUI>("ConversationUI");
            conversation.ActorUI = new[] { Actor(conversation.gameObject, "Left"), Actor(conversation.gameObject, "Right") };
            UnityEditor.Events.UnityEventTools.AddPersistentListener(Add<Button>(conversation.gameObject, "TapAnywhere").onClick, conversation.ShowNextItem);
            conversation.NextButton = Child(conversation.gameObject, "NextButton");
            conversation.NextButton.AddComponent<UIShowHide>();
            UnityEditor.Events.UnityEventTools.AddPersistentListener(conversation.NextButton.AddComponent<Button>().onClick, conversation.Close);
            return conversation.gameObject;
        }

        static ConversationUI.Actor Actor(GameObject parent, string side)
        {
            GameObject container = Child(parent, side);
            GameObject character = Child(container, "Character");
            character.AddComponent<UIShowHide>();
            Image icon = Add<Image>(character, "Icon");
            icon.gameObject.AddComponent<UIDesaturate>();
            UIShowHide bubble = Add<UIShowHide>(container, "Bubble");
            Add<Image>(bubble.gameObject, "Image");
            return new ConversationUI.Actor
            {
                Container = (RectTransform)container.transform,
                NarratorIcon = icon,
                NarratorBanner = Add<Image>(container, "Banner"),
                NarratorName = Add<Text>(bubble.gameObject, "Name"),
                MessageBody = Add<Text>(bubble.gameObject, "Body"),
                Bubble = bubble,
            };
        }

        /// <summary>A step's message box: the narrator, the text, the dimmer and the OK button.</summary>
        static OnboardingMessageUI Message()
        {
            return Layout.Prefab<OnboardingMessageUI>("OnboardingMessage");
        }
    }
}
