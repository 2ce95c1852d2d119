/// <summary>
/// Tracks damage dealt to monsters of a configured kind. OnDealDamage adds the damage amount to
/// progress when the damaged combatant has a MonsterInfo whose data matches monsterData, and
/// returns AddProgress's result; otherwise it returns 0. Description starts from monsterData's own
/// objective text for the quest quantity and adds one line for the owning Quest's party
/// requirement. Go opens the dungeon picker for monsterData with a callback that sets up the team.
/// </summary>
public class ObjectiveDealDamage : ObjectiveBase
{
	[System.Serializable]
	protected class ObjectiveDealDamageConfig : ObjectiveBase.ObjectiveConfig
	{
		public MonsterInfo.MonsterInfoData monsterData;
	}

	/// <summary>The kind of monster the damage has to be dealt to.</summary>
	public MonsterInfo.MonsterInfoData monsterData;

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new ObjectiveDealDamageConfig();
		}

		base.GetConfig(ref o);
		ObjectiveDealDamageConfig myConfig = o as ObjectiveDealDamageConfig;

		myConfig.monsterData = this.monsterData;
	}

	public override void LoadConfig(object o)
	{
        base.LoadConfig(o);
		ObjectiveDealDamageConfig myConfig = o as ObjectiveDealDamageConfig;

        this.monsterData = myConfig.monsterData;
    }

	public override void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<ObjectiveDealDamageConfig>(this);
		}
	}

    public override string Description
    {
        get
        {
			string description = monsterData.GetObjectiveDescription(quantity, this.GetType());

			if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
			{
				description += LINE_BREAK + string.Format("-Using {0}".Localise("QS_PARTY_REQUIREMENT_USING_SPECIFIC"), GetComponent<Quest>().archetype.archetypeName.Localise());
			}
			else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
			{
				description += LINE_BREAK + string.Format("-Using a {0} Hero".Localise("QS_PARTY_REQUIREMENT_USING_CLASS"), Archetype.GetArchetypeClassString(GetComponent<Quest>().archetypeClass));
			}
			else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
			{
				// Here the element goes into the format as the enum value itself, not through a
				// string helper.
				description += LINE_BREAK + string.Format("-Using a {0} Hero".Localise("QS_PARTY_REQUIREMENT_USING_ELEMENT"), GetComponent<Quest>().archetypeElement);
			}

			return description;
		}
	}

	#region Logic
	public int OnDealDamage(Combatant dealer, int amount, Combatant c)
	{
		MonsterInfo monsterTarget = c.GetComponent<MonsterInfo>();

		if (monsterTarget != null)
		{
			if (monsterData.Match(monsterTarget.Data) == true)
			{
				// Progress grows by damage, not by hits: a 250-damage hit on a matching monster
				// adds 250.
				return this.AddProgress(amount);
			}
		}

		return 0;
    }
	#endregion

	#region Go
	public override void Go()
	{
		GoToRelevantDungeonUI.Open(() => { SetUpTeam(); }, this.monsterData);
    }
	#endregion
}
