/*
 * Top bar showing the event timer, key count and next-key timer, with buttons that send state
 * machine events or open the keys popup. Each frame the count shows keys minus those assigned on
 * the hero select screen: 5 keys with 2 assigned reads "x3".
 */
using UnityEngine;

public partial class BossLairTopButtonBarLayer : BossLairUIElement
{
	override public void Refresh()
	{
		keysValue.text = Singleton<BossLairManager>.Instance.NumBossLairKeys.ToString();

		// At the cap Update stops writing the timer, so the dashes set here stay.
		if (Singleton<BossLairManager>.Instance.NumBossLairKeys >= Singleton<BossLairManager>.Instance.maxKeys)
			keyTimer.text = "--:--:--";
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
		Singleton<BossLairUI>.Instance.OpenNotEnoughKeysUI(-1, null);
	}

	void Update()
	{
		eventTimer.text = Singleton<BossLairManager>.Instance.BossEventTimeLeftString;

		if (Singleton<BossLairManager>.Instance.NumBossLairKeys < Singleton<BossLairManager>.Instance.maxKeys)
			keyTimer.text = Singleton<BossLairManager>.Instance.TimeTillNextKeyString;

		keysValue.text = "x" + (Singleton<BossLairManager>.Instance.NumBossLairKeys - BossLairHeroSelectScreen.KEYS_ASSIGNED).ToString();
	}
}
