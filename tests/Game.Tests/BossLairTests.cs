/*
 * Drives the boss lair end to end through its screens against the host's server. Most tests first
 * edit the server's seeded player state with Server, boot to the map and tap the lair open; then
 * they press buttons and play cards, and assert on the UI, the managers, and the server's stored
 * state and received packets. The helpers at the bottom find screens under BossLairUI and read
 * their private fields by reflection, so the tests depend on field and object names. Reads of the
 * server's state or packets are taken under its SyncRoot lock. The extern alias lets the battle's
 * Game class be named BattleGame without clashing with the Game namespace.
 */
extern alias game;
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using BattleGame = game::Game;
using static Game.Tests.Battles;

namespace Game.Tests
{
    /// <summary>
    /// The Boss Lair, from the map: the lair is tapped, the boss's details read, heroes sent into
    /// the fight (by hand, on auto-battle, with a guildmate's hero), its minions hunted while it
    /// rests, keys, pushes, a second wind and its card offer bought with gems, its leaderboards
    /// paged and its milestone rewards collected.
    /// </summary>
    public class BossLairTests
    {
        [Fact]
        public void TheLairShowsTheBossWithItsElementAuraPassivesAndWeaknessCard()
        {
            using (GameHost game = new GameHost())
            {
                // Stored lair level 4 should show on the panel as level 5 with 160 HP, twice the
                // 80 the boss has at stored level 0 in the hand-fought test.
                Server(game, s => s["bossLair"]["bossLevel"] = 4);
                game.BootToMap();
                OpenLair(game);
                Assert.Equal("LandingScreen", BossLairUI.SM.CurrentState);
                BossLairBossDetailsPanel details = UnityEngine.Object.FindObjectOfType<BossLairBossDetailsPanel>();
                Assert.Equal("Ogre King", details.bossNameValueText.text);
                Assert.Equal("5", details.bossLevelValueText.text);
                Assert.Equal("160", details.bossHPValueText.text);
                Assert.Contains("Earth", details.bossElementText.text);
                Assert.Contains("Thick Hide", details.bossPassiveTexts[0].text);
                Assert.Contains("Stone Skin", details.bossBattlegroundEffectText.text);
                Assert.Equal("The Ogre King is vulnerable to these cards", Text(Landing(), "vunerabilityText"));
                Assert.Equal("150% damage", Get<TMPro.TextMeshProUGUI[]>(Landing(), "bossWeaknessTexts")[0].text);
                // The weakness card's button is filled in after the landing opens, so the test
                // waits for a CardButton to appear in the first slot before reading its title.
                Assert.True(game.RunUntil(() => Get<GameObject[]>(Landing(), "bossWeaknessCardPositions")[0].GetComponentInChildren<CardButton>() != null, 5f));
                Assert.Equal("CARD_KNIGHT_STRIKE", Get<GameObject[]>(Landing(), "bossWeaknessCardPositions")[0].GetComponentInChildren<CardButton>().Card.Title);
                // Three keys is the seeded count; the hand-fought test finds two left after
                // sending one hero.
                Assert.Equal("x3", Text(Bar(), "keysValue"));

                // The passive's and the lair's own explanations.
                details.bossPassiveInfoButtons[0].onClick.Invoke();
                Assert.Contains("Thick Hide", UnityEngine.Object.FindObjectOfType<BossLairPassiveInfoPopup>().titleLabel.text);
                Press(Bar(), "InfoButton");
                // A predicate that is never true just runs the game for 0.2 seconds, giving the
                // popup time to switch the lair's state machine.
                game.RunUntil(() => false, 0.2f);
                Assert.Equal("BossLairInfoPopup", BossLairUI.SM.CurrentState);
                Assert.Equal("Each hero you send into the lair costs a key.", Get<TMPro.TextMeshProUGUI[]>(UnityEngine.Object.FindObjectOfType<BossLairInfoPopup>(), "infoTextFields")[0].text);
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// The knight's strike is the boss's weakness card: 150% more damage (its buff adds to the
        /// card's factor). The kill raises the boss's level, puts the knight on its cooldown, rests
        /// the boss, and passes the first milestone, whose rewards the player collects.
        /// </summary>
        [Fact]
        public void ABossFoughtByHandIsKilledAndItsFirstMilestonesRewardsAreCollected()
        {
            using (GameHost game = new GameHost())
            {
                game.BootToMap();
                OpenLair(game);
                ChooseTeam(game, "hero_knight");
                Press(Heroes(), "battleButton");
                // Waits up to 30 seconds for the battle to load and reach card selection before
                // any card is played.
                Assert.True(game.RunUntil(() => BattleGame.Instance != null && BattleGame.Instance.GameManager.CurrentState == SynchronizedGame.State.SelectingCards, 30f));
                Combatant knight = Hero("HERO_KNIGHT");
                Combatant boss = Enemies().Single();
                Assert.Equal("MONSTER_OGRE_KING", boss.Title);
                // At stored level 0 the boss starts on 80 health.
                Assert.Equal(80, Health(boss));
                Play(knight, "CARD_KNIGHT_STRIKE", boss);
                Assert.True(Fight(() => Health(boss) < 80));
                // A single strike, boosted as the weakness card, takes the boss from 80 to 5.
                Assert.Equal(5, Health(boss));
                // Each pass fights on until the knight can act again or the battle ends, and plays
                // another strike only if the knight is ready; the loop ends once the completion
                // screen shows.
                while (!BattleGame.Instance.completionUI.gameObject.activeInHierarchy)
                {
                    Assert.True(Fight(() => ReadyToPlay(knight) || BattleGame.Instance.completionUI.gameObject.activeInHierarchy));
                    if (ReadyToPlay(knight))
                    {
                        Play(knight, "CARD_KNIGHT_STRIKE", boss);
                    }
                }
                Assert.True(DungeonFlow.Instance.Success);
                Continue(game);

                // The kill moves the stored level from 0 to 1.
                Assert.Equal(1, BossLairManager.Instance.CurrBossLevel);
                Assert.True(BossLairManager.Instance.IsBossOnCooldown);
                // A range rather than an exact number, so time spent in the test before the check
                // does not fail it.
                Assert.InRange(BossLairManager.Instance.GetArchetypeCooldownSeconds(Session.Instance.Player.Archetypes[0]), 500, 600);
                lock (game.Server.SyncRoot)
                {
                    JObject lair = (JObject)game.Server.PlayerState["bossLair"];
                    Assert.Equal(1, (int)lair["bossLevel"]);
                    // Three seeded keys, one spent on the knight.
                    Assert.Equal(2, (int)lair["numKeys"]);
                    Assert.Equal(80, (int)lair["damage"]);
                    Assert.Equal(new[] { 1 }, lair["milestonesGiven"].Select(x => (int)x));
                    // Gold goes from 500 to 600, paid out by the first milestone.
                    Assert.Equal(600, (int)game.Server.PlayerState["gold"]);
                }
                // The kill report carries 80 damage, the boss's full health at level 0.
                Assert.Contains(game.Server.ReceivedPackets, p => p.ToString().Contains("\"bosslair_bossdefeated\"") && p.ToString().Contains("\"damage\": 80"));

                // The lair now shows the boss resting; the milestones show the first one reached.
                OpenLair(game);
                // While the boss rests, the landing swaps the fight button for minion hunting.
                Assert.True(Get<Button>(Landing(), "huntMinionsButton").gameObject.activeSelf);
                Assert.False(Get<Button>(Landing(), "fightButton").gameObject.activeSelf);
                Press(Bar(), "MilestoneRewardsButton");
                Assert.True(game.RunUntil(() => UnityEngine.Object.FindObjectOfType<MilestoneRewardsUI>() != null, 5f));
                MilestoneRewardsUI milestones = UnityEngine.Object.FindObjectOfType<MilestoneRewardsUI>();
                // Gives the milestone rows half a second to fill before counting them.
                game.RunUntil(() => false, 0.5f);
                Assert.Equal(3, milestones.GetComponentsInChildren<MilestoneRewardUI>().Length);
                // Only the first milestone is expected to be reached, so its tick is checked.
                Assert.True(milestones.GetComponentsInChildren<MilestoneRewardUI>()[0].tick.activeSelf);
                milestones.continueButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => BossLairUI.SM.CurrentState == "LandingScreen", 5f));
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// Both heroes and a guildmate's hero (from the guildmate's profile) fight on auto-battle;
        /// the kill is told to the guild's chat, once.
        /// </summary>
        [Fact]
        public void ABossFoughtOnAutoBattleWithAGuildmatesHeroIsToldToTheGuild()
        {
            using (GameHost game = new GameHost())
            {
                // Adds the mage to the player's heroes and puts the player in a guild as a member
                // before boot.
                Server(game, s => { Mage(s); GuildTests.InGuild(game.Server, "Member"); });
                game.BootToMap();
                OpenLair(game);
                ChooseTeam(game, "hero_knight", "hero_mage");
                // Tapping the empty guild slot opens the member picker; the test waits for both
                // members' buttons.
                Get<GameObject>(Heroes(), "guildHeroEmptyContainer").GetComponent<Button>().onClick.Invoke();
                Assert.True(game.RunUntil(() => UnityEngine.Object.FindObjectsOfType<GuildMemberButton>().Length == 2, 5f));
                Assert.Equal("GuildMemberSelectPopup", BossLairUI.SM.CurrentState);
                UnityEngine.Object.FindObjectsOfType<GuildMemberButton>().Single(x => x.GuildMember.name == "Ada").button.onClick.Invoke();
                Assert.Equal("GuildHeroSelectPopup", BossLairUI.SM.CurrentState);
                BossLairGuildHeroSelectPopup guildHeroes = UnityEngine.Object.FindObjectOfType<BossLairGuildHeroSelectPopup>();
                Assert.True(game.RunUntil(() => guildHeroes.playerHeroesUI.activeSelf, 5f));
                Assert.Equal("Ada's hero", guildHeroes.titleText.text);
                // Only items carrying a Button count as heroes the guildmate lends.
                HeroCollectionItem[] lent = guildHeroes.playerHeroesUIListContent.GetComponentsInChildren<HeroCollectionItem>().Where(x => x.GetComponent<Button>() != null).ToArray();
                Assert.Equal(new[] { "hero_knight", "hero_mage" }, lent.Select(x => x.Archetype.Id).OrderBy(x => x));
                lent.Single(x => x.Archetype.Id == "hero_mage").GetComponent<Button>().onClick.Invoke();
                Assert.Equal("HeroSelectScreen", BossLairUI.SM.CurrentState);
                Assert.True(BossLairManager.Instance.HasAssignedGuildHero);
                // Two of the player's heroes plus the borrowed one make three.
                Assert.Equal(3, BossLairManager.Instance.NumAssignedHeroes);

                Press(Heroes(), "autoBattleButton");
                Assert.True(game.RunUntil(() => BattleGame.Instance != null && BattleGame.Instance.GameManager.CurrentState == SynchronizedGame.State.SelectingCards, 30f));
                Assert.Equal(3, BattleGame.Instance.Combatants.Count(x => x.Faction == Faction.Player));
                Assert.True(Fight(() => BattleGame.Instance.completionUI.gameObject.activeInHierarchy, 120f));
                Assert.True(DungeonFlow.Instance.Success);
                Continue(game);

                // The guild chat message is sent after the battle, so the test waits for its
                // packet.
                Assert.True(game.RunUntil(() => game.Server.ReceivedPackets.Any(p => p.ToString().Contains("bosslair_chatmessage")), 5f));
                lock (game.Server.SyncRoot)
                {
                    JObject lair = (JObject)game.Server.PlayerState["bossLair"];
                    // Three seeded keys, one per hero sent (the borrowed hero included), leave
                    // none.
                    Assert.Equal(0, (int)lair["numKeys"]);
                    Assert.Equal(new[] { "p_ada" }, lair["guildMembersUsed"].Select(x => (string)x));
                    // Only the second timestamp entry is checked to have been set.
                    Assert.NotEqual(0L, (long)lair["chatMessageTimestamps"][1]);
                }
                // The chat request must carry the allied-kill message key and the guildmate's
                // name.
                Assert.Contains(game.Server.RequestLog, x => x.Contains("/v1/guild/sendmessageguild") && x.Contains("BL_BOSS_DEFEATED_WITH_ALLY_CHAT_MESSAGE") && x.Contains("Ada"));
            }
        }

        /// <summary>
        /// A boss up its levels (combat level 5 at lair level 4) wins; the damage the heroes did is
        /// the health it lost, and it keeps the rest.
        /// </summary>
        [Fact]
        public void ABossThatWinsKeepsItsHealthAndTheDamageDoneIsWhatItLost()
        {
            using (GameHost game = new GameHost())
            {
                // At stored level 4 the boss has 160 health, too much for the lone knight on
                // auto-battle.
                Server(game, s => s["bossLair"]["bossLevel"] = 4);
                game.BootToMap();
                OpenLair(game);
                ChooseTeam(game, "hero_knight");
                Press(Heroes(), "autoBattleButton");
                Assert.True(game.RunUntil(() => BattleGame.Instance != null && BattleGame.Instance.GameManager.CurrentState == SynchronizedGame.State.SelectingCards, 30f));
                Combatant boss = Enemies().Single();
                int full = Health(boss);
                Assert.Equal(160, full);
                Assert.True(Fight(() => BattleGame.Instance.completionUI.gameObject.activeInHierarchy, 120f));
                Assert.False(DungeonFlow.Instance.Success);
                int left = Health(boss);
                // The boss must have lost some health but still be alive.
                Assert.InRange(left, 1, full - 1);
                Continue(game);

                JObject defeat = Command(game, "bosslair_heroesdefeated");
                // Damage reported is health lost: for example, 160 full and 100 left gives damage
                // 60 and bossHealth 100.
                Assert.Equal(full - left, (int)defeat["args"]["damage"]);
                Assert.Equal(left, (int)defeat["args"]["bossHealth"]);
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal(left, (int)game.Server.PlayerState["bossLair"]["bossHealth"]);
                    // A loss leaves the boss's level where it was.
                    Assert.Equal(4, (int)game.Server.PlayerState["bossLair"]["bossLevel"]);
                }
            }
        }

        /// <summary>
        /// While the boss rests, its minions are hunted in the dungeon that holds them; the last
        /// one the boss's level asks for ends its rest, and back on the map the boss is back.
        /// </summary>
        [Fact]
        public void HuntingTheBossesMinionsEndsItsRestAndTheBossIsBack()
        {
            using (GameHost game = new GameHost())
            {
                Server(game, s =>
                {
                    // The boss rests for an hour from now (3,600,000 ms), and two of its minions
                    // are already down.
                    s["bossLair"]["cooldownEnds"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 3600000;
                    s["bossLair"]["minionsDefeated"] = 2;
                });
                game.BootToMap();
                OpenLair(game);
                Assert.Equal("Minions defeated: 2", UnityEngine.Object.FindObjectOfType<BossLairBossDetailsPanel>().minionsKilledText.text);
                Press(Landing(), "huntMinionsButton");
                // The hunt button sends the player to the dungeon screen, which should select the
                // dungeon holding the minion.
                Assert.True(game.RunUntil(() => FrontEnd.Instance.dungeonsUI.Dungeon != null, 5f));
                Assert.Equal("dungeon_meadow_1", FrontEnd.Instance.dungeonsUI.Dungeon.Id);
                Assert.True(game.RunUntil(() => UnityEngine.Object.FindObjectsOfType<CampaignNodeUI>().Any(x => x.Dungeon.Id == "dungeon_meadow_1"), 5f));
                UnityEngine.Object.FindObjectsOfType<CampaignNodeUI>().First(x => x.Dungeon.Id == "dungeon_meadow_1").GetComponent<Button>().onClick.Invoke();
                game.RunUntil(() => false, 0.2f);
                // Picking the campaign node closes the lair, so its state machine goes inactive.
                Assert.Equal("Inactive", BossLairUI.SM.CurrentState);
                FrontEnd.Instance.dungeonsUI.battleButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => BattleGame.Instance != null && BattleGame.Instance.GameManager.CurrentState == SynchronizedGame.State.SelectingCards, 30f));
                Combatant knight = Hero("HERO_KNIGHT");
                while (!BattleGame.Instance.completionUI.gameObject.activeInHierarchy)
                {
                    Assert.True(Fight(() => ReadyToPlay(knight) || BattleGame.Instance.completionUI.gameObject.activeInHierarchy));
                    if (ReadyToPlay(knight))
                    {
                        // Strikes at the first enemy still alive, so no card is wasted on a dead
                        // one.
                        Play(knight, "CARD_KNIGHT_STRIKE", Enemies().First(x => Health(x) > 0));
                    }
                }
                // The third minion down is reported to the server as a goblin, and the boss's rest
                // ends right away on the client.
                Assert.Equal("combatant_goblin", (string)Command(game, "bosslair_miniondefeated")["args"]["minionConfigId"]);
                Assert.False(BossLairManager.Instance.IsBossOnCooldown);
                Continue(game);

                // Back on the map, the lair pops up that the boss has returned.
                Assert.True(game.RunUntil(() => BossLairUI.SM.CurrentState == "BossIsBackPopup", 5f));
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal(3, (int)game.Server.PlayerState["bossLair"]["minionsDefeated"]);
                    // The server's stored rest drops to zero with the third minion.
                    Assert.Equal(0, (int)game.Server.PlayerState["bossLair"]["cooldownTimeRemaining"]);
                }
            }
        }

