/*
 * Runs a shop onboarding step that limits the shop to one configured pack, waits for it to be
 * bought, then shows a message after the card reveal and closes everything. The pack is saved in
 * the config by Id and looked up again on load. Entering SilverPackActive either sets up the shop
 * at once, if it is already open, or opens it and lets Update finish the setup once it reports
 * ShopOpen.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding
{
    public class FragmentsIntro3 : OnboardingStep
    {
        #region config
        protected class FragmentsIntro3Config : OnboardingStepConfig
		{

		}

        public override void GetConfig(ref ConfigBase o)
        {
            // The derived config is created before the base call so that the base fields land in
            // the object that later gets the pack Id, which the cast below relies on.
            o = new FragmentsIntro3Config();
            base.GetConfig(ref o);
            FragmentsIntro3Config config = (o as FragmentsIntro3Config);
            // A missing pack is saved as an empty string, and LoadConfig passes that string to
            // GetResource as the Id.
            config.pack = (pack != null) ? pack.Id : string.Empty;
        }

        public override void LoadConfig(object o)
        {
            base.LoadConfig(o);
            FragmentsIntro3Config config = (o as FragmentsIntro3Config);
            pack = ConfigResourceManager.Instance.GetResource<BaseShopPack>(config.pack);
        }

        public override void ApplyConfigPatches()
        {
            if (ConfigPatchManager.Instance != null)
            {
                ConfigPatchManager.Instance.ApplyConfigPatches<FragmentsIntro3Config>(this, false);
            }
        }
        #endregion

        public override bool SendEvent(string e)
        {
            // Events with no transition from the current state are not sent and are reported as
            // false.
            if (SM.HasTransition(e))
            {
                SM.SendEvent(e);
                return true;
            }

            return false;
        }

        #region shop helpers
        public override bool AllowUIDuringShop
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Disables navigation, currency and offer controls, then the buttons of every other pack,
        /// so that only the configured pack stays usable. That pack pulses, and clicking it removes
        /// the step's UI. Children without a ShopPackButton are left alone.
        /// </summary>
        private void EnablePackOnly()
        {
            DisableButton(ShopUI.Instance.backButton.gameObject);
            DisableButton(ShopUI.Instance.cardPacksButton.gameObject);
            DisableButton(ShopUI.Instance.gemOffersButton.gameObject);
            DisableButton(ShopUI.Instance.materialsButton.gameObject);
            ShopUI.Instance.dimmerButton.interactable = false;
            ShopUI.Instance.DisableSpecialOffersButton = true;
            ShopUI.Instance.gemsPricesButton.enabled = false;
            ShopUI.Instance.fragmentsPricesButton.enabled = false;
            foreach (Transform elem in ShopUI.Instance.itemsList.transform)
            {
                ShopPackButton button = elem.GetComponent<ShopPackButton>();
                if (button)
                {
                    if (button.Pack.Id != pack.Id)
                    {
                        DisableButton(elem.gameObject);
                        continue;
                    }
                    Transform layout = elem.GetChild(elem.childCount - 1);
                    AddPulse(layout.gameObject);
                    button.GetComponent<Button>().onClick.AddListener(delegate ()
                    {
                        DestroyUIElement();
                    });
                }
            }
        }
        #endregion

        protected override void Update()
        {
            if (SM.CurrentState == "SilverPackActive")
            {
                // This handles the case where entering SilverPackActive had to open the shop. Once
                // the shop reports ShopOpen, the setup runs here with Fragments selected, and
                // ShopAlreadySet stops it from repeating on later frames.
                if (Shop.Instance && Shop.Instance.SM.CurrentState == "ShopOpen" && !ShopAlreadySet)
                {
                    EnablePackOnly();
                    ShopUI.Instance.SelectCurrency(Globals.ECurrency.Fragments);
                    ShopAlreadySet = true;
                    CreateNextMessageUI(null);
                }
            }
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            switch (change.To)
            {
                case "SilverPackActive":
                    {
                        // If the shop is already open, the setup runs now and sets ShopAlreadySet
                        // so Update skips it; otherwise the setup waits in Update until the shop
                        // opens.
                        if (Shop.Instance && Shop.Instance.SM.CurrentState == "ShopOpen")
                        {
                            ShopUI.Instance.Refresh();
                            EnablePackOnly();
                            ShopAlreadySet = true;
                            CreateNextMessageUI(null);
                        }
                        else
                            Shop.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "fragments_onboarding");
                        break;
                    }
                case "BoughtPack":
                    {
                        OnboardingManager.Instance.CompleteStep(this, null);
                        break;
                    }
                case "AllCardsRevealed":
                    {
                        // Finish is sent only from this message's callback.
                        CreateNextMessageUI(delegate
                        {
                            SM.SendEvent("Finish");
                        });
                        break;
                    }
                case "Finished":
                    {
                        DestroyUIElement();
                        Destroy(gameObject);
                        if (CardOpeningUI.IsActive())
                            CardOpeningUI.Instance.SM.SendEvent("Deactivate");
                        Shop.Instance.SM.SendEvent("Close");
                        break;
                    }
            }
        }
    }
}
