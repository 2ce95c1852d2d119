/*
 * Requires a number of abilities of abilityType across the player's heroes that the owning Quest
 * accepts. OnRefreshAbilities recounts from scratch on each call and hands the difference to
 * AddProgress, so progress follows the current count rather than accumulating. Go opens the tavern
 * upgrade screen for the quest's archetype.
 */
using System;

public class ObjectiveHaveAbilities : ObjectiveBase
{
	[System.Serializable]
	protected class ObjectiveHaveAbilityConfig : ObjectiveBase.ObjectiveConfig
	{
		public ArchetypeAbility.AbilityType abilityType;
	}

	/// <summary>The kind of ability that counts.</summary>
	public ArchetypeAbility.AbilityType abilityType;

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new ObjectiveHaveAbilityConfig();
		}

		base.GetConfig(ref o);
		ObjectiveHaveAbilityConfig myConfig = o as ObjectiveHaveAbilityConfig;

		myConfig.abilityType = this.abilityType;
	}

	public override void LoadConfig(object o)
	{
        base.LoadConfig(o);
		ObjectiveHaveAbilityConfig myConfig = o as ObjectiveHaveAbilityConfig;

        this.abilityType = myConfig.abilityType;
    }

	public override void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<ObjectiveHaveAbilityConfig>(this);
		}
	}

	public override string Description
	{
		get
		{
			switch (abilityType)
			{
				case ArchetypeAbility.AbilityType.Trait:
					return string.Format("QS_HAVE_ABILITY_TRAIT".Localise(), quantity);				

				case ArchetypeAbility.AbilityType.Active:
					return string.Format("QS_HAVE_ABILITY_ACTIVE".Localise(), quantity);

				case ArchetypeAbility.AbilityType.Passive:
					return string.Format("QS_HAVE_ABILITY_PASSIVE".Localise(), quantity);
			}			

			// Ability types outside the three cases get no text.
			return string.Empty;
		}
	}

	#region Logic

	public int OnRefreshAbilities()
	{
		Quest quest = GetComponent<Quest>();

		int count = 0;

		if (quest)
		{
			foreach (Archetype arch in Singleton<Session>.Instance.Player.Archetypes)
			{
				if (quest.IsHeroCorrect(arch))
				{
					foreach (var abilityData in arch.Abilities)
					{
						if (abilityType == abilityData.abilityType)
						{
							// Any ability with level 0 or higher is counted.
							if (abilityData.Level >= 0)
							{
								count++;
							}
						}
					}
				}
			}
		}

		// Passing count minus Progress moves progress to count: with Progress 2 and count 5 it
		// adds 3, and if count then drops to 1 the argument is -1.
		return AddProgress(count - Progress);
	}
	#endregion

	#region Go
	override public void Go()
    {
		Singleton<TavernUI>.Instance.OpenUpgradeScreen(GetComponent<Quest>().archetype);
	}
	#endregion
}
