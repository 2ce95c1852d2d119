/*
 * Drives the shop from the map through taps, and checks each purchase against both the client's
 * Session and the server's stored state. Boot runs an optional callback on the server's player
 * state under its lock before BootToMap, so a test can start with fewer gems, a running offer, a
 * subscription or a part-used wishing well. The helpers find shop entries in ShopUI's itemsList by
 * component and predicate, read or answer the one MessageBox that holds data, and read server
 * integers or sent commands under the same lock. A store purchase started from the UI ends in
 * these tests with "The purchase was not completed.", and TestsOwnPurchase hands GoogleIABManager
 * a successful purchase directly to follow the paid path.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Prime31;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>The shop's jobs, from the map's card-shop side button and header.</summary>
    public class ShopTests
    {
        /// <summary>The game booted to the map, the server's state prepared first.</summary>
        static GameHost Boot(Action<JObject> prepare = null)
        {
            GameHost game = new GameHost();
            lock (game.Server.SyncRoot)
            {
                // A null prepare leaves the default state. The callback runs before BootToMap, so
                // the boot loads the prepared state.
                prepare?.Invoke(game.Server.PlayerState);
            }
            game.BootToMap();
            return game;
        }

        static void OpenShop(GameHost game)
        {
            // Passing true also searches inactive children, so the button is found even if its
            // object is hidden.
            FrontEnd.Instance.cardShopSideButton.GetComponentInChildren<Button>(true).onClick.Invoke();
            // Waits until the list has at least one entry, then lets the shop settle for half a
            // second.
            Assert.True(game.RunUntil(() => ShopUI.Instance != null && ShopUI.Instance.itemsList.transform.childCount > 0, 5f));
            game.RunUntil(() => false, 0.5f);
        }

        static void Tap(GameHost game, Button button, float seconds = 1f)
        {
            button.onClick.Invoke();
            // Each tap is followed by a fixed wait, one second unless the caller asks for less.
            game.RunUntil(() => false, seconds);
        }

        static T Item<T>(Func<T, bool> which = null) where T : Component
        {
            // A null predicate takes the first match. First throws InvalidOperationException when
            // nothing matches, which fails the test at the lookup.
            return ShopUI.Instance.itemsList.GetComponentsInChildren<T>().First(x => which == null || which(x));
        }

        static Button PackButton(string id)
        {
            return Item<ShopPackButton>(x => x.Pack.Id == id).GetComponent<Button>();
        }

        static Button GemOfferButton(string id)
        {
            // The button is matched on its title text against the offer's configured Name. If two
            // offers share a name, the first one is taken.
            return Item<GemOfferButton>(x => x.title.text == ConfigResourceManager.Instance.GetResource<GemOffer>(id).Name).GetComponent<Button>();
        }

        /// <summary>The message the player sees, or null.</summary>
        static string Message()
        {
            // Only a box with BoxData counts as shown. Null is returned when there is none.
            MessageBox box = UnityEngine.Object.FindObjectsOfType<MessageBox>().FirstOrDefault(x => x.BoxData != null);
            return box?.BoxData.message();
        }

        /// <summary>Presses the shown message's button with this label.</summary>
        static void Press(GameHost game, string label)
        {
            MessageBox box = UnityEngine.Object.FindObjectsOfType<MessageBox>().First(x => x.BoxData != null);
            // The label is matched against each button's TextMeshProUGUI text. A missing box or
            // label throws at First.
            box.buttons.GetComponentsInChildren<Button>().First(x => x.GetComponentInChildren<TextMeshProUGUI>().text == label).onClick.Invoke();
            game.RunUntil(() => false, 0.5f);
        }

        static int ServerInt(GameHost game, string key)
        {
            lock (game.Server.SyncRoot)
            {
                // A missing key or null value gives 0 instead of throwing.
                return (int?)game.Server.PlayerState[key] ?? 0;
            }
        }

        static bool Sent(GameHost game, string cmd)
        {
            lock (game.Server.SyncRoot)
            {
                return game.Server.ReceivedPackets.Any(p => p["commands"].Any(c => (string)c["cmd"] == cmd));
            }
        }

        /// <summary>The store reports the product bought, as only a test's own call does.</summary>
        static void TestsOwnPurchase(GameHost game, string product)
        {
            // Builds a receipt whose JSON carries the productId and an order id, and reports it as
            // a success. The 1.5 seconds cover the round trip to the server.
            GoogleIABManager.purchaseSucceeded(new GooglePurchase(product, new JObject { ["productId"] = product, ["orderId"] = "test-order" }.ToString(), "test-signature"));
            game.RunUntil(() => false, 1.5f);
        }

        [Fact]
        public void TheSideButtonOpensTheShopOnEachTab()
        {
            using (GameHost game = Boot())
            {
                OpenShop(game);
                Assert.Equal("ShopOpen", Shop.Instance.SM.CurrentState);
                // The packs tab lists exactly these two packs, in this order.
                Assert.Equal(new[] { "pack_shop_free", "pack_shop_knight" }, ShopUI.Instance.itemsList.GetComponentsInChildren<ShopPackButton>().Select(x => x.Pack.Id));
                // The knight pack costs 30 here; the fragments-prices tab shows it at 20.
                Assert.Equal("30", Item<ShopPackButton>(x => x.Pack.Id == "pack_shop_knight").inset.text);
                Assert.Contains(ShopUI.Instance.itemsList.GetComponentsInChildren<StoreItemUI>(), x => x.title.text == "Cleave");

                Tap(game, ShopUI.Instance.fragmentsPricesButton);
                Assert.Equal("20", Item<ShopPackButton>(x => x.Pack.Id == "pack_shop_knight").inset.text);

                Tap(game, ShopUI.Instance.materialsButton);
                Assert.Equal("Chest of Gold", Assert.Single(ShopUI.Instance.itemsList.GetComponentsInChildren<StoreItemUI>()).title.text);

                Tap(game, ShopUI.Instance.gemOffersButton);
                // The gem offers are listed in this order; later tests rely on the starter offer
                // leaving this list.
                Assert.Equal(new[] { "Starter Gems", "Pouch of Gems", "Monthly Gems" }, ShopUI.Instance.itemsList.GetComponentsInChildren<GemOfferButton>().Select(x => x.title.text));

                Tap(game, ShopUI.Instance.gachaBoxButton);
                Assert.Equal("GachaBoxIntro", ShopUI.Instance.gachaBoxUI.SM.CurrentState);
                Assert.Equal("Wishing Well", ShopUI.Instance.gachaBoxUI.introTitle.text);

                // Back leaves the box for the shop, then closes the shop.
                PlayerLoop.PressKey(KeyCode.Escape);
                game.RunUntil(() => false, 0.5f);
                Assert.False(ShopUI.Instance.gachaBoxUI.IsOpen());
                Assert.Equal("ShopOpen", Shop.Instance.SM.CurrentState);
                PlayerLoop.PressKey(KeyCode.Escape);
                game.RunUntil(() => false, 0.5f);
                Assert.Equal("Inactive", Shop.Instance.SM.CurrentState);
                // The shop UI has been destroyed, which Unity's == reports as null.
                Assert.True(ShopUI.Instance == null);
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void ABoughtPackSpendsGemsAndItsCardsAreRevealedByTapAndSwipeWithTheBonusItems()
        {
            using (GameHost game = Boot())
            {
                // The count before buying, so the two new cards can be checked further down.
                int owned = Session.Instance.Player.Collection.Count;
                OpenShop(game);
                Tap(game, PackButton("pack_shop_knight"));
                CardOpeningUI opening = CardOpeningUI.Instance;
                Assert.Equal("OpenPack", opening.SM.CurrentState);
                // 50 starting gems less the pack's 30 leaves 20, on both the client and the
                // server.
                Assert.Equal(20, Session.Instance.Player.Gems);
                Assert.Equal(20, ServerInt(game, "gems"));

                // The pack is tapped open; the cards lie face down.
                Tap(game, opening.PackScreen.GetComponent<Button>());
                Assert.Equal("ShowCards", opening.SM.CurrentState);
                // The pack holds two cards.
                CardButton[] cards = opening.CardLayout.GetComponentsInChildren<CardButton>();
                Assert.Equal(2, cards.Length);
                Assert.True(opening.swipeToReveal.activeSelf);

                // One card is tapped, the other swiped over.
                Vector2 first = cards[0].transform.position, second = cards[1].transform.position;
                // A tap at the first card's screen position reveals it.
                opening.RevealHelper.OnPointerClick(new PointerEventData(EventSystem.current) { position = first });
                // The drag runs from 200 to the left of the second card to 200 to its right,
                // sweeping across it.
                opening.RevealHelper.OnBeginDrag(new PointerEventData(EventSystem.current) { position = second + new Vector2(-200f, 0f) });
                opening.RevealHelper.OnDrag(new PointerEventData(EventSystem.current) { position = second + new Vector2(200f, 0f) });
                opening.RevealHelper.OnEndDrag(new PointerEventData(EventSystem.current) { position = second + new Vector2(200f, 0f) });
                game.RunUntil(() => false, 1.5f);
                Assert.True(opening.tapToContinue.activeSelf);
                Assert.False(opening.swipeToReveal.activeSelf);

                // The cards and the bonus items reached the player, as the server holds them.
                lock (game.Server.SyncRoot)
                {
                    // The ids are sorted on both sides, so the order in which cards were stored
                    // does not matter.
                    Assert.Equal(
                        game.Server.PlayerState["cards"].Select(x => (string)x["id"]).OrderBy(x => x),
                        Session.Instance.Player.Collection.Select(x => x.PersistenceId).OrderBy(x => x));
                }
                Assert.Equal(owned + 2, Session.Instance.Player.Collection.Count);
                Assert.True(opening.BonusItemsTitle.gameObject.activeSelf);
                // 550 gold reaches both the client and the server.
                Assert.Equal(550, Session.Instance.Player.Gold);
                Assert.Equal(550, ServerInt(game, "gold"));
                // About one day of premium time, 86400 seconds, with the range allowing for
                // elapsed time.
                Assert.InRange(Session.Instance.Player.PremiumTimeRemaining, 86000, 86400);
                Assert.True(PremiumTime.Instance.IsPremiumTimeEnabled());

                // A tap beside the cards closes the screen.
                opening.RevealHelper.OnPointerClick(new PointerEventData(EventSystem.current) { position = new Vector2(5f, 500f) });
                game.RunUntil(() => false, 0.5f);
                Assert.Equal("Inactive", opening.SM.CurrentState);
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void AStoreItemIsBoughtWithGemsFromItsDetails()
        {
            using (GameHost game = Boot())
            {
                OpenShop(game);
                Tap(game, Item<StoreItemUI>(x => x.title.text == "Cleave").GetComponent<Button>());
                // The details panel is found by its instantiated name under ShopUILayer.
                GameObject details = FrontEnd.Instance.ShopUILayer.Find("StoreItemContent(Clone)").gameObject;
                Assert.Equal("25", details.GetComponent<StoreItemUI>().cost.text);

                Tap(game, details.transform.Find("BuyButton").GetComponent<Button>());
                // 50 less Cleave's cost of 25 leaves 25.
                Assert.Equal(25, Session.Instance.Player.Gems);
                Assert.Equal(25, ServerInt(game, "gems"));
                Assert.Contains(Session.Instance.Player.Collection, x => x.Id == "card_shop_knight_cleave");
                lock (game.Server.SyncRoot)
                {
                    Assert.Contains(game.Server.PlayerState["cards"], x => (string)x["configId"] == "card_shop_knight_cleave");
                }
                // The details panel is destroyed after the purchase, and a rewards popup replaces
                // it.
                Assert.True(details == null);
                Assert.NotNull(UnityEngine.Object.FindObjectOfType<RewardsReceivedUI>());
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void TheFreePackIsClaimedOnceItsTimerHasRunOutAndRefusedBefore()
        {
            using (GameHost game = Boot())
            {
                // The shop badge shows while the free pack can be claimed.
                Assert.True(FrontEnd.Instance.shopBadge.activeSelf);
                int owned = Session.Instance.Player.Collection.Count;
                OpenShop(game);
                Tap(game, PackButton("pack_shop_free"));
                Assert.Equal("OpenPack", CardOpeningUI.Instance.SM.CurrentState);
                Assert.Equal(owned + 1, Session.Instance.Player.Collection.Count);
                // The free pack costs nothing, so the gems stay at 50.
                Assert.Equal(50, Session.Instance.Player.Gems);
                Assert.InRange(Shop.Instance.ServerSecondsToNextFreePacks["pack_shop_free"], 86000, 86400);
                Assert.False(Shop.Instance.FreeCardPackAvailableToClaim());

                // Sending Deactivate closes the pack screen without revealing the card.
                CardOpeningUI.Instance.SM.SendEvent("Deactivate");
                Tap(game, PackButton("pack_shop_free"));
                // A day, less the wall-clock seconds the test has taken.
                Assert.Matches(@"^Your free pack is ready in (1\.00:00:00|23:59:\d\d)\.$", Message());
                Assert.Equal(owned + 1, Session.Instance.Player.Collection.Count);
                lock (game.Server.SyncRoot)
                {
                    // Exactly one buy_pack was sent, so the refused attempt sent nothing.
                    Assert.Single(game.Server.ReceivedPackets, p => p["commands"].Any(c => (string)c["cmd"] == "buy_pack"));
                }
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void WithoutEnoughGemsTheGemsTabOpensInsteadOfBuying()
        {
            using (GameHost game = Boot(s => s["gems"] = 5))
            {
                OpenShop(game);
                Tap(game, PackButton("pack_shop_knight"));
                Assert.Equal("You don't have enough gems. Visit the shop for more?", Message());
                // Answering Yes switches the shop to the gems tab instead of buying.
                Press(game, "Yes");
                Assert.Equal(ShopUI.ShopContentFilter.Gems, ShopUI.Instance.ContentFilter);
                Assert.Equal(3, ShopUI.Instance.itemsList.GetComponentsInChildren<GemOfferButton>().Length);

                // So does a store item's purchase.
                Tap(game, ShopUI.Instance.cardPacksButton);
                Tap(game, Item<StoreItemUI>(x => x.title.text == "Cleave").GetComponent<Button>());
                Tap(game, FrontEnd.Instance.ShopUILayer.Find("StoreItemContent(Clone)/BuyButton").GetComponent<Button>());
                Press(game, "Yes");
                // The store item's details close along with the switch to gems.
                Assert.True(FrontEnd.Instance.ShopUILayer.Find("StoreItemContent(Clone)") == null);
                Assert.Equal(ShopUI.ShopContentFilter.Gems, ShopUI.Instance.ContentFilter);

                // The wishing well asks the same before a draw.
                Tap(game, ShopUI.Instance.gachaBoxButton);
                Tap(game, ShopUI.Instance.gachaBoxUI.dipButtons[0]);
                Assert.Equal("You don't have enough gems. Visit the shop for more?", Message());
                Press(game, "Yes");
                // The well closes when the player accepts the gem shop.
                Assert.False(ShopUI.Instance.gachaBoxUI.IsOpen());
                Assert.Equal(ShopUI.ShopContentFilter.Gems, ShopUI.Instance.ContentFilter);

                // None of the three attempts reached the server, and the 5 gems are untouched.
                Assert.False(Sent(game, "buy_pack"));
                Assert.False(Sent(game, "gem_purchase"));
                Assert.False(Sent(game, "open_gacha_box"));
                Assert.Equal(5, Session.Instance.Player.Gems);
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void GemsAreBoughtOnlyThroughTheStoreAndAOneOffOfferIsSoldOnce()
        {
            using (GameHost game = Boot())
            {
                OpenShop(game);
                Tap(game, ShopUI.Instance.gemOffersButton);
                Tap(game, GemOfferButton("gems_shop_starter"));

                // Billing answers unpaid: nothing is given, nothing is sent.
                Assert.Equal("The purchase was not completed.", Message());
                Press(game, "OK");
                Assert.Equal(50, Session.Instance.Player.Gems);
                Assert.False(Sent(game, "buy_gem_offer"));
                // No connecting indicator is left showing after the failed purchase.
                Assert.False(ConnectingUI.Instance.IsShowing());

                // The test's own purchase: the server takes the receipt and the gems are added,
                // with the offer's premium time.
                TestsOwnPurchase(game, "gems_shop_starter");
                // 50 plus the starter offer's 300 gives 350.
                Assert.Equal(350, Session.Instance.Player.Gems);
                Assert.Equal(350, ServerInt(game, "gems"));
                Assert.Equal("You received 1 Days Premium Time!", Message());
                Assert.True(PremiumTime.Instance.IsPremiumTimeEnabled());
                Press(game, "OK");

                // The one-off offer is sold no more; the others stay.
                Assert.Equal(new[] { "Pouch of Gems", "Monthly Gems" }, ShopUI.Instance.itemsList.GetComponentsInChildren<GemOfferButton>().Select(x => x.title.text));
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void ASpecialOfferShowsWithItsTimeLeftAndIsBoughtThroughTheStore()
        {
            // The knight offer has 3600 seconds left.
            using (GameHost game = Boot(s => s["shop"]["specialOffers"] = new JObject { ["offer_shop_knight"] = 3600 }))
            {
                // The map presents the running offer once, and its side button counts down.
                SpecialOfferUI offer = UnityEngine.Object.FindObjectOfType<SpecialOfferUI>();
                Assert.True(offer.IsActive());
                Assert.Equal("Knight's Bundle", offer.subTitle.text);
                Assert.True(FrontEnd.Instance.specialOfferSideButton.activeSelf);
                // The countdown reads one hour, or 00:59:ss once a second has passed.
                Assert.Matches(@"^(01:00:00|00:59:\d\d)$", FrontEnd.Instance.specialOfferTimeLeft.text);
                // Escape dismisses the offer popup.
                PlayerLoop.PressKey(KeyCode.Escape);
                game.RunUntil(() => false, 0.5f);
                Assert.False(SpecialOfferController.Instance.IsActive());

                // From the side button: the offers tab, then the offer.
                Tap(game, FrontEnd.Instance.specialOfferSideButton.GetComponentInChildren<Button>(true));
                Assert.Equal(ShopUI.ShopContentFilter.SpecialOffers, ShopUI.Instance.ContentFilter);
                Tap(game, Item<SpecialOfferButton>().GetComponent<Button>());
                // Looked up again, since tapping the offer entry presents the popup anew.
                offer = UnityEngine.Object.FindObjectOfType<SpecialOfferUI>();
                Assert.True(offer.IsActive());
                Tap(game, offer.buyButton);
                Assert.Equal("The purchase was not completed.", Message());
                Press(game, "OK");
                Assert.False(Sent(game, "buy_special_offer"));

                TestsOwnPurchase(game, "offer_shop_knight");
                Assert.Contains(Session.Instance.Player.Collection, x => x.Id == "card_shop_knight_cleave");
                // 50 plus the offer's 200 gems gives 250, along with the Cleave card.
                Assert.Equal(250, Session.Instance.Player.Gems);
                Assert.Equal(250, ServerInt(game, "gems"));
                Assert.False(SpecialOfferController.Instance.IsActive());
                // A bought offer ends, so its side button is no longer shown.
                Assert.False(Shop.Instance.ShouldShowSideButton());
                Assert.NotNull(UnityEngine.Object.FindObjectOfType<RewardsReceivedUI>());
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void ASubscriptionIsBoughtThroughTheStoreAndItsDailyGemsCollected()
        {
            using (GameHost game = Boot())
            {
                OpenShop(game);
                Tap(game, ShopUI.Instance.gemOffersButton);
                Tap(game, GemOfferButton("sub_shop_month"));
                SubscriptionUI window = SubscriptionUI.Instance;
                Assert.Equal("Purchase", window.GetComponent<StateMachine>().CurrentState);
                Assert.Equal("Get 40 gems every day for 30 days, and 10% more keys.", window.topText.text);
                Tap(game, window.buyButton);
                Assert.Equal("The purchase was not completed.", Message());
                Press(game, "OK");
                Assert.False(Sent(game, "buy_subscription_offer"));

                // The test's own purchase starts it, and the first day's gems are collected.
                TestsOwnPurchase(game, "sub_shop_month");
                // Starting the subscription collects the first day's gems at once, so the 50 gems
                // become 90.
                Assert.True(Sent(game, "collect_subscription"));
                Assert.Equal(90, Session.Instance.Player.Gems);
                Assert.Equal(90, ServerInt(game, "gems"));
                Assert.Equal("sub_shop_month", SubscriptionsManager.Instance.Subscription.Id);
                // With today's gems collected, nothing is left to collect.
                Assert.False(SubscriptionsManager.Instance.Collect);
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void OnTheMapTheSubscriptionsPopupCollectsTheDaysGems()
        {
            // 864000 seconds is ten days of 86400, which the popup shows as "10 days left". With
            // zero seconds to the next collection and collect set, the popup opens on the map in
            // its Collection state.
            JObject subscription = new JObject { ["subscription"] = "sub_shop_month", ["collect"] = true, ["secondsToSubscriptionEnd"] = 864000, ["secondsToNextCollection"] = 0 };
            using (GameHost game = Boot(s => s["subscription"] = subscription))
            {
                SubscriptionUI window = SubscriptionUI.Instance;
                Assert.Equal("Collection", window.GetComponent<StateMachine>().CurrentState);
                Assert.Equal("Collect your 40 gems! 10 days left.", window.topText.text);
                // Collecting adds 40 to 50 and closes the window.
                Tap(game, window.collectButton);
                Assert.Equal("Inactive", window.GetComponent<StateMachine>().CurrentState);
                Assert.Equal(90, Session.Instance.Player.Gems);
                Assert.Equal(90, ServerInt(game, "gems"));
                lock (game.Server.SyncRoot)
                {
                    // The server clears its collect flag after the collection.
                    Assert.False((bool)game.Server.PlayerState["subscription"]["collect"]);
                }
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void TheWishingWellBringsUpThePrizeTheServerDrew()
        {
            // The well has one card left of its items.
            JObject box = new JObject
            {
                ["inProgress"] = true,
                ["items"] = new JObject { ["rewards"] = new JObject { ["gacha_shop_well_gold"] = 0 }, ["cards"] = new JObject { ["gacha_shop_well_cleave"] = 1, ["gacha_shop_well_bulwark"] = 0 } },
            };
            using (GameHost game = Boot(s => s["shop"]["gachaBoxes"] = new JObject { ["gacha_shop_well"] = box }))
            {
                OpenShop(game);
                Tap(game, ShopUI.Instance.gachaBoxButton);
                GachaBoxUI gacha = ShopUI.Instance.gachaBoxUI;
                Assert.Equal("10", gacha.gachaBoxPrice[0].text);
                Assert.Equal(1, gacha.previewGachaBox.totalItemsRemaining);

                // A shorter wait catches the box in GachaBoxOpen before the reveal.
                Tap(game, gacha.dipButtons[0], 0.2f);
                Assert.Equal("GachaBoxOpen", gacha.SM.CurrentState);
                Assert.True(game.RunUntil(() => gacha.SM.CurrentState == "GachaBoxReveal", 10f));
                CardButton prize = gacha.gachaBoxRevealedItemHolder.GetComponentInChildren<CardButton>();
                Assert.Equal("card_shop_knight_cleave", prize.Card.Id);
                Assert.Contains(Session.Instance.Player.Collection, x => x.Id == "card_shop_knight_cleave");
                // 50 less the dip price of 10 leaves 40.
                Assert.Equal(40, Session.Instance.Player.Gems);
                Assert.Equal(40, ServerInt(game, "gems"));

                // The emptied well fills again.
                Assert.Equal(6, gacha.previewGachaBox.totalItemsRemaining);
                // Waits before pressing OK, which returns the well to its intro.
                game.RunUntil(() => false, 1f);
                Tap(game, gacha.prizeRevealButtonFader.transform.Find("OKButton").GetComponent<Button>());
                Assert.Equal("GachaBoxIntro", gacha.SM.CurrentState);
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void TheHeadersGoldButtonConvertsGemsToGold()
        {
            using (GameHost game = Boot())
            {
                // The first currency button is gold; it opens the conversion offering 1000 gold
                // for 10 gems.
                Tap(game, MapHeaderUI.Instance.currencyButtons[0]);
                GoldConversion conversion = GoldConversion.Instance;
                Assert.True(conversion.IsOpen());
                Assert.Equal("1000", conversion.goldText.text);
                Assert.Equal("10", conversion.gemsText.text);

                Tap(game, conversion.convertButton);
                // 500 gold plus 1000 gives 1500, and 50 gems less 10 leaves 40.
                Assert.Equal(1500, Session.Instance.Player.Gold);
                Assert.Equal(40, Session.Instance.Player.Gems);
                Assert.Equal(1500, ServerInt(game, "gold"));
                Assert.Equal(40, ServerInt(game, "gems"));

                // The bigger conversion costs more gems than are left: the gem shop is offered.
                Tap(game, conversion.convertMultiButton);
                // Yes closes the conversion and opens the shop's gems tab, with the gold
                // unchanged.
                Press(game, "Yes");
                Assert.False(conversion.IsOpen());
                Assert.Equal(ShopUI.ShopContentFilter.Gems, ShopUI.Instance.ContentFilter);
                Assert.Equal(1500, Session.Instance.Player.Gold);
                Assert.Empty(game.Errors);
            }
        }
    }
}
