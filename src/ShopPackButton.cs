/*
 * Shows one shop tile for a pack. Assigning Pack fills the title, image and price and chooses
 * between the price block and the free-pack info. Update then keeps the countdowns current from
 * the Shop singleton's per-pack second counts, keyed by pack Id. ShowPrice switches the price
 * between gems and fragments, IsOnboardingPack makes the gem price read 0 for the pack the
 * onboarding step points to, and ShowDetails queues a message box with the pack's name and
 * description.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class ShopPackButton : MonoBehaviour
{
    private BaseShopPack pack;

    public Text title;
    public Image packImage;

    /// <summary>The price label, and the currency icons beside it.</summary>
    public Text inset;
    public GameObject gemsImage;
    public GameObject fragmentsImage;
    public Color gemsTextColor = Color.white;
    public Color fragmentsTextColor = Color.white;

    /// <summary>The price block, hidden on free packs.</summary>
    public GameObject price;

    /// <summary>The countdown of a limited-time pack.</summary>
    public GameObject timerParent;
    public Text timeLeft;

    /// <summary>A free pack's countdown to its next claim, or the claim prompt.</summary>
    public GameObject freePackInfo;
    public Text freePackInfoText;
    public Color countdownColor = Color.white;
    public Color claimColor = Color.white;

    public BaseShopPack Pack
    {
        get { return pack; }
        set 
        { 
            pack = value;
            title.text = value.PackName.Localise();

            // Every pack starts on the gem price here; ShowPrice can switch it to fragments later.
            gemsImage.SetActive(true);
            fragmentsImage.SetActive(false);
            inset.text = value.Price.ToString();
            inset.color = gemsTextColor;

            // Packs without their own sprite use the shop's shared sprite list, indexed by the
            // pack's SpriteType cast to int.
            if(value.sprite.IsNull)
                packImage.sprite = Singleton<ShopUI>.Instance.PackSprites[(int)value.SpriteType];
            else
                packImage.sprite = value.sprite.GetReference();

            if (IsOnboardingPack(pack))
            {
                inset.text = "0";
            }

            // The setter only hides the timer when the server has no countdown for this Id; it
            // never turns the timer on.
            if (!Singleton<Shop>.Instance.ServerCardPacksSecondsLeft.ContainsKey(value.Id))
                timerParent.SetActive(false);

            price.SetActive(!value.isFreePack);
            freePackInfo.SetActive(value.isFreePack);
        }
    }

    /// <summary>
    /// The pack the active pack step guides to while it waits for the purchase: the server gives
    /// it free with the step's cards.
    /// </summary>
    public static bool IsOnboardingPack(BaseShopPack pack)
    {
        // Once "PayForPacks" is completed no pack counts; before that, only a pack whose Id
        // matches the current BuyCards step's pack does, and none does when there is no such step.
        if (Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("PayForPacks"))
            return false;
        Onboarding.BuyCards onboarding_step = Singleton<Onboarding.OnboardingManager>.Instance.GetStep<Onboarding.BuyCards>();
        return onboarding_step != null && onboarding_step.pack.Id == pack.Id;
    }

    public void ShowDetails()
    {
        if (Pack != null)
        {
            MessageBoxManager instance = Singleton<MessageBoxManager>.Instance;
            // The message is the localised name, a blank line and the description, queued with
            // pause set and a single OK button.
            string message = Pack.PackName.Localise() + ":\n\n" + Pack.Description;
            bool pause = true;
            List<MessageBox.ButtonData> buttons = new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) };
            instance.Enqueue(message, pause, buttons);
        }
    }

    public void HideDetails()
    {

    }

    private void Update()
    {
        if (Singleton<Shop>.Instance.ServerCardPacksSecondsLeft.ContainsKey(Pack.Id))
        {
            // The seconds become a TimeSpan shown in constant format, so 3725 gives 01:02:05.
            TimeSpan time = new TimeSpan(0, 0, Singleton<Shop>.Instance.ServerCardPacksSecondsLeft[Pack.Id]);
            timeLeft.text = string.Format("{0:c}", time);

            // A limited-time pack's tile removes itself once its count reaches 0 or below.
            if (Singleton<Shop>.Instance.ServerCardPacksSecondsLeft[Pack.Id] <= 0)
                Destroy(gameObject);
        }

        // Free packs show the countdown in the countdown colour while seconds remain, and the
        // claim prompt in the claim colour once the count reaches 0 or below.
        if (Pack.isFreePack && Singleton<Shop>.Instance.ServerSecondsToNextFreePacks.ContainsKey(Pack.Id))
        {
            if (Singleton<Shop>.Instance.ServerSecondsToNextFreePacks[Pack.Id] > 0)
            {
                TimeSpan time = new TimeSpan(0, 0, (int)Singleton<Shop>.Instance.ServerSecondsToNextFreePacks[Pack.Id]);
                freePackInfoText.text = string.Format("{0:c}", time);
                freePackInfoText.color = countdownColor;
            }
            else
            {
                freePackInfoText.text = "FREE_PACK_CLAIM_NOW".Localise ();
                freePackInfoText.color = claimColor;
            }
        }
    }

    public void ShowPrice(Globals.ECurrency currency)
    {
        // When this object carries a UIDesaturate, the price colour is left as it is; otherwise it
        // takes the currency's colour. Currencies other than fragments and gems change nothing.
        UIDesaturate noMoney = GetComponent<UIDesaturate>();

        if (currency == Globals.ECurrency.Fragments)
        {
            gemsImage.SetActive(false);
            fragmentsImage.SetActive(true);
            inset.text = Pack.FragmentsPrice.ToString();
            if (!noMoney) inset.color = fragmentsTextColor;
        }
        else if (currency == Globals.ECurrency.Gems)
        {
            gemsImage.SetActive(true);
            fragmentsImage.SetActive(false);
            inset.text = IsOnboardingPack(Pack) ? "0" : Pack.Price.ToString();
            if (!noMoney) inset.color = gemsTextColor;
        }
    }
}
