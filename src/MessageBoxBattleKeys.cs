/*
 * While a guild war is active, this popup recomputes every frame how many battle keys the player
 * may still buy and how long the war has left. It then fills its texts and rebinds its two buy
 * buttons. The single button buys one key. The max button buys every remaining key at the per-key
 * gem cost times that count, and is hidden when exactly one key remains. Either purchase destroys
 * the popup, and destroying it clears the controller's reference to it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public partial class MessageBoxBattleKeys : MonoBehaviour
{
    public Text Description;
    public Text KeysRemaining;
    public Text TimeRemaining;
    public Text SingleKeyBuyAmount;
    public Text SingleKeyCount;
    public Button SingleKeyBuyButton;
    public GameObject MaxKeyLayout;
    public Text MaxKeyBuyAmount;
    public Text MaxKeyCount;
    public Button MaxKeyBuyButton;

    #region Mono
    private void OnDestroy()
    {
        // Clears the reference so the controller does not keep pointing at the destroyed popup.
        Singleton<GuildWarController>.Instance.BattleKeysPopupInstance = null;
    }
    private void Update()
    {
        GuildWarEvent guildWar = Singleton<GuildWarController>.Instance.ActiveGuildWarEvent;

        if (guildWar == null)
        {
            return;
        }

        // For example, a limit of 5 with 3 already bought gives 2.
        int keysRemaining = guildWar.maximumPurchasableBattleKeys - Singleton<Session>.Instance.Player.BattleKeysPurchasedDuringCurrentWar;
        string timeRemaining = RealtimeManager.TimeSpanToString(new TimeSpan(0, 0, Singleton<GuildWarController>.Instance.SecondsToEndOfWar));

        //Populate UI
        Description.text = String.Format("GUILD_WARS_BUY_MORE_KEYS_DESC".Localise(), guildWar.maximumPurchasableBattleKeys);
        KeysRemaining.text = String.Format("GUILD_WARS_REMAINING_KEYS".Localise(), keysRemaining);
        TimeRemaining.text = String.Format("GUILD_WARS_REMAINING_WAR_DURATION".Localise(), timeRemaining);

        SingleKeyBuyAmount.text = Singleton<GuildWarController>.Instance.battleKeyGemsCost.ToString();
        SingleKeyCount.text = String.Format("GUILD_WARS_KEY_COUNT".Localise(), 1);

        // Update runs every frame, so without clearing, listeners would pile up and one click
        // would buy keys many times.
        SingleKeyBuyButton.onClick.RemoveAllListeners();
        SingleKeyBuyButton.onClick.AddListener(() =>
        {
            Singleton<GuildWarController>.Instance.PurchaseBattleKeys(1);
            Close();
        });

        if (keysRemaining == 1)
        {
            MaxKeyLayout.SetActive(false);
        }
        else
        {
            MaxKeyLayout.SetActive(true);
            MaxKeyBuyAmount.text = (Singleton<GuildWarController>.Instance.battleKeyGemsCost * keysRemaining).ToString();
            MaxKeyCount.text = String.Format("GUILD_WARS_KEY_COUNT".Localise(), keysRemaining);

            MaxKeyBuyButton.onClick.RemoveAllListeners();
            MaxKeyBuyButton.onClick.AddListener(() =>
            {
                // The lambda captures this frame's keysRemaining, so a click buys the count shown
                // at that moment.
                Singleton<GuildWarController>.Instance.PurchaseBattleKeys(keysRemaining);
                Close();
            });
        }
    }
    #endregion
    #region Public
    public void Close()
    {
        Destroy(gameObject);
    }
    #endregion
}
