/*
 * Runs the tutorial's feature intros on a booted game backed by a simulated server, in three boots
 * where each starts where the one before stopped. Boot seeds the server's player state: every
 * onboarding step from the data file except the intros not yet reached, one active quest, fame
 * level 2 and a hired archer, plus any per-boot changes. The test then taps UI controls and waits
 * on game.RunUntil, which polls a condition up to a timeout and reports whether it held. It checks
 * both the client's step objects (State, Child, Talk come from OnboardingTests) and the server's
 * completed list read by Steps.
 */
extern alias game;
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Onboarding;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.OnboardingTests;

namespace Game.Tests
{
    /// <summary>
    /// The guided tutorial's feature intros, in the graph's order, from a new player whose card
    /// management intro is done: a quest's rewards collected, the calendar, the bounty board, the
    /// evolution, the legendaries, the fragments, the shop's rewards, the arena and the end.
    /// </summary>
    public class OnboardingIntrosTests
    {
        /// <summary>
        /// Step ids used in more than one place; steps checked only once are written inline.
        /// </summary>
        const string Collect = "onboarding_collect_quest_rewards", Calendar = "onboarding_calendar_intro", Bounty = "onboarding_bounty_intro",
            Legendary = "onboarding_legendary_intro", Fragments1 = "onboarding_fragments_intro_1", Fragments2 = "onboarding_fragments_intro_2",
            Fragments3 = "onboarding_fragments_intro_3", ShopRewards = "onboarding_shop_rewards", Arena = "onboarding_arena_modal", Evo1 = "onboarding_new_evo_1", Evo2 = "onboarding_new_evo_2", Evo3 = "onboarding_new_evo_3";

        /// <summary>
        /// The intro steps in graph order; Boot treats any of these not passed in as not yet done,
        /// so Intros.Take(n) starts a boot at the (n+1)th step.
        /// </summary>
        static readonly string[] Intros =
        {
            Collect, "onboarding_bree_to_knolls_wood", "onboarding_fame_intro", Calendar, Bounty, Evo1, Evo2, Evo3, Legendary,
            "onboarding_first_legendary_reward", Fragments1, Fragments2, Fragments3, ShopRewards, Arena, "onboarding_tutorial_complete",
        };

