using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>Mail, settings, name entry, rating, tips, notifications, ads, sign-in and the rewards popups, from the map.</summary>
    public class SettingsTests
    {
        static JToken State(GameHost game, string path)
        {
            lock (game.Server.SyncRoot)
            {
                return game.Server.PlayerState.SelectToken(path)?.DeepClone();
            }
        }

        static string[] Shown(GameObject popup)
        {
            return popup.GetComponentsInChildren<RewardUI>().Select(x => x.quantity.text).OrderBy(x => x).ToArray();
        }

        [Fact]
        public void ReadingTheWelcomeMailCollectsItsGoldAndMaterialsAndShowsThem()
        {
            using (GameHost game = new GameHost())
            {
                game.BootToMap();
                GameObject side = FrontEnd.Instance.mailBoxSideButton;
                Assert.True(side.activeSelf);
                side.GetComponent<Button>().onClick.Invoke();
                game.RunUntil(() => false, 0.5f);

                MailBoxUI mail = MailBoxUI.Instance;
                Assert.True(mail.ui.activeSelf);
                // The veteran's message waits for a higher fame level.
                Button row = Assert.Single(mail.messageList.GetComponentsInChildren<Button>());
                Assert.Equal("Welcome, hero!", row.GetComponentsInChildren<Text>()[0].text);
                row.onClick.Invoke();

                Assert.True(game.RunUntil(() => (int?)State(game, "craftingMaterials.material_fire_common") == 2, 5f));
                Assert.Equal(600, (int)State(game, "gold"));
                Assert.Equal(new[] { "mail_welcome" }, State(game, "mail.read").Values<string>());
                Assert.Equal(600, Session.Instance.Player.Gold);
                Assert.Equal(2, Session.Instance.Player.GetCraftingMaterial("material_fire_common"));
                GameObject popup = FrontEnd.Instance.activeRewardsReceivedUI;
                Assert.Equal(new[] { "x100", "x2" }, Shown(popup));
                Assert.Empty(mail.messageList.GetComponentsInChildren<Button>());

                popup.GetComponent<RewardsReceivedUI>().tapToContinue.onClick.Invoke();
                mail.backButton.onClick.Invoke();
                game.RunUntil(() => false, 0.5f);
                Assert.True(popup == null);
                Assert.False(side.activeSelf);
                Assert.Empty(game.Errors);
            }
        }
    }
}
