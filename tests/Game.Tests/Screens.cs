using System.Linq;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>The player's taps to the screens that the tests of more than one area open.</summary>
    public static class Screens
    {
        /// <summary>The Apothecary's details of a card that is ready to evolve.</summary>
        public static EvolutionUI OpenEvolution(GameHost game, string card)
        {
            MapTests.Tap(FrontEnd.MapLocation.Apothecary);
            game.RunUntil(() => false, 0.5f);
            EvolutionUI evolution = EvolutionUI.Instance;
            Assert.True(game.RunUntil(() => evolution.SM.CurrentState == "Active", 5f));
            evolution.introPanel.GetComponentInChildren<Button>().onClick.Invoke();
            game.RunUntil(() => false, 0.2f);
            evolution.cardContainer.GetComponentsInChildren<CardButton>().First(x => x.Card.PersistenceId == card).GetComponent<Button>().onClick.Invoke();
            Assert.True(game.RunUntil(() => evolution.SM.CurrentState == "Details", 5f));
            return evolution;
        }
    }
}