        /// <summary>
        /// Without a key for the hero, the keys popup comes up; a key bought for gems puts the hero
        /// in its place. Three more come from the top bar.
        /// </summary>
        [Fact]
        public void KeysAreBoughtForGemsWhenAHeroHasNone()
        {
            using (GameHost game = new GameHost())
            {
                // No keys, so choosing any hero should bring up the keys popup instead of adding
                // the hero.
                Server(game, s => s["bossLair"]["numKeys"] = 0);
                game.BootToMap();
                OpenLair(game);
                ChooseTeam(game, "hero_knight");
                Assert.Equal("NotEnoughKeysPopup", BossLairUI.SM.CurrentState);
                BossLairNotEnoughKeysPopup keys = UnityEngine.Object.FindObjectOfType<BossLairNotEnoughKeysPopup>();
                // At 10 gems a key, the three-key offer costs 30.
                Assert.Equal("You need a key for each hero. A key costs 10 gems; a new key comes every 01:00:00.", keys.bodyText.text);
                Assert.Equal("30", keys.multipleGemValueText.text);
                Press(keys, "BuyOneButton");
                Assert.True(game.RunUntil(() => BossLairUI.SM.CurrentState == "HeroSelectScreen", 5f));
                // The bought key lets the knight into the first of the team's two slots; the
                // second stays empty.
                Assert.Equal(new[] { "hero_knight", null }, FrontEnd.Instance.teamOrderWindow.SelectedTeam.Select(x => x == null ? null : x.Archetype.Id));
                Assert.Equal(1, BossLairManager.Instance.NumBossLairKeys);

                Press(Bar(), "MoreKeysButton");
                Press(UnityEngine.Object.FindObjectOfType<BossLairNotEnoughKeysPopup>(), "BuyMultipleButton");
                // One key plus three more makes four, and gems go from 50 to 50 − 10 − 30 = 10.
                Assert.True(game.RunUntil(() => BossLairManager.Instance.NumBossLairKeys == 4, 5f));
                Assert.Equal(10, Session.Instance.Player.Gems);
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal(4, (int)game.Server.PlayerState["bossLair"]["numKeys"]);
                    Assert.Equal(10, (int)game.Server.PlayerState["gems"]);
                }
            }
        }

        /// <summary>A hero resting from its last fight is pushed back for gems (6 for ten minutes left) and joins the team.</summary>
        [Fact]
        public void ARestingHeroIsPushedBackForGemsAndJoinsTheTeam()
        {
            using (GameHost game = new GameHost())
            {
                Server(game, s =>
                {
                    // Fifteen zeroed cooldown entries, with slot 10 set to end ten minutes from
                    // now (600,000 ms); slot 10 is the knight's, as the check on
                    // archetypeTimesPushed[10] below shows.
                    JArray cooldowns = new JArray(Enumerable.Repeat(0L, 15).Cast<object>().ToArray());
                    cooldowns[10] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 600000;
                    s["bossLair"]["archetypeCooldownTimestamps"] = cooldowns;
                });
                game.BootToMap();
                OpenLair(game);
                ChooseTeam(game, "hero_knight");
                Assert.Equal("PushHeroPopup", BossLairUI.SM.CurrentState);
                BossLairPushHeroPopup push = UnityEngine.Object.FindObjectOfType<BossLairPushHeroPopup>();
                Assert.StartsWith("Knight is resting for 00:", push.bodyText.text);
                // Ten minutes of rest costs 6 gems, so the push takes the player from 50 to 44.
                Assert.Equal("6", push.buttonGemsText.text);
                Press(push, "PushButton");
                Assert.True(game.RunUntil(() => BossLairUI.SM.CurrentState == "HeroSelectScreen", 5f));
                Assert.Equal("hero_knight", FrontEnd.Instance.teamOrderWindow.SelectedTeam[0].Archetype.Id);
                // Pushing clears the cooldown and counts one push against the knight.
                Assert.Equal(0, BossLairManager.Instance.GetArchetypeCooldownSeconds(Session.Instance.Player.Archetypes[0]));
                Assert.Equal(1, BossLairManager.Instance.GetArchetypeTimesPushed(Session.Instance.Player.Archetypes[0]));
                Assert.Equal(44, Session.Instance.Player.Gems);
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal(44, (int)game.Server.PlayerState["gems"]);
                    Assert.Equal(1, (int)game.Server.PlayerState["bossLair"]["archetypeTimesPushed"][10]);
                }
            }
        }

        /// <summary>The boss beaten at its last level may be fought once more: a second wind for gems.</summary>
        [Fact]
        public void ASecondWindIsBoughtOnceTheLastLevelIsBeaten()
        {
            using (GameHost game = new GameHost())
            {
                // Level 20 is the event's last level, so the event counts as completed and the
                // fight button is hidden.
                Server(game, s => s["bossLair"]["bossLevel"] = 20);
                game.BootToMap();
                OpenLair(game);
                Assert.True(BossLairManager.Instance.HasCompletedBossEvent);
                Assert.False(Get<Button>(Landing(), "fightButton").gameObject.activeSelf);
                Press(Landing(), "secondWindButton");
                Assert.Equal("SecondWindPopup", BossLairUI.SM.CurrentState);
                SecondWindPopup popup = UnityEngine.Object.FindObjectOfType<SecondWindPopup>();
                // The second wind costs 40 gems, leaving 50 − 40 = 10.
                Assert.Equal("40", popup.gemValueText.text);
                Press(popup, "BuyButton");
                Assert.True(game.RunUntil(() => Session.Instance.Player.Gems == 10, 5f));
                // After the purchase the connecting overlay must not be left showing.
                Assert.False(ConnectingUI.Instance.IsShowing());
                lock (game.Server.SyncRoot)
                {
                    Assert.True((bool)game.Server.PlayerState["bossLair"]["hasBoughtSecondWind"]);
                }

                // The next pull brings the second wind: the boss may be fought again.
                Press(BossLairUI.Instance, "BackButton");
                Assert.Equal("LandingScreen", BossLairUI.SM.CurrentState);
                Press(BossLairUI.Instance, "BackButton");
                Assert.Equal("Inactive", BossLairUI.SM.CurrentState);
                OpenLair(game);
                Assert.False(BossLairManager.Instance.HasCompletedBossEvent);
                Assert.True(Get<Button>(Landing(), "fightButton").gameObject.activeSelf);
            }
        }

        /// <summary>
        /// The boss's weakness cards (here two: a common and an uncommon) show on the landing and
        /// are offered for gems by their rarity; bought, they join the player's cards and the offer
        /// is gone.
        /// </summary>
        [Fact]
        public void TheBossesCardOfferIsBoughtAndItsCardsShown()
        {
            using (GameHost game = new GameHost())
            {
                // Adds a second weakness card, charge at 120% boost, to the seeded event alongside
                // the strike.
                Server(game, s => ((JArray)s["bossLair"]["currentBossEvent"]["specialWeaknesses"]).Add(new JObject { ["cardId"] = "card_knight_charge", ["percentBoost"] = 120, ["startEvoLevel"] = 0 }));
                game.BootToMap();
                OpenLair(game);
                string[] both = { "CARD_KNIGHT_CHARGE", "CARD_KNIGHT_STRIKE" };
                // Cards sorts the titles, so the slots may hold the two cards in either order.
                Assert.True(game.RunUntil(() => Cards(Get<GameObject[]>(Landing(), "bossWeaknessCardPositions")).SequenceEqual(both), 5f));
                Get<GameObject>(Landing(), "offerAvalibleObject").GetComponent<Button>().onClick.Invoke();
                Assert.Equal("BuyCardOfferPopup", BossLairUI.SM.CurrentState);
                BossLairCardOfferPopup offer = UnityEngine.Object.FindObjectOfType<BossLairCardOfferPopup>();
                Assert.Equal("Ogre King weakness pack", offer.subTitle.text);
                // The common and the uncommon together cost 50 gems, all the player has.
                Assert.Equal("50", offer.gemValueLabel.text);
                Assert.True(game.RunUntil(() => Cards(offer.cardContainers).SequenceEqual(both), 5f));
                Press(offer, "GetNowButton");
                Assert.True(game.RunUntil(() => UnityEngine.Object.FindObjectsOfType<RewardsReceivedUI>().Any(x => x.gameObject.activeInHierarchy), 5f));
                Assert.Equal(0, Session.Instance.Player.Gems);
                // Each card is counted twice: the copy already owned and the one bought.
                Assert.Equal(2, Session.Instance.Player.Collection.Count(x => x.Id == "card_knight_strike"));
                Assert.Equal(2, Session.Instance.Player.Collection.Count(x => x.Id == "card_knight_charge"));
                Assert.False(BossLairManager.Instance.CanBuyCardOffer);
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal(2, game.Server.PlayerState["cards"].Count(x => (string)x["configId"] == "card_knight_charge"));
                    Assert.Equal(0, (int)game.Server.PlayerState["gems"]);
                }
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// The damage board opens on the player's own page, pages to the top and down, filters to
        /// the guild, and switches to the time taken to finish the event.
        /// </summary>
        [Fact]
        public void TheLeaderboardsPageThroughTheDamageAndFinishTimesGlobalAndGuild()
        {
            using (GameHost game = new GameHost())
            {
                // Puts the player in a guild with 1000 lair damage, which the board should rank
                // third.
                Server(game, s => { GuildTests.InGuild(game.Server, "Member"); s["bossLair"]["damage"] = 1000; });
                game.BootToMap();
                OpenLair(game);
                Press(Bar(), "LeaderboardButton");
                BossLairDamageLeaderboardScreen board = UnityEngine.Object.FindObjectOfType<BossLairDamageLeaderboardScreen>();
                Assert.True(game.RunUntil(() => !board.leaderboardLoadingUI.activeSelf, 5f));
                // The board opens on the player's own page, showing the top ranks and a total of
                // 13 entries.
                Assert.Equal(new[] { "#1 : Ada 1250", "#2 : Cato 1100", "#3 : Lead 1000", "#4 : Bram 980" }, Rows(board).Take(4));
                Assert.Equal("/13", board.totalText.text);
                Assert.True(board.pageDownButton.interactable);

                board.pageDownButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => !board.leaderboardLoadingUI.activeSelf, 5f));
                // Paging down shows ranks 11 to 13; Rows drops the unused entries, so only three
                // come back.
                Assert.Equal(new[] { "#11 : Ingrid 190", "#12 : Gunnar 120", "#13 : Astrid 60" }, Rows(board));
                board.topPlayersButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => !board.leaderboardLoadingUI.activeSelf, 5f));
                Assert.Equal("#1 : Ada 1250", Rows(board)[0]);

                board.guildButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => !board.leaderboardLoadingUI.activeSelf, 5f));
                // The guild filter keeps the three ranked players who are in the guild.
                Assert.Equal(new[] { "#1 : Ada 1250", "#2 : Lead 1000", "#3 : Bram 980" }, Rows(board));
                board.finishTimeButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => !board.leaderboardLoadingUI.activeSelf, 5f));
                // Finish times show as days.hours:minutes:seconds; the guild view has one
                // finisher, the global view three.
                Assert.Equal(new[] { "#1 : Ada 3.12:00:00" }, Rows(board));
                board.globalsButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => !board.leaderboardLoadingUI.activeSelf, 5f));
                Assert.Equal(new[] { "#1 : Ada 3.12:00:00", "#2 : Cato 4.00:00:00", "#3 : Osric 4.17:53:20" }, Rows(board));
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// The boss grows with its level (its scale modifier runs from the boss's least to its most
        /// over the event's levels), and its weakness card's buff goes only on the weakness card.
        /// </summary>
        [Fact]
        public void TheBossGrowsWithItsLevelAndOnlyItsWeaknessCardIsBuffed()
        {
            using (GameHost game = new GameHost())
            {
                Server(game, s => s["bossLair"]["bossLevel"] = 15);
                game.BootToMap();
                ScaleModifier scale = BossLairManager.Instance.GetComponentsInChildren<ScaleModifier>(true).Single();
                // The scale runs from 2 at level 0 to 6 at level 20: at level 15 it is 2 + 4 × 15
                // / 20 = 5, compared to three decimals.
                Assert.Equal(2f + 4f * 15f / 20f, scale.scaleModifier, 3);
                // Only the weakness card gets the 150% modifier; any other card stays at 100%.
                Assert.Equal(150f, BossLairManager.Instance.GetDamageModifier("card_knight_strike"));
                Assert.Equal(100f, BossLairManager.Instance.GetDamageModifier("card_knight_guard"));
            }
        }

        // ---- the player's taps ----

        static void OpenLair(GameHost game)
        {
            // Taps the map's lair location by sending it OnMouseUp, then waits for the landing
            // screen, naming the state it is in when the wait fails, and lets the landing settle
            // for 0.3 seconds.
            UnityEngine.Object.FindObjectsOfType<MapLocation>().First(x => x.location == FrontEnd.MapLocation.BossLair).SendMessage("OnMouseUp", SendMessageOptions.DontRequireReceiver);
            Assert.True(game.RunUntil(() => BossLairUI.SM.CurrentState == "LandingScreen", 5f), "the lair is in " + BossLairUI.SM.CurrentState);
            game.RunUntil(() => false, 0.3f);
        }

        /// <summary>Fights: the team window opens; each hero is tapped in the collection.</summary>
        static void ChooseTeam(GameHost game, params string[] heroes)
        {
            // Opens the team window from the landing's fight button; any keys or cooldown popup
            // that follows is left for the test to check.
            Press(Landing(), "fightButton");
            TeamOrderWindow team = FrontEnd.Instance.teamOrderWindow;
            Assert.True(game.RunUntil(team.IsOpen, 5f));
            foreach (string hero in heroes)
            {
                // Items may not have their archetype yet, so the wait skips those until the wanted
                // hero shows up.
                Assert.True(game.RunUntil(() => team.CollectionList.GetComponentsInChildren<HeroCollectionItem>().Any(x => x.Archetype != null && x.Archetype.Id == hero), 5f));
                HeroCollectionItem item = team.CollectionList.GetComponentsInChildren<HeroCollectionItem>().First(x => x.Archetype.Id == hero);
                // A click on the hero's drag-drop handle with a pointer event on the current event
                // system, as a tap would send it.
                item.GetComponent<HeroTeamMemberDragDrop>().OnPointerClick(new PointerEventData(EventSystem.current));
                game.RunUntil(() => false, 0.3f);
            }
        }

        /// <summary>Taps a screen's button: a field of the screen, or a button the scene gave it by name.</summary>
        static void Press(Component screen, string button)
        {
            // Looks for a public or private field of that name first; if there is none, it takes
            // the first child Button, inactive ones included, whose GameObject has that name, and
            // throws if none matches.
            FieldInfo field = screen.GetType().GetField(button, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            Button tap = field != null ? (Button)field.GetValue(screen) : screen.GetComponentsInChildren<Button>(true).First(x => x.name == button);
            tap.onClick.Invoke();
        }

        static BossLairLandingScreen Landing()
        {
            // Searches inactive children too, so the screen is found while hidden; Single throws
            // if there is none or more than one.
            return UnityEngine.Object.FindObjectOfType<BossLairUI>().GetComponentsInChildren<BossLairLandingScreen>(true).Single();
        }

        static BossLairTopButtonBarLayer Bar()
        {
            return UnityEngine.Object.FindObjectOfType<BossLairUI>().GetComponentsInChildren<BossLairTopButtonBarLayer>(true).Single();
        }

        static BossLairHeroSelectScreen Heroes()
        {
            return UnityEngine.Object.FindObjectOfType<BossLairUI>().GetComponentsInChildren<BossLairHeroSelectScreen>(true).Single();
        }

        static T Get<T>(object screen, string field)
        {
            // Reads a public or private instance field by name; a wrong name makes GetField return
            // null and the GetValue call throw.
            return (T)screen.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(screen);
        }

        static string Text(object screen, string field)
        {
            return Get<TMPro.TextMeshProUGUI>(screen, field).text;
        }

        static string[] Rows(BossLairDamageLeaderboardScreen board)
        {
            // Only active entries count, each as rank, name and score joined by spaces.
            return board.leaderboardEntries.Where(x => x.gameObject.activeSelf).Select(x => x.playerRank.text + " " + x.playerName.text + " " + x.score.text).ToArray();
        }

        /// <summary>The titles of the cards the slots show, in order of title.</summary>
        static string[] Cards(System.Collections.Generic.IEnumerable<GameObject> slots)
        {
            // Empty slots are skipped and the titles sorted, so the check ignores slot order.
            return slots.Select(x => x.GetComponentInChildren<CardButton>()).Where(x => x != null).Select(x => x.Card.Title).OrderBy(x => x).ToArray();
        }

        /// <summary>The command the server received last with that name.</summary>
        static JObject Command(GameHost game, string name)
        {
            // Waits for a packet whose text holds the name in quotes, then under the lock walks
            // every JObject inside all packets and takes the last whose cmd equals the name; Last
            // throws if the match came from some other field.
            Assert.True(game.RunUntil(() => game.Server.ReceivedPackets.Any(p => p.ToString().Contains("\"" + name + "\"")), 5f));
            lock (game.Server.SyncRoot)
            {
                return game.Server.ReceivedPackets.SelectMany(p => p.Descendants().OfType<JObject>()).Last(x => (string)x["cmd"] == name);
            }
        }

        /// <summary>The mage joins the player's heroes, with its wards.</summary>
        static void Mage(JObject state)
        {
            // Clones the player's first card three times as mage wards, gives the copies the ids
            // m1, m2 and m3, adds them to the cards and to a deck, then adds the mage hero at
            // level 0 with that deck.
            JArray deck = new JArray();
            foreach (string card in new[] { "card_mage_ward", "card_mage_ward", "card_mage_ward" })
            {
                JObject copy = (JObject)state["cards"][0].DeepClone();
                copy["id"] = "m" + (deck.Count + 1);
                copy["configId"] = card;
                ((JArray)state["cards"]).Add(copy);
                deck.Add(copy["id"]);
            }
            ((JArray)state["archetypes"]).Add(new JObject { ["id"] = "hero_mage", ["level"] = 0, ["experience"] = 0, ["abilityLevels"] = new JObject(), ["deck"] = deck });
        }
    }
}
