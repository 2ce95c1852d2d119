// The host's part: the shop's layouts as its scene and prefab files would hold them. The startup
// managers (the shop with its states, the offers, subscriptions, premium time, gold conversion and
// the card opening loader), the shop screen made while the shop is open (its tabs, pack and offer
// buttons and the gacha box with its states), the "ui" bundle's card opening screen, store item rows
// and detail views, and the map's subscription window and header currency buttons. A button the
// scene wired to a public handler that nothing in src calls is wired here: in the scene with
// onClick.AddListener, in a prefab as a persistent listener, which each copy made from it keeps.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.UI;
using static Start.Layout;

namespace Start
{
    public static class ShopScreens
    {
        /// <summary>The startup scene's shop managers.</summary>
        internal static void Startup()
        {
            Shop shop = Scenes.Manager<Shop>("Shop");
            Machine(shop.gameObject, T("Inactive", "Open", "ShopOpen"), T("ShopOpen", "Close", "Inactive"));
            shop.gameObject.AddComponent<Advertising>();
            shop.shopUIPrefab = ShopUIPrefab();

            SpecialOfferController offers = Scenes.Manager<SpecialOfferController>("SpecialOfferController");
            offers.NormalSpecialOfferPrefab = SpecialOfferPrefab("NormalSpecialOffer");
            offers.OneWildcardSpecialOfferPrefab = SpecialOfferPrefab("OneWildcardSpecialOffer");
            offers.TwoWildcardsSpecialOfferPrefab = SpecialOfferPrefab("TwoWildcardsSpecialOffer");
            Scenes.Manager<SubscriptionsManager>("SubscriptionsManager");
            Scenes.Manager<PremiumTime>("PremiumTime");
            Scenes.Manager<MonsterBrewTavern>("MonsterBrewTavern");

            // The gold conversion window hangs on its manager.
            GoldConversion gold = Scenes.Manager<GoldConversion>("GoldConversion");
            gold.closeButton.transform.SetParent(gold.ui.transform, false);
            gold.convertButton.transform.SetParent(gold.ui.transform, false);
            gold.convertMultiButton.transform.SetParent(gold.ui.transform, false);

            CardOpeningUILoader loader = Scenes.Manager<CardOpeningUILoader>("CardOpeningUILoader");
            Scenes.UI(loader.ui, "CardOpeningUI");
            Scenes.UI(loader.background, "CardOpeningBackground");

            PlayerLoop.RunOnMainThread(ConfigReferences);
        }

        /// <summary>
        /// What the shop's config prefabs hold beyond their configs, set once they are loaded:
        /// data/prefabs/ShopResources.json gives, by type and id, an offer's name and a shop card's
        /// image (an asset of a bundle); a loot table's entries are the components beside it; a
        /// store item's row and detail view are prefabs of the "ui" bundle (each item's detail view
        /// buys that item).
        /// </summary>
        static void ConfigReferences()
        {
            JObject values = JObject.Parse(File.ReadAllText(Path.Combine(Scenes.dataDir, "prefabs", "ShopResources.json")));
            foreach (IAPOffer offer in ConfigResourceManager.Instance.GetResources<IAPOffer>())
            {
                if (values["IAPOffer"][offer.Id] is JObject offer_values)
                {
                    JsonConvert.PopulateObject(offer_values.ToString(), offer);
                }
            }
            foreach (Card card in ConfigResourceManager.Instance.GetResources<Card>())
            {
                if (values["Card"][card.Id]?["OnDemandIconImage"] is JObject image)
                {
                    Scenes.SetReference(card.OnDemandIconImage, (string)image["assetBundleName"], (string)image["name"], (string)image["guid"]);
                }
            }
            foreach (HeroCardLootTable table in ConfigResourceManager.Instance.GetResources<HeroCardLootTable>())
            {
                table.LootTableItems = table.GetComponents<HeroCardLootTableItem>().ToList();
                table.WildcardTableItems = table.GetComponents<WildcardLootTableItem>().ToList();
            }
            foreach (StoreItem item in ConfigResourceManager.Instance.GetResources<StoreItem>())
            {
                StoreItem bought = item;
                Scenes.UI(item.listItemPrefab, "StoreItemRow");
                Scenes.UI(item.contentUIPrefab, "StoreItemContent_" + item.Id);
                AssetBundles.AssetBundleManager.RegisterPrefab("StoreItemContent_" + item.Id, () =>
                {
                    GameObject prefab = Layout.Prefab("StoreItemContent", typeof(StoreItemUI));
                    UnityEventTools.AddPersistentListener(Add<Button>(prefab, "BuyButton").onClick, bought.Purchase);
                    UnityEventTools.AddPersistentListener(Add<Button>(prefab, "CloseButton").onClick, bought.CloseContentUI);
                    return prefab;
                });
            }
        }

