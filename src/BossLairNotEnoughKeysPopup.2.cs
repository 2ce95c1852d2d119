/*
 * Key purchase popup. It shows gem prices for one and three keys, plus body text on key
 * regeneration timing that is rebuilt every frame. The static completion callback then places a
 * cached hero into a cached team slot. slotIdx and archToPlace are static so that callback can
 * read them; -1 or null means nothing to place, and both are cleared on disable.
 */
using System;
using UnityEngine;

public partial class BossLairNotEnoughKeysPopup : BossLairUIElement
{
	override public void Refresh()
	{
		rawLocButtonText = BUTTON_TEXT_KEY.Localise();
		singleGemText.text = string.Format(rawLocButtonText, 1.ToString());
		multipleGemText.text = string.Format(rawLocButtonText, 3.ToString());

		// Below the key cap the normal body text is used; at or above it, the maxed text is used.
		if (Singleton<BossLairManager>.Instance.NumBossLairKeys < Singleton<BossLairManager>.Instance.maxKeys)
			rawLocBodyText = BODY_TEXT_KEY.Localise();
		else
			rawLocBodyText = BODY_TEXT_MAXED_KEY.Localise();

		singleGemValueText.text = Singleton<BossLairManager>.Instance.gemCostPerKey.ToString();
		multipleGemValueText.text = (Singleton<BossLairManager>.Instance.gemCostPerKey * 3).ToString();

		Update();
	}

	void Update()
	{
		int timeTillNextKey = Singleton<BossLairManager>.Instance.TimeTillNextKey;

		// Text containing a "{2" placeholder also gets next-key and full-keys times. With a 3600s
		// interval, 600s to the next key, cap 5 and 2 keys held, full is 600 + 3600 × (5 − 2 − 1)
		// = 7800s; negative results clamp to zero.
		if (rawLocBodyText.IndexOf("{2") != -1)
		{
			bodyText.text = string.Format(rawLocBodyText, Singleton<BossLairManager>.Instance.gemCostPerKey.ToString(),
				new TimeSpan(0, 0, Mathf.Max(0, (int)Singleton<BossLairManager>.Instance.keyGainInterval)), // {1}: key gain interval
				new TimeSpan(0, 0, Mathf.Max(0, timeTillNextKey)), // {2}: time till next key
				new TimeSpan(0, 0, Mathf.Max(0, timeTillNextKey + (int)Singleton<BossLairManager>.Instance.keyGainInterval * (Singleton<BossLairManager>.Instance.maxKeys - Singleton<BossLairManager>.Instance.NumBossLairKeys - 1))) // {3}: time till full keys
				);
		}	
		else
		{
			bodyText.text = string.Format(rawLocBodyText, Singleton<BossLairManager>.Instance.gemCostPerKey.ToString(),
				new TimeSpan(0, 0, Mathf.Max(0, (int)Singleton<BossLairManager>.Instance.keyGainInterval)) // {1}: key gain interval
				);
		}
	}

	void OnDisable()
	{
		ClearCachedArch();
	}

	public void OnBuyOnePressed()
	{
		Singleton<BossLairManager>.Instance.BuyExtraKeys(1);
	}

	public void OnBuyMultiplePressed()
	{
		Singleton<BossLairManager>.Instance.BuyExtraKeys(3);
	}

	public static void OnKeyPurchaseComplete()
	{
		// With nothing cached the popup just closes.
		if (slotIdx == -1 || archToPlace == null)
		{
			Singleton<BossLairUI>.Instance.OnBackPressed();
			return;
		}

		// For a filled slot, MakeSpaceAtSlot is always called, and the hero is dropped in only
		// when it isn't already in the team and the team is incomplete; an empty slot takes the
		// hero directly.
		if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsTeamSlotFilled(slotIdx))
		{
			if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsInTeam(archToPlace))
			{
				Singleton<FrontEnd>.Instance.teamOrderWindow.MakeSpaceAtSlot(slotIdx);
			}
			else if (!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
			{
				Singleton<FrontEnd>.Instance.teamOrderWindow.MakeSpaceAtSlot(slotIdx);
				Singleton<FrontEnd>.Instance.teamOrderWindow.DropArchetypeIntoTeamSlot(slotIdx, archToPlace);
			}
			else
			{
				Singleton<FrontEnd>.Instance.teamOrderWindow.MakeSpaceAtSlot(slotIdx);
			}
		}
		else
		{
			Singleton<FrontEnd>.Instance.teamOrderWindow.DropArchetypeIntoTeamSlot(slotIdx, archToPlace);
		}

		Singleton<BossLairUI>.Instance.OnBackPressed();
	}

	public static void ClearCachedArch()
	{
		slotIdx = -1;
		archToPlace = null;
	}
}