        /// <summary>
        /// When the wait is only a pause, RunUntil(() =&gt; false, t) is used: the condition never
        /// holds, so it just runs the game for t seconds.
        /// </summary>
        [Fact]
        public void TheFeatureIntrosRunInTheGraphsOrderEachCompletedByItsTap()
        {
            // No intro is done and there are no extra changes (Boot invokes change with ?.), so
            // the first intro, Collect, is the one that starts.
            using (GameHost game = Boot(new string[0], null))
            {
                // A quest's rewards collected: the map points at the quests, the rewards' message, closed.
                Assert.True(game.RunUntil(() => State(Collect) == "Intro", 5f));
                Assert.Equal("A quest is done! Tap the quests button to collect its reward.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                // The quests side button's Button sits on its own object here, so GetComponent
                // suffices.
                FrontEnd.Instance.missionsSideButton.GetComponent<Button>().onClick.Invoke();
                Assert.True(game.RunUntil(() => State(Collect) == "QuestScreen" && QuestUI.Instance.SM.CurrentState == "QuestList", 5f));
                // A short pause so the quest list's buttons exist before they are searched.
                game.RunUntil(() => false, 0.3f);
                // Single fails unless exactly one button in the list carries a quest; Boot seeds
                // quest_upgrade_card as the only active quest.
                QuestUI.Instance.questList.GetComponentsInChildren<QuestButton>().Single(x => x.Quest != null).button.onClick.Invoke();
                Assert.True(game.RunUntil(() => State(Collect) == "QuestRewards", 5f));
                Assert.Equal("Quests reward you well. Tap to continue.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                QuestUI.Instance.rewardsReceivedUI.tapToContinue.onClick.Invoke();
                // The step counts as done only when both its client object is gone and the server
                // lists it.
                Assert.True(game.RunUntil(() => Child(Collect) == null && Steps(game.Server).Contains(Collect), 5f));

                // Back on the map past the prologue (the calendar closed), the prologue's end unlocks the calendar's tease, which the next map (closed again) starts.
                QuestUI.Instance.backButton.onClick.Invoke();
                // The quest screen must be fully closed before the calendar side button is tapped.
                Assert.True(game.RunUntil(() => QuestUI.Instance.SM.CurrentState == "Inactive", 5f));
                // Two rounds of opening and closing the calendar; each round waits for
                // bree_to_knolls_wood on the server, so the second round's wait is already
                // satisfied once the first has passed.
                for (int map = 0; map < 2; map++)
                {
                    FrontEnd.Instance.calendarLoginSideButton.GetComponentInChildren<Button>(true).onClick.Invoke();
                    Assert.True(game.RunUntil(() => DailyLoginUI.Instance.IsActive(), 5f));
                    DailyLoginUI.Instance.Deactivate();
                    Assert.True(game.RunUntil(() => Steps(game.Server).Contains("onboarding_bree_to_knolls_wood"), 5f));
                }
                // After the second close the calendar's step is active and the DailyLoginUI sits
                // in its Onboarding state, with the onboarding window shown.
                Assert.True(game.RunUntil(() => State(Calendar) == "Active" && DailyLoginUI.Instance.SM.CurrentState == "Onboarding", 5f));
                Assert.True(DailyLoginUI.Instance.onboardingWindow.activeInHierarchy);
                DailyLoginUI.Instance.onboardingClaimNowButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => Child(Calendar) == null && Steps(game.Server).Contains(Calendar), 5f));
                // Claiming returns the calendar to its normal Active state while it stays open.
                Assert.Equal("Active", DailyLoginUI.Instance.SM.CurrentState);

                // The calendar closed: the bounty board's conversation.
                DailyLoginUI.Instance.Deactivate();
                // Closing the calendar is what lets the bounty board's conversation begin.
                Assert.True(game.RunUntil(() => State(Bounty) == "BountyBoardIntro" && OnboardingManager.Instance.ActiveConversation != null, 5f));
                Assert.Equal("Folk pin bounties on the tavern's board: beasts to hunt, roads to clear.", Line(game));
                Talk(game);
                Assert.Equal("PulseBountyBoard", State(Bounty));
                // The bounty board is one of the tavern's sub-locations, so it is searched in
                // tavernSubLocations rather than mapLocations.
                PathedMapLocation board = WorldMap.Instance.tavernSubLocations.Find(x => x.location == FrontEnd.MapLocation.Bounty);
                Assert.NotNull(board.GetComponent<UIPulse>());
                // The board is reached through the tavern: the tavern is tapped first, then, after
                // a pause, the board.
                MapTests.Tap(FrontEnd.MapLocation.Tavern);
                game.RunUntil(() => false, 0.3f);
                MapTests.Tap(FrontEnd.MapLocation.Bounty);
                Assert.True(game.RunUntil(() => State(Bounty) == "PulseBountyCard" && BountiesUI.Instance.IsOpen, 5f));
                // The board's back button stays hidden for the whole step and only reappears once
                // the bounty is collected.
                Assert.False(BountiesUI.Instance.BackButton.gameObject.activeSelf);
                Assert.Equal("Tap a bounty to choose who goes.", Line(game));
                Talk(game);
                BountiesUI.Instance.GetFirstBountyCard().GetComponent<Button>().onClick.Invoke();
                Assert.True(game.RunUntil(() => State(Bounty) == "Team" && FrontEnd.Instance.teamOrderWindow.IsOpen(), 5f));
                Talk(game);
                // The archer is the hero Boot added, so it is the one in the team window's
                // collection.
                TapHero(game, "hero_archer");
                BountiesUI.Instance.DispatchButton.onClick.Invoke();
                // The server already holds the step as done at TheJoke, while its client object
                // lives on until the bounty is collected.
                Assert.True(game.RunUntil(() => State(Bounty) == "TheJoke" && Steps(game.Server).Contains(Bounty), 5f));
                Talk(game);
                // The tutorial's bounty is back at once: its collection ends the step and opens the board's way out.
                BountyButton sent = null;
                // Polls for the first bounty whose collect button is shown, keeping it in sent
                // through the lambda's assignment.
                Assert.True(game.RunUntil(() => (sent = BountiesUI.Instance.BountyList.GetComponentsInChildren<BountyButton>().FirstOrDefault(x => x.CollectButton.gameObject.activeSelf)) != null, 5f));
                Assert.Equal("Wolves at the Mill", sent.Title.text);
                int gold = Session.Instance.Player.Gold;
                sent.CollectButton.onClick.Invoke();
                // Collecting ends the step and shows the back button; the player's gold rises by
                // exactly 150 from its value just before the tap.
                Assert.True(game.RunUntil(() => Child(Bounty) == null && BountiesUI.Instance.BackButton.gameObject.activeSelf && Session.Instance.Player.Gold == gold + 150, 5f));
                Assert.Empty(game.Errors);
            }

            // The next start, back from the bounty: the evolution's rewards collected, the Apothecary opened on the card, the card evolved.
            using (GameHost game = Boot(Intros.Take(5).ToArray(), (server, s) =>
            {
                // The daily login's reward is turned off in the seeded state, unlike the first
                // boot, where the calendar was part of the steps.
                s["dailyLogin"]["canCollectReward"] = false;
                // A Cleave levelled to its top, and the embers its evolution takes.
                Battles.AddCard(server, "card_knight_cleave", "c9", 9);
                s["craftingMaterials"] = new JObject { ["material_ember"] = 4 };
            }))
            {
                Assert.True(game.RunUntil(() => State(Evo1) == "Intro" && EvoOnboardingUI.Instance.onboardingPanel.activeInHierarchy, 5f));
                Assert.Equal("You can evolve cards now! Here are a few to start with.", EvoOnboardingUI.Instance.text2.text);
                EvoOnboardingUI.Instance.collectRewardsButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => Child(Evo1) == null && EvoOnboardingUI.Instance.SM.CurrentState == "RewardPopUp", 5f));
                // The seeded Cleave plus the twin from the rewards make 2, and the server's state
                // must agree; it is read under its SyncRoot lock, as Steps does.
                Assert.Equal(2, Session.Instance.Player.Collection.Count(x => x.Id == "card_knight_cleave"));
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal(2, game.Server.PlayerState["cards"].Count(x => (string)x["configId"] == "card_knight_cleave"));
                }
                EvoOnboardingUI.Instance.GetComponentInChildren<RewardsReceivedUI>().tapToContinue.onClick.Invoke();
                // Tapping through the reward popup is what starts the second evolution step.
                Assert.True(game.RunUntil(() => State(Evo2) == "EvoSecondStep", 5f));
                Assert.Equal("The Apothecary can make a card stronger for good. Let us pay her a visit.", Line(game));
                MapLocation apothecary = WorldMap.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Apothecary);
                Assert.NotNull(apothecary.GetComponent<UIPulse>());
                Talk(game);
                // Finishing the conversation takes the game to the Apothecary, with EvolutionUI in
                // its Details state for the card.
                Assert.True(game.RunUntil(() => State(Evo2) == "GoToApothecary" && EvolutionUI.Instance.SM.CurrentState == "Details", 5f));
                Assert.Equal("Here is your new Cleave, with its twin to feed it.", Line(game));
                Talk(game);
                Assert.True(game.RunUntil(() => Child(Evo2) == null && EvoOnboardingUI.Instance.SM.CurrentState == "RewardPopUp", 5f));
                EvoOnboardingUI.Instance.GetComponentInChildren<RewardsReceivedUI>().tapToContinue.onClick.Invoke();
                Assert.True(game.RunUntil(() => State(Evo3) == "EvoThirdStep", 5f));
                Assert.Equal("Tap Evolve: the twin and a few embers go into the brew.", Line(game));
                Talk(game);
                Assert.True(game.RunUntil(() => State(Evo3) == "Evolve", 5f));
                Assert.NotNull(EvolutionUI.Instance.evolveButton.GetComponent<UIPulse>());
                EvolutionUI.Instance.evolveButton.onClick.Invoke();
                // Success is read from the card itself: the c9 copy's evolution level goes from 0
                // to 1.
                Assert.True(game.RunUntil(() => State(Evo3) == "CardEvolved" && Session.Instance.Player.Collection.Single(x => x.PersistenceId == "c9").EvolutionLevel == 1, 5f));
                Assert.Equal("Your Cleave has evolved! Evolve your cards as you find their twins.", Line(game));
                Talk(game);
                Assert.True(game.RunUntil(() => Child(Evo3) == null && EvoOnboardingUI.Instance.SM.CurrentState == "RewardPopUp" && Steps(game.Server).Contains(Evo3), 5f));
                EvoOnboardingUI.Instance.GetComponentInChildren<RewardsReceivedUI>().tapToContinue.onClick.Invoke();
                // Dismissing the last reward popup closes the evolution onboarding UI.
                Assert.True(game.RunUntil(() => EvoOnboardingUI.Instance.SM.CurrentState == "Inactive", 5f));
                // Within this boot the legendary intro does not start; the third boot begins
                // there.
                Assert.Equal("Inactive", State(Legendary));
                Assert.Empty(game.Errors);
            }

            // The next start: the legendaries, the fragments in the shop, the shop's rewards, the arena and the end.
            using (GameHost game = Boot(Intros.Take(8).ToArray(), (server, s) =>
            {
                // As in the second boot, the daily login's reward is turned off in the seeded
                // state.
                s["dailyLogin"]["canCollectReward"] = false;
                // The arena's tournament under way.
                s["pit"]["currentEvent"] = "arena_event_1";
                s["pit"]["secondsToCurrentEventEnd"] = 604800;
                // Gems for a pack and the shop's legendary.
                s["gems"] = 90;
            }))
            {
                // The legendary intro begins on its own after boot, with no tap.
                Assert.True(game.RunUntil(() => State(Legendary) == "Intro", 5f));
                Assert.Equal("Some cards are legendary: the rarest and mightiest of all.", Line(game));
                Talk(game);
                // No legendary yet: the step ends, and the fragments' and the first legendary's steps wait.
                Assert.True(game.RunUntil(() => Child(Legendary) == null && Steps(game.Server).Contains(Legendary), 5f));
                // With no legendary yet, the fragments' first step stays Inactive, and the first
                // legendary reward's step object is active and waiting.
                Assert.Equal("Inactive", State(Fragments1));
                Assert.True(Child("onboarding_first_legendary_reward").gameObject.activeSelf);

                // A pack bought with gems: its cards revealed, the fragments' message over them.
                FrontEnd.Instance.cardShopSideButton.GetComponentInChildren<Button>(true).onClick.Invoke();
                Assert.True(game.RunUntil(() => ShopUI.Instance != null && ShopUI.Instance.itemsList.transform.childCount > 0, 5f));
                // A pause so the shop's pack buttons are ready before the knight's pack is tapped.
                game.RunUntil(() => false, 0.5f);
                Pack().onClick.Invoke();
                OpenPack(game);
                // Opening the gem-bought pack starts Fragments1, and the server marks it done
                // while its message is still on screen.
                Assert.True(game.RunUntil(() => State(Fragments1) == "Intro" && Steps(game.Server).Contains(Fragments1), 5f));
                Assert.Equal("Cards you can't use turn into fragments. Fragments buy packs too!", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                OnboardingManager.Instance.ActiveMessage.OkButton.onClick.Invoke();

                // The shop shows its fragment prices at the pulsing toggle, then gives fragments to try.
                Assert.True(game.RunUntil(() => State(Fragments2) == "ShopOpen" && OnboardingManager.Instance.ActiveMessage != null, 5f));
                // Dismissing the fragments message also closes the card opening.
                Assert.Equal("Inactive", CardOpeningUI.Instance.SM.CurrentState);
                // The shop's back button is disabled while the fragments steps run.
                Assert.False(ShopUI.Instance.backButton.GetComponentInChildren<Button>(true).interactable);
                Assert.NotNull(ShopUI.Instance.fragmentsPricesButton.GetComponent<UIPulse>());
                ShopUI.Instance.fragmentsPricesButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => State(Fragments2) == "PriceSwitch", 5f));
                Assert.Equal("Here are some fragments to try them out.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                // Fragments are noted before the gift so both the gift and the pack's price can be
                // checked against this value.
                int fragments = Session.Instance.Player.Fragments;
                OnboardingManager.Instance.ActiveMessage.OkButton.onClick.Invoke();
                // The OK grants 20 fragments: if the player had F, the count becomes F + 20.
                Assert.True(game.RunUntil(() => Child(Fragments2) == null && Session.Instance.Player.Fragments == fragments + 20, 5f));
                ShopUI.Instance.GetComponentInChildren<RewardsReceivedUI>().tapToContinue.onClick.Invoke();

                // The knight's pack bought with them; its bonus items shown; the shop closed.
                Assert.True(game.RunUntil(() => State(Fragments3) == "SilverPackActive" && OnboardingManager.Instance.ActiveMessage != null, 5f));
                Pack().onClick.Invoke();
                // The knight's pack bought with fragments brings the count back to F, so with the
                // gift of 20 in hand it cost 20 fragments.
                Assert.True(game.RunUntil(() => Session.Instance.Player.Fragments == fragments && CardOpeningUI.Instance != null, 5f));
                OpenPack(game);
                // Revealing every card ends Fragments3 on the server and starts the shop's rewards
                // step at the same time.
                Assert.True(game.RunUntil(() => State(Fragments3) == "AllCardsRevealed" && State(ShopRewards) == "Active" && Steps(game.Server).Contains(Fragments3), 5f));
                Assert.Equal("Packs bring bonus items too: look below your cards.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                // Two tutorial messages can be on screen together here, so the one to dismiss is
                // picked by its text.
                Message("Well spent! Keep your fragments for the packs you want.").OkButton.onClick.Invoke();
                // That single OK ends both steps and closes the shop.
                Assert.True(game.RunUntil(() => Child(Fragments3) == null && Child(ShopRewards) == null && ShopUI.Instance == null, 5f));
                Assert.True(game.RunUntil(() => Steps(game.Server).Contains(ShopRewards), 5f));

                // The arena opened: its message's OK, and the tutorial is over.
                Assert.Equal("Inactive", State(Arena));
                // The arena intro starts only when the King's Arena is tapped on the map.
                MapTests.Tap(FrontEnd.MapLocation.KingsArena);
                Assert.True(game.RunUntil(() => State(Arena) == "Active" && OnboardingManager.Instance.ActiveMessage != null, 10f));
                Assert.Equal("The King's Arena! Beat other players' teams to climb the ranks and win prizes.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                OnboardingManager.Instance.ActiveMessage.OkButton.onClick.Invoke();
                // The arena's OK completes both the arena step and the tutorial's end on the
                // server.
                Assert.True(game.RunUntil(() => Steps(game.Server).Contains(Arena) && Steps(game.Server).Contains("onboarding_tutorial_complete"), 5f));
                // Only the first legendary's reward still waits, for a legendary card.
                Assert.True(game.RunUntil(() => Child(Arena) == null && Child("onboarding_tutorial_complete") == null, 5f));
                // A pause so the finished steps' objects are gone before the remaining steps are
                // listed.
                game.RunUntil(() => false, 0.1f);
                // GetSteps lists the client's remaining step objects: only the first legendary's
                // reward is left.
                Assert.Equal(new[] { "onboarding_first_legendary_reward" }, OnboardingManager.Instance.GetSteps<OnboardingStep>().Select(x => x.Id));

                // A legendary bought in the shop: its reward once the card's rewards are dismissed.
                FrontEnd.Instance.cardShopSideButton.GetComponentInChildren<Button>(true).onClick.Invoke();
                // Waits for the shop to list the Inferno Edge item before tapping it.
                Assert.True(game.RunUntil(() => ShopUI.Instance != null && ShopUI.Instance.itemsList.GetComponentsInChildren<StoreItemUI>().Any(x => x.title.text == "Inferno Edge"), 5f));
                ShopUI.Instance.itemsList.GetComponentsInChildren<StoreItemUI>().First(x => x.title.text == "Inferno Edge").GetComponent<Button>().onClick.Invoke();
                game.RunUntil(() => false, 0.5f);
                // The item's purchase view is spawned under the shop's UI layer, so its buy button
                // is found by that path.
                FrontEnd.Instance.ShopUILayer.Find("StoreItemContent(Clone)/BuyButton").GetComponent<Button>().onClick.Invoke();
                RewardsReceivedUI received = null;
                // Polls for the rewards screen the purchase shows; FindObjectOfType searches the
                // whole scene.
                Assert.True(game.RunUntil(() => (received = UnityEngine.Object.FindObjectOfType<RewardsReceivedUI>()) != null, 5f));
                // Gems are read after the purchase, so the later rise of 20 counts only the step's
                // reward.
                int gems = Session.Instance.Player.Gems;
                Assert.Contains(Session.Instance.Player.Collection, x => x.Id == "card_knight_blaze_ssr" && x.IsLegendary());
                // Tapping the dimmer dismisses the card's rewards, which is what lets the
                // legendary reward step complete.
                received.dimmer.onClick.Invoke();
                Assert.True(game.RunUntil(() => Steps(game.Server).Contains("onboarding_first_legendary_reward") && Session.Instance.Player.Gems == gems + 20, 5f));
                // No step is left on the client once the legendary reward is given.
                Assert.Empty(OnboardingManager.Instance.GetSteps<OnboardingStep>());
                Assert.Empty(game.Errors);
            }
        }

        // ---- the player's taps ----

        /// <summary>A tap on a hero of the team window's collection.</summary>
        static void TapHero(GameHost game, string id)
        {
            // Polls for up to 2 seconds for the collection item whose archetype has this id; the
            // first operand skips items without one, and on a timeout the assertion message names
            // the id.
            HeroCollectionItem hero = null;
            Assert.True(game.RunUntil(() => (hero = FrontEnd.Instance.teamOrderWindow.CollectionList.GetComponentsInChildren<HeroCollectionItem>().FirstOrDefault(x => x.Archetype && x.Archetype.Id == id)) != null, 2f), "no hero " + id);
            // The tap is sent as a pointer click through the event system's IPointerClickHandler
            // rather than through a Button's onClick.
            ExecuteEvents.Execute<IPointerClickHandler>(hero.gameObject, new PointerEventData(EventSystem.current), (h, d) => h.OnPointerClick((PointerEventData)d));
            game.RunUntil(() => false, 0.1f);
        }

        /// <summary>The tutorial's message on screen with this text.</summary>
        static OnboardingMessageUI Message(string text)
        {
            // Unlike the other file's Message, which returns null, this one searches the whole
            // scene and fails through Single unless exactly one message shows this text.
            return UnityEngine.Object.FindObjectsOfType<OnboardingMessageUI>().Single(x => x.MessageBody.text == text);
        }

        /// <summary>The knight's pack in the shop.</summary>
        static Button Pack()
        {
            // First throws if the shop lists no pack with this id.
            return ShopUI.Instance.itemsList.GetComponentsInChildren<ShopPackButton>().First(x => x.Pack.Id == "pack_shop_knight").GetComponent<Button>();
        }

        /// <summary>Taps the bought pack open and each of its cards over.</summary>
        static void OpenPack(GameHost game)
        {
            // Waits for the opening screen in its OpenPack state, keeping it in opening for the
            // taps below.
            CardOpeningUI opening = null;
            Assert.True(game.RunUntil(() => (opening = CardOpeningUI.Instance) != null && opening.SM.CurrentState == "OpenPack", 5f));
            opening.PackScreen.GetComponent<Button>().onClick.Invoke();
            // A pause after the pack is tapped open, so the cards are laid out before they are
            // collected for the reveal loop.
            game.RunUntil(() => false, 0.5f);
            foreach (CardButton card in opening.CardLayout.GetComponentsInChildren<CardButton>())
            {
                // Each card is revealed by a click at its position on RevealHelper, as a player's
                // tap there would, with a pause between cards.
                opening.RevealHelper.OnPointerClick(new PointerEventData(EventSystem.current) { position = card.transform.position });
                game.RunUntil(() => false, 0.5f);
            }
        }

        /// <summary>
        /// Returns the text of the first actor in the active conversation.
        /// </summary>
        static string Line(GameHost game)
        {
            // Waits for a conversation whose first actor shows non-empty text; the wait's result
            // is not checked, so the caller's assertion compares whatever text is read when it
            // ends.
            game.RunUntil(() => OnboardingManager.Instance.ActiveConversation != null && OnboardingManager.Instance.ActiveConversation.ActorUI[0].MessageBody.text != "", 5f);
            return OnboardingManager.Instance.ActiveConversation.ActorUI[0].MessageBody.text;
        }

        // ---- what the game and the server hold ----

        /// <summary>A new player past every step before the intros, the prologue's last quest done and waiting, booted to the map.</summary>
        static GameHost Boot(string[] steps, Action<GameServer.Server, JObject> change)
        {
            // The host's fresh_player.json file is the starting point, before the seeded server
            // state below is applied.
            GameHost game = new GameHost(null, "fresh_player.json");
            try
            {
                // Every change is made inside the server's state callback before the game boots,
                // so the client loads the seeded state.
                Battles.Server(game, s =>
                {
                    // The data file is found by going up five directories from the test's base
                    // directory.
                    string file = System.IO.Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "data", "new_player.json");
                    // Keeps the data file's steps minus the intros not passed in; Except also
                    // drops duplicates. With Take(5), the 11 intros from Evo1 on are removed and
                    // every other step stays done.
                    s["onboardingSteps"] = new JArray(JObject.Parse(System.IO.File.ReadAllText(file))["onboardingSteps"].Values<string>().Except(Intros.Except(steps)));
                    s["missions"]["completedQuests"] = new JArray("quest_win_dungeon", "quest_hire_hero", "quest_buy_pack");
                    // quest_upgrade_card is active rather than completed, with its single
                    // objective at progress 1; the Collect intro's quest screen taps this quest.
                    s["missions"]["quests"] = new JArray(new JObject { ["id"] = "quest_upgrade_card", ["objectives"] = new JArray(new JObject { ["configId"] = "objective_quest_upgrade_card", ["progress"] = 1 }) });
                    s["fameLevel"] = 2;
                    // The archer, with three cards, is the hero the bounty team needs.
                    Battles.AddHero(game.Server, "hero_archer", 0, "card_archer_shot", "card_archer_volley", "card_archer_dodge");
                    // Each boot's changes run last, so they can override any field seeded above.
                    change?.Invoke(game.Server, s);
                });
                // Booting to the map starts the client against the seeded server, with the done
                // steps already applied.
                game.BootToMap();
            }
            catch
            {
                game.Dispose();
                throw;
            }
            return game;
        }

        static string[] Steps(GameServer.Server server)
        {
            // The server's step list is copied to an array under its SyncRoot lock, so callers get
            // a snapshot that later changes don't alter.
            lock (server.SyncRoot)
            {
                return server.PlayerState["onboardingSteps"].Values<string>().ToArray();
            }
        }
    }
}
