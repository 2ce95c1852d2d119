/*
 * Popup for spending gems to push a hero past its cooldown. Update rewrites the cost, cooldown and
 * push-count text every frame and closes the popup once the cooldown reaches zero. The static
 * slotIdx and archToShow carry the hero and its target slot. After a push, OnPushHeroComplete
 * sends the player to the keys popup when no key is free; otherwise it places the hero using the
 * same slot rules as the keys popup.
 */
using UnityEngine;
using TMPro;
using System;
using System.Collections.Generic;

public class BossLairPushHeroPopup : BossLairUIElement
{
	private const string BODY_TEXT_KEY = "BL_PUSH_HERO";

	public static int slotIdx;
	public static Archetype archToShow;

	[SerializeField]
	public TextMeshProUGUI bodyText;
	[SerializeField]
	public TextMeshProUGUI buttonGemsText;

	private string rawLocBodyText;

	public override void Refresh()
	{
		rawLocBodyText = BODY_TEXT_KEY.Localise();

		Update();
	}

	private void Update()
	{
		// With no hero set, Update leaves the text untouched.
		if(archToShow == null)
			return;

		int gemCost = Singleton<BossLairManager>.Instance.GetGemCostToPushArchetype(archToShow);
		int cooldown = Singleton<BossLairManager>.Instance.GetArchetypeCooldownSeconds(archToShow);
		int timesPushed = Singleton<BossLairManager>.Instance.GetArchetypeTimesPushed(archToShow);

		// A cooldown of zero or less closes the popup, whatever ended the cooldown.
		if(cooldown <= 0)
		{
			Singleton<BossLairUI>.Instance.OnBackPressed();
			return;
		}
		//Archetype name, lock timeout, gem cost, push count
		bodyText.text = string.Format(rawLocBodyText, archToShow.archetypeName.Localise(), 
										              new TimeSpan(0, 0, cooldown),
										              gemCost,
										              timesPushed.ToString());
		buttonGemsText.text = gemCost.ToString();
	}

	public void OnPushHeroPressed()
	{
		// The hero is wrapped in a one-item list for the purchase.
		Singleton<BossLairManager>.Instance.BuyPushHero(new List<Archetype>{archToShow});
	}
	
	public static void OnPushHeroComplete()
	{
		if(slotIdx == -1 || archToShow == null)
		{
			Singleton<BossLairUI>.Instance.OnBackPressed();
			return;
		}

		if(Singleton<BossLairManager>.Instance.NumAssignedHeroes >= Singleton<BossLairManager>.Instance.NumBossLairKeys)
		{
			// slotIdx is read into a local before closing, so the keys popup gets the slot cached
			// here.
			int temp = slotIdx;
			Singleton<BossLairUI>.Instance.OnBackPressed();
			Singleton<BossLairUI>.Instance.OpenNotEnoughKeysUI( temp, archToShow );
			return;
		}

		if(Singleton<FrontEnd>.Instance.teamOrderWindow.IsTeamSlotFilled(slotIdx))
		{
			if(Singleton<FrontEnd>.Instance.teamOrderWindow.IsInTeam(archToShow))
			{
				Singleton<FrontEnd>.Instance.teamOrderWindow.MakeSpaceAtSlot(slotIdx);
			}
			else if(!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
			{
				Singleton<FrontEnd>.Instance.teamOrderWindow.MakeSpaceAtSlot(slotIdx);
				Singleton<FrontEnd>.Instance.teamOrderWindow.DropArchetypeIntoTeamSlot(slotIdx, archToShow);
			}
			else
			{
				Singleton<FrontEnd>.Instance.teamOrderWindow.MakeSpaceAtSlot(slotIdx);
			}
		}
		else
		{
			Singleton<FrontEnd>.Instance.teamOrderWindow.DropArchetypeIntoTeamSlot(slotIdx, archToShow);
		}

		Singleton<BossLairUI>.Instance.OnBackPressed();
	}

	public static void ClearCachedArch()
	{
		slotIdx = -1;
		archToShow = null;
	}


}
