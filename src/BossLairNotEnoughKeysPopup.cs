/*
 * Popup offered when the assigned heroes have used up the boss lair keys. It shows the prices for
 * buying one or three keys and a body text with key refill timers, which Update rewrites every
 * frame. The static slotIdx and archToPlace hold a pending hero placement: OnKeyPurchaseComplete
 * uses them after a purchase, and OnDisable resets them to -1 and null.
 */
using UnityEngine;
using TMPro;
using System;

public class BossLairNotEnoughKeysPopup : BossLairUIElement
{
	private const int MULTI_BUY_MULTIPLIER = 3;

	private const string BUTTON_TEXT_KEY = "BL_BUY_NUMBER";
	private const string BODY_TEXT_KEY = "BL_NOT_ENOUGH_KEYS_BODY";
	private const string BODY_TEXT_MAXED_KEY = "BL_NOT_ENOUGH_KEYS_MAXED_BODY";

	/// <summary>
	/// A slot of -1 or a null archetype means no placement is pending, and the purchase only closes
	/// the popup.
	/// </summary>
	public static int slotIdx;
	public static Archetype archToPlace;

	[SerializeField]
	public TextMeshProUGUI bodyText;
	[SerializeField]
	public TextMeshProUGUI singleGemText;
	[SerializeField]
	public TextMeshProUGUI multipleGemText;
	[SerializeField]
	public TextMeshProUGUI singleGemValueText;
	[SerializeField]
	public TextMeshProUGUI multipleGemValueText;

	private string rawLocBodyText;
	private string rawLocButtonText;

	public override void Refresh()
	{
		rawLocButtonText = BUTTON_TEXT_KEY.Localise();
		singleGemText.text = string.Format(rawLocButtonText, 1.ToString());
		multipleGemText.text = string.Format(rawLocButtonText, MULTI_BUY_MULTIPLIER.ToString());

		// The maxed body text is used once the player already holds maxKeys.
		if(Singleton<BossLairManager>.Instance.NumBossLairKeys < Singleton<BossLairManager>.Instance.maxKeys)
		{
			rawLocBodyText = BODY_TEXT_KEY.Localise();
		}
		else
		{
			rawLocBodyText = BODY_TEXT_MAXED_KEY.Localise();
		}

		singleGemValueText.text = Singleton<BossLairManager>.Instance.gemCostPerKey.ToString();
		// The multi-buy price is three times the single price, e.g. 50 per key gives "150".
		multipleGemValueText.text = (Singleton<BossLairManager>.Instance.gemCostPerKey * MULTI_BUY_MULTIPLIER).ToString();

		// Called at once so the body text is right before the first frame.
		Update();
	}

	private void Update()
	{
		//Update the timer
		int keyIn = Singleton<BossLairManager>.Instance.TimeTillNextKey;
		// Only a body string with a "{2" placeholder gets the timers: {0} cost, {1} interval, {2}
		// time to the next key, {3} time until full, computed as keyIn + interval × (maxKeys −
		// keys − 1); e.g. 120 + 600 × (5 − 2 − 1) = 1320 s.
		if(rawLocBodyText.IndexOf("{2") != -1)
		{
			bodyText.text = string.Format(rawLocBodyText, 
										              Singleton<BossLairManager>.Instance.gemCostPerKey.ToString(), 
										              new TimeSpan(0, 0, Mathf.Max(0, (int)Singleton<BossLairManager>.Instance.keyGainInterval)), 
										              new TimeSpan(0, 0, Mathf.Max(0, keyIn)), 
										              new TimeSpan(0, 0, Mathf.Max(0, keyIn + (int)Singleton<BossLairManager>.Instance.keyGainInterval * 
											          (Singleton<BossLairManager>.Instance.maxKeys - Singleton<BossLairManager>.Instance.NumBossLairKeys - 1))));
		}
		else
		{
			// Other body strings get only the cost and the key interval; every time value is
			// clamped to at least zero.
			bodyText.text = string.Format(rawLocBodyText, Singleton<BossLairManager>.Instance.gemCostPerKey.ToString(), 
												new TimeSpan(0, 0, Mathf.Max(0, (int)Singleton<BossLairManager>.Instance.keyGainInterval))); 
		}
		
	}

	private void OnDisable()
	{
		ClearCachedArch();
	}

	public void OnBuyOnePressed()
	{
		Singleton<BossLairManager>.Instance.BuyExtraKeys(1);
	}
	
	public void OnBuyMultiplePressed()
	{
		Singleton<BossLairManager>.Instance.BuyExtraKeys(MULTI_BUY_MULTIPLIER);
	}
	
	public static void OnKeyPurchaseComplete()
	{
		if(slotIdx == -1 || archToPlace == null)
		{
			Singleton<BossLairUI>.Instance.OnBackPressed();
			return;
		}

		// If the slot is filled: a hero already in the team only makes space there, and an
		// incomplete team makes space and drops the hero in; otherwise space is made. An empty
		// slot just receives the hero.
		if(Singleton<FrontEnd>.Instance.teamOrderWindow.IsTeamSlotFilled(slotIdx))
		{
			if(Singleton<FrontEnd>.Instance.teamOrderWindow.IsInTeam(archToPlace))
			{
				Singleton<FrontEnd>.Instance.teamOrderWindow.MakeSpaceAtSlot(slotIdx);
			}
			else if(!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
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
