/*
 * Requires a number of cards in the player's collection that pass the inherited ObjectiveCards
 * filters plus a minimum card level. Match rejects cards below level before calling the base
 * filters. OnRefreshCardCount recounts the whole collection and hands count minus Progress to
 * AddProgress, so progress tracks the current count. Go first sends the onboarding manager an
 * event and opens card management only when that call returns false.
 */
using System;

public class ObjectiveHaveCards : ObjectiveCards
{
	[System.Serializable]
	protected class ObjectiveHaveCardsConfig : ObjectiveCards.ObjectiveCardsConfig
	{
		public int level;
	}

	/// <summary>The zero-based card level a card must have reached to count; 0 for any.</summary>
	public int level;

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new ObjectiveHaveCardsConfig();
		}

		base.GetConfig(ref o);
		ObjectiveHaveCardsConfig myConfig = o as ObjectiveHaveCardsConfig;

		myConfig.level = this.level;
	}

	public override void LoadConfig(object o)
	{
        base.LoadConfig(o);
		ObjectiveHaveCardsConfig myConfig = o as ObjectiveHaveCardsConfig;

        this.level = myConfig.level;
    }

	public override void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<ObjectiveHaveCardsConfig>(this);
		}
	}

	// Checks against additional parameters (eg. Level)
	public override bool Match(Card card)
	{
		// With level 0, every card whose Level is non-negative passes this check.
		if (card.Level < level)
		{
			return false;
		}

		return base.Match(card);
	}

	#region Logic
	public int OnRefreshCardCount()
	{
		int count = 0;

		foreach (Card card in Singleton<Session>.Instance.Player.Collection)
		{
			if (Match(card) == true)
			{
				count++;
			}
		}

		return AddProgress(count - Progress);
	}
	#endregion

	public override string Description
	{
		get
		{
			var desc = string.Empty;

			if (quantity > 1)
			{
				desc = string.Format("Have {0} ACTION cards".Localise("QS_HAVE_ACTION_CARDS"), quantity);
			}
			else
			{
				desc = "Have an ACTION card".Localise("QS_HAVE_ACTION_CARD");
			}

			if (level > 0)
			{
				// level is zero-based, so level 2 reads as "Level 3 or above".
				desc += LINE_BREAK + string.Format("-Level {0} or above".Localise("QS_CARD_REQUIREMENT_MINIMUM_LEVEL"), level + 1);
			}

			return GetRequirementString() == string.Empty ? desc : desc + GetRequirementString();
		}
	}

	#region Go
	public override void Go()
    {
		if (!Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("ObjectiveOpenCardManagement"))
		{
			// When a required party archetype exists, card management opens with that archetype
			// and true passed in.
			if (GetRequiredPartyArchetype() == null)
			{
				Singleton<CardManagement>.Instance.Open();
			}
			else
			{
				UnityEngine.Debug.Log(GetRequiredPartyArchetype());
				Singleton<CardManagement>.Instance.Open(GetRequiredPartyArchetype(), true);
			}
		}		
	}
	#endregion
}