        /// <summary>The "ui" bundle's shop screens.</summary>
        internal static void RegisterPrefabs()
        {
            AssetBundles.AssetBundleManager.RegisterPrefab("CardOpeningUI", CardOpeningUIPrefab);
            AssetBundles.AssetBundleManager.RegisterPrefab("CardOpeningBackground", () => Layout.Prefab("CardOpeningBackground", typeof(Image)));
            // A store item's row: a tap opens its detail view.
            AssetBundles.AssetBundleManager.RegisterPrefab("StoreItemRow", () =>
                Layout.Prefab("StoreItemRow", typeof(Button), typeof(HeroPackButton), typeof(StoreItemTimerUI), typeof(StoreItemDiscountUI)));
        }

        /// <summary>
        /// The card opening screen: the pack, which a tap opens ("Open"), then the cards laid out
        /// over the reveal area, where taps and swipes turn them; a tap beside them closes it.
        /// </summary>
        static GameObject CardOpeningUIPrefab()
        {
            GameObject prefab = Layout.Prefab("CardOpeningUI");
            StateMachine machine = Machine(prefab,
                T("Inactive", "Activate", "OpenPack"), T("OpenPack", "Open", "ShowCards"),
                T("ShowCards", "Details", "CardDetails"), T("CardDetails", "CloseDetails", "ShowCards"),
                T("*", "Deactivate", "Inactive"));
            CardOpeningUI ui = prefab.AddComponent<CardOpeningUI>();
            ui.CardOpeningScreens = Child(prefab, "Screens");
            ui.PackScreen = Child(ui.CardOpeningScreens, "PackScreen");
            ui.PackScreen.AddComponent<Image>();
            UnityEventTools.AddStringPersistentListener(ui.PackScreen.AddComponent<Button>().onClick, machine.SendEvent, "Open");
            ui.CardsScreen = Child(ui.CardOpeningScreens, "CardsScreen");
            ui.CardsScreen.AddComponent<Image>();
            ((RectTransform)ui.CardsScreen.transform).sizeDelta = new Vector2(1920f, 1080f);
            ui.RevealHelper = ui.CardsScreen.AddComponent<CardRevealHelper>();
            ui.CardLayout = Child(ui.CardsScreen, "CardLayout").GetComponent<RectTransform>();
            ui.CardLayout.sizeDelta = new Vector2(1400f, 600f);
            // The bonus items show under the cards.
            ui.rewardCollection = Add<RewardCollection>(ui.CardsScreen, "BonusItems");
            ui.rewardCollection.gameObject.SetActive(true);
            ui.materialPrefab = Layout.Prefab("Material", typeof(Button), typeof(CraftingMaterialButton));
            // A glow per rarity.
            ui.RarityGlowPrefabs = System.Enum.GetNames(typeof(Card.ECardRarity)).Select(x => Layout.Prefab("RarityGlow" + x)).ToArray();
            ui.RewardAppearTime = 0.3f;
            ui.PerRewardDelay = 0.2f;
            Fill(prefab);
            return prefab;
        }

        /// <summary>A special offer screen, shown while its state machine is active.</summary>
        static GameObject SpecialOfferPrefab(string name)
        {
            GameObject prefab = Layout.Prefab(name);
            Machine(prefab, T("Inactive", "Activate", "Active"), T("*", "Deactivate", "Inactive"));
            SpecialOfferUI offer = prefab.AddComponent<SpecialOfferUI>();
            Globals globals = Object.FindObjectOfType<Globals>();
            offer.cardPrefab = globals.cardPrefab;
            offer.wildcardPrefab = globals.wildcardRewardUIPrefab;
            offer.feederCardPrefab = globals.feederCardPrefab;
            offer.detailsWindow = globals.cardDetailsWindow;
            foreach (string container in new[] { "Card1", "Card2", "Card3" })
            {
                offer.cardContainers.Add(Child(prefab, container));
            }
            foreach (string container in new[] { "Feeder1", "Feeder2", "Feeder3", "Feeder4" })
            {
                offer.feederCardContainers.Add(Child(prefab, container));
            }
            offer.materialImages.Add(Add<Image>(prefab, "Material1"));
            offer.materialImages.Add(Add<Image>(prefab, "Material2"));
            Fill(prefab);
            // The close button is the scene's.
            UnityEventTools.AddPersistentListener(Add<Button>(offer.ui, "CloseButton").onClick, offer.Deactivate);
            return prefab;
        }

        /// <summary>The shop screen, made while the shop is open: its tabs' item buttons and the gacha box.</summary>
        static GameObject ShopUIPrefab()
        {
            GameObject prefab = Layout.Prefab("ShopUI");
            ShopUI shop = prefab.AddComponent<ShopUI>();
            shop.gachaBoxUI = GachaBox(prefab);
            shop.packButtonPrefab = Layout.Prefab("PackButton", typeof(Button), typeof(ShopPackButton));
            // The pack's info button (its last child is the purchase area, which its tap buys).
            ShopPackButton pack = shop.packButtonPrefab.GetComponent<ShopPackButton>();
            UnityEventTools.AddPersistentListener(Add<Button>(shop.packButtonPrefab, "InfoButton").onClick, pack.ShowDetails);
            Child(shop.packButtonPrefab, "Purchase");
            shop.gemOfferButtonPrefab = Layout.Prefab("GemOfferButton", typeof(Button), typeof(GemOfferButton));
            shop.specialOfferButtonPrefab = Layout.Prefab("SpecialOfferButton", typeof(Button), typeof(SpecialOfferButton));
            // Stock images, by pack and gem offer kind (blank).
            shop.PackSprites = new List<Sprite>(new Sprite[System.Enum.GetValues(typeof(BaseShopPack.PackSpriteType)).Length]);
            shop.GemOfferSprites = new List<Sprite>(new Sprite[System.Enum.GetValues(typeof(GemOffer.GemOfferSpriteType)).Length]);
            Fill(prefab);
            return prefab;
        }

