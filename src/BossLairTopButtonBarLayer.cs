/*
 * Keeps the boss lair top bar showing the key count, the event countdown and the next-key
 * countdown, and turns its buttons into events on the shared BossLairUI state machine. Refresh
 * runs when the bar is enabled or when BossLairUI refreshes it, and Update rewrites the texts
 * every frame.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class BossLairTopButtonBarLayer : BossLairUIElement
{
    [SerializeField]
    TextMeshProUGUI keysValue;
    [SerializeField]
    TextMeshProUGUI eventTimer;
    [SerializeField]
    TextMeshProUGUI keyTimer;

    public override void Refresh()
    {
        keysValue.text = BossLairManager.Instance.NumBossLairKeys.ToString();

        // At or above the key cap, no next-key countdown applies, so a placeholder is shown;
        // Update then stops overwriting keyTimer.
        if (BossLairManager.Instance.NumBossLairKeys >= BossLairManager.Instance.maxKeys)
        {
            keyTimer.text = "--:--:--";
        }
    }

    public void OnInfoPressed()
    {
        BossLairUI.SM.SendEvent("Details");
    }

    public void OnMilestoneRewardsPressed()
    {
        BossLairUI.SM.SendEvent("ShowRewards");
    }

    public void OnDamageLeaderboardPressed()
    {
        BossLairUI.SM.SendEvent("ShowLeaderboard");
    }

    public void OnMoreKeysPressed()
    {
        BossLairUI.Instance.OpenNotEnoughKeysUI();
    }

    void Update()
    {
        eventTimer.text = BossLairManager.Instance.BossEventTimeLeftString;

        if (BossLairManager.Instance.NumBossLairKeys < BossLairManager.Instance.maxKeys)
        {
            keyTimer.text = BossLairManager.Instance.TimeTillNextKeyString;
        }
        // Keys already assigned in hero select are subtracted, so 5 keys with 2 assigned shows
        // "x3"; this overwrites the plain count set in Refresh.
        keysValue.text = "x" + (BossLairManager.Instance.NumBossLairKeys - BossLairHeroSelectScreen.KEYS_ASSIGNED);
    }
}
