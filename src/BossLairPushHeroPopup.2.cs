/*
 * Offers to spend gems on ending a hero's boss lair cooldown. The text shows cost, remaining
 * cooldown and times pushed, refreshes every frame and closes the popup once the cooldown reaches
 * zero. After purchase, the static OnPushHeroComplete places the cached hero into the cached slot.
 * When every key is already used, it closes and opens the keys popup with that slot and hero
 * instead.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class BossLairPushHeroPopup : BossLairUIElement
{
	override public void Refresh()
	{
		rawLocBodyText = BODY_TEXT_KEY.Localise();

		Update();
	}

	void Update()
	{
		if (archToShow == null)
			return;

		int gemCost = Singleton<BossLairManager>.Instance.GetGemCostToPushArchetype(archToShow);
		int cdseconds = Singleton<BossLairManager>.Instance.GetArchetypeCooldownSeconds(archToShow);
		int times = Singleton<BossLairManager>.Instance.GetArchetypeTimesPushed(archToShow);
			
		// Cooldown over, so there is nothing left to buy and the popup closes.
		if (cdseconds <= 0)
		{
			Singleton<BossLairUI>.Instance.OnBackPressed();
			return;
		}

		bodyText.text = string.Format(rawLocBodyText, archToShow.archetypeName.Localise(), new TimeSpan(0, 0, cdseconds), gemCost, times.ToString());
		buttonGemsText.text = gemCost.ToString();
	}

	public void OnPushHeroPressed()
	{
		(Singleton<BossLairManager>.Instance).BuyPushHero(new List<Archetype>()
		{
			archToShow
		});
	}

	public static void OnPushHeroComplete()
	{
		if (slotIdx == -1 || archToShow == null)
		{
			Singleton<BossLairUI>.Instance.OnBackPressed();
			return;
		}

		if (Singleton<BossLairManager>.Instance.NumAssignedHeroes >= Singleton<BossLairManager>.Instance.NumBossLairKeys)
		{
			// Copies are taken before closing so the values handed to the keys popup don't depend
			// on what closing does to the statics.
			int tempIdx = slotIdx;
			Archetype tempArch = archToShow;
			Singleton<BossLairUI>.Instance.OnBackPressed();
			Singleton<BossLairUI>.Instance.OpenNotEnoughKeysUI(tempIdx, tempArch);
			return;
		}

		// A filled slot always gets MakeSpaceAtSlot; the hero is dropped in only if it isn't
		// already in the team and the team is incomplete.
		if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsTeamSlotFilled(slotIdx))
		{
			if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsInTeam(archToShow))
			{
				Singleton<FrontEnd>.Instance.teamOrderWindow.MakeSpaceAtSlot(slotIdx);
			}
			else if (!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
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