        /// <summary>
        /// The gacha box: its intro with the draw button, its content, and the well that brings the
        /// drawn prize up, with the buttons under the prize (again, or back to the intro).
        /// </summary>
        static GachaBoxUI GachaBox(GameObject parent)
        {
            GameObject box = Child(parent, "GachaBoxUI");
            Machine(box,
                T("Inactive", "Activate", "GachaBoxIntro"), T("GachaBoxIntro", "Content", "GachaBoxContent"),
                T("GachaBoxContent", "Back", "GachaBoxIntro"), T("GachaBoxIntro", "Open", "GachaBoxOpen"),
                T("GachaBoxOpen", "Reveal", "GachaBoxReveal"), T("GachaBoxReveal", "Open", "GachaBoxOpen"),
                T("GachaBoxReveal", "Back", "GachaBoxIntro"), T("GachaBoxOpen", "NotEnoughGems", "Inactive"),
                T("*", "Back", "Inactive"), T("*", "Close", "Inactive"));
            GachaBoxUI gacha = box.AddComponent<GachaBoxUI>();
            StateMachine machine = box.GetComponent<StateMachine>();
            gacha.gachaBoxIntro = Child(gacha.gameObject, "Intro");
            gacha.dipButtons = new List<Button> { Add<Button>(gacha.gachaBoxIntro, "DipButton") };
            UnityEventTools.AddStringPersistentListener(gacha.dipButtons[0].onClick, machine.SendEvent, "Open");
            UnityEventTools.AddStringPersistentListener(Add<Button>(gacha.gachaBoxIntro, "ContentButton").onClick, machine.SendEvent, "Content");
            gacha.gachaBoxPrice = new List<TextMeshProUGUI> { Add<TextMeshProUGUI>(gacha.gachaBoxIntro, "Price") };
            gacha.gachaBoxEndTime = new List<TextMeshProUGUI> { Add<TextMeshProUGUI>(gacha.gachaBoxIntro, "EndTime") };
            gacha.gachaBoxContent = Child(gacha.gameObject, "Content");
            gacha.gachaBoxPreviewLayout = Add<HorizontalLayoutGroup>(gacha.gachaBoxContent, "Preview");
            gacha.gachaBoxOpen = Child(gacha.gameObject, "Open");
            gacha.gachaBoxRevealedItemHolder = Child(gacha.gachaBoxOpen, "Prize");
            gacha.gachaBoxReveal = Child(gacha.gameObject, "Reveal");
            gacha.prizeRevealButtonFader = Add<CanvasGroup>(gacha.gachaBoxReveal, "PrizeButtons");
            UnityEventTools.AddStringPersistentListener(Add<Button>(gacha.prizeRevealButtonFader.gameObject, "AgainButton").onClick, machine.SendEvent, "Open");
            UnityEventTools.AddStringPersistentListener(Add<Button>(gacha.prizeRevealButtonFader.gameObject, "OKButton").onClick, machine.SendEvent, "Back");
            gacha.wellOffscreenY = -1500f;
            gacha.prizeOffscreenY = -600f;
            gacha.prizeInitialScale = 0.2f;
            gacha.prizeAppearTime = 0.5f;
            gacha.prizeNumSpins = 3;
            return gacha;
        }

        /// <summary>
        /// The map's part: the subscription window (bought from the gem tab, its gems collected
        /// each day) and the header's currency buttons, which lead to the gold conversion and the
        /// gem shop.
        /// </summary>
        internal static void MapScreens(FrontEnd frontEnd, GameObject parent)
        {
            Add<SubscriptionUI>(parent, "SubscriptionUI",
                T("Inactive", "Purchase", "Purchase"), T("Inactive", "Collect", "Collection"), T("*", "Deactivate", "Inactive"));

            MapHeaderUI header = frontEnd.header.AddComponent<MapHeaderUI>();
            Button gold = Add<Button>(frontEnd.header, "GoldButton");
            gold.onClick.AddListener(() => Singleton<GoldConversion>.Instance.Open());
            Button gems = Add<Button>(frontEnd.header, "GemsButton");
            gems.onClick.AddListener(() => Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Gems, "header"));
            header.currencyButtons = new[] { gold, gems };
            header.currencyPluses = new[] { Add<Image>(gold.gameObject, "Plus"), Add<Image>(gems.gameObject, "Plus") };
        }
    }
}
