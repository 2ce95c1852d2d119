/*
 * Abstract base for quest objectives about gaining feeder cards, optionally limited to one rarity.
 * GetConfig copies specificRarity and rarity into a nested config object, LoadConfig copies them
 * back, and Go passes the same pair to the dungeon picker as its filter. Subclasses decide through
 * OnAddFeederCard how much progress each gained card gives.
 */
using UnityEngine;
using System;
using Onboarding;

public abstract partial class ObjectiveFeederCards : ObjectiveBase
{
	protected partial class ObjectiveHaveFeederCardsConfig : ObjectiveConfig
	{
		public bool specificRarity;
		public Card.ECardRarity rarity;
	}

	/// <summary>When set, only feeder cards of rarity count.</summary>
	public bool specificRarity;

	public Card.ECardRarity rarity;

	/// <summary>
	/// Called by QuestManager when the player gains a feeder card; returns how much progress it made.
	/// </summary>
	public abstract int OnAddFeederCard(FeederCard c);

	protected ObjectiveFeederCards ()
	{
	}

	bool IsSpecificRarity()
	{
		return specificRarity;
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new ObjectiveHaveFeederCardsConfig();
		}

		// Creating the derived config type before calling base lets the base fill its shared
		// fields into the same object and lets the cast below succeed.
		base.GetConfig(ref o);
		ObjectiveHaveFeederCardsConfig oc = o as ObjectiveHaveFeederCardsConfig;

		oc.specificRarity = this.specificRarity;
		oc.rarity = this.rarity;
	}

	public override void LoadConfig(System.Object o)
	{
		base.LoadConfig(o);
		ObjectiveHaveFeederCardsConfig oc = o as ObjectiveHaveFeederCardsConfig;

		this.specificRarity = oc.specificRarity;
		this.rarity = oc.rarity;
	}

	public override void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<ObjectiveHaveFeederCardsConfig>(this);
		}
	}

	public override void Go()
	{
		GoToRelevantDungeonUI.Open(delegate {
		}, specificRarity, rarity);
	}

}
