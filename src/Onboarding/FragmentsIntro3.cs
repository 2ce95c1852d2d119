/*
 * Guides the player to buy one configured shop pack with fragments. The pack is saved to config by
 * Id and loaded back through ConfigResourceManager. Entering "SilverPackActive" locks down an open
 * shop right away, or opens the shop so Update can lock it down once it reaches "ShopOpen". The
 * lockdown disables the other packs and the navigation and pulses the target pack's purchase area.
 * "BoughtPack" completes the step, "AllCardsRevealed" shows a message that sends "Finish", and
 * "Finished" removes this step, any active card-opening screen and the shop.
 */
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;

namespace Onboarding
{
    public class FragmentsIntro3 : OnboardingStep
    {
        /// <summary>
        /// The only pack left clickable. Each ShopPackButton's pack Id is compared with this pack's
        /// Id.
        /// </summary>
        public BaseShopPack pack;

        private bool ShopAlreadySet;

        /// <summary>
        /// Stores the pack as a resource Id string rather than as an object reference.
        /// </summary>
        protected class FragmentsIntro3Config : OnboardingStepConfig
        {
            public string pack;
        }

        public FragmentsIntro3() : base()
        {
        }

        public override void GetConfig(ref ConfigBase o)
        {
            // The derived config is created before base is called, so the base fills its shared
            // fields on an object that can also hold pack.
            o = new FragmentsIntro3Config();

            base.GetConfig(ref o);

            FragmentsIntro3Config c = o as FragmentsIntro3Config;
            // A null pack is saved as an empty Id.
            c.pack = pack == null ? string.Empty : pack.Id;
        }

        public override void LoadConfig(object o)
        {
            base.LoadConfig(o);

            FragmentsIntro3Config c = o as FragmentsIntro3Config;
            pack = Singleton<ConfigResourceManager>.Instance.GetResource<BaseShopPack>(c.pack);
        }

        public override void ApplyConfigPatches()
        {
            if (Singleton<ConfigPatchManager>.Instance != null)
            {
                // Patches are applied typed as FragmentsIntro3Config. The step is skipped when no
                // patch manager exists.
                Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<FragmentsIntro3Config>(this, false);
            }
        }

        public override bool SendEvent(string e)
        {
            if (SM.HasTransition(e))
            {
                SM.SendEvent(e);
                return true;
            }
            return false;
        }

        public override bool AllowUIDuringShop => true;

        /// <summary>
        /// Needs pack to be set, because every row's pack Id is compared with pack.Id.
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

            foreach (Transform t in ShopUI.Instance.itemsList.transform)
            {
                ShopPackButton pb = t.GetComponent<ShopPackButton>();
                if (pb)
                {
                    if(pb.Pack.Id != pack.Id)
                    {
                        DisableButton(t.gameObject);
                    }
                    else
                    {
                        // The row's last child is taken as the purchase button's parent, so what
                        // gets the pulse depends on the child order of the row.
                        Transform purchaseButtonParent = t.GetChild(t.childCount - 1);
                        AddPulse(purchaseButtonParent.gameObject);

                        // Clicking the target pack removes the current message.
                        pb.GetComponent<Button>().onClick.AddListener(() =>
                        {
                            DestroyUIElement();
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Handles the case where the shop was opened on the state change and reaches "ShopOpen"
        /// later. This path also switches the shop to fragments currency.
        /// </summary>
        protected override void Update()
        {
            if (SM.CurrentState == "SilverPackActive" && Shop.Instance && Shop.Instance.SM.CurrentState == "ShopOpen" && !ShopAlreadySet)
            {
                EnablePackOnly();

                ShopUI.Instance.SelectCurrency(Globals.ECurrency.Fragments);

                ShopAlreadySet = true;
                CreateNextMessageUI();
            }
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            if (change.To == "SilverPackActive")
            {
                if (Shop.Instance && Shop.Instance.SM.CurrentState == "ShopOpen")
                {
                    // The open shop is refreshed before being restricted. Unlike the Update path,
                    // this branch does not call SelectCurrency.
                    ShopUI.Instance.Refresh();

                    EnablePackOnly();

                    ShopAlreadySet = true;
                    CreateNextMessageUI();
                }
                else
                {
                    // Update finishes the setup once the shop reports "ShopOpen", since
                    // ShopAlreadySet is still false.
                    Shop.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "fragments_onboarding");
                }
            }
            else if(change.To == "BoughtPack")
            {
                // The step counts as complete on purchase. Its state machine stays alive until
                // "AllCardsRevealed" and "Finished".
                Singleton<OnboardingManager>.Instance.CompleteStep(this);
            }
            else if(change.To == "AllCardsRevealed")
            {
                CreateNextMessageUI(() =>
                {
                    SM.SendEvent("Finish");
                });
            }
            else if(change.To == "Finished")
            {
                DestroyUIElement();
                GameObject.Destroy(this.gameObject);

                // A card-opening screen left open by the purchase is deactivated before the shop
                // is closed.
                if (CardOpeningUI.IsActive())
                {
                    CardOpeningUI.Instance.SM.SendEvent("Deactivate");
                }

                Shop.Instance.SM.SendEvent("Close");
            }
        }
    }
}
