/*
 * Boots the game through its host to a logged-in player and checks the session against the
 * server's seeded state: the player's id, 500 gold and 50 gems, the first three cards, the single
 * knight hero with its three-card deck, and that the ping and login requests were made. A second
 * test checks that a config patch from the server changes the strike card the player holds, while
 * the resource manager's own copy of that card keeps its value.
 */
using System.Linq;
using Xunit;

namespace Game.Tests
{
    public class BootTests
    {
        [Fact]
        public void TheLevelLoaderBootsToALoggedInPlayerHoldingTheServersState()
        {
            using (GameHost game = new GameHost())
            {
                game.BootToLoggedIn();

                Player player = Session.Instance.Player;
                Assert.Equal("player-1", Session.Instance.PlayerId);
                Assert.Equal(500, player.Gold);
                Assert.Equal(50, player.Gems);
                // The first three cards are sorted by id before comparing, so the order the server
                // sends them in does not matter.
                Assert.Equal(new[] { "card_knight_charge", "card_knight_guard", "card_knight_strike" }, player.Collection.Take(3).Select(x => x.Id).OrderBy(x => x));
                Archetype knight = Assert.Single(player.Archetypes);
                Assert.Equal("hero_knight", knight.Id);
                Assert.Equal(3, knight.Deck.Count);
                Assert.Contains(game.Server.RequestLog, x => x.Contains("/ping"));
                Assert.Contains(game.Server.RequestLog, x => x.Contains("/v1/player/login"));
            }
        }

        [Fact]
        public void TheServersConfigPatchesReachTheLiveCopiesOfAResource()
        {
            using (GameHost game = new GameHost())
            {
                game.BootToLoggedIn();
                Card strike = Session.Instance.Player.Collection.Find(x => x.Id == "card_knight_strike");

                // Waits up to five seconds for the patch to set the held card's charge turns to 1.
                Assert.True(game.RunUntil(() => strike.ChargeTurns == 1, 5f));
                Card prefab = ConfigResourceManager.Instance.GetResource<Card>("card_knight_strike");
                Assert.Equal(0, prefab.ChargeTurns);
            }
        }
    }
}
