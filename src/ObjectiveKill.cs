/*
 * Quest objective for killing monsters that match a stored monster description. The description is
 * saved into and restored from a nested config object. OnKill adds one progress for each matching
 * kill, and Go opens the dungeon picker for that monster with a callback that sets up the team.
 * Description appends a line for any party requirement on the sibling Quest component.
 */
using UnityEngine;

public partial class ObjectiveKill : ObjectiveBase
{
	protected partial class ObjectiveKillConfig : ObjectiveConfig
	{
		public MonsterInfo.MonsterInfoData monsterData;
	}

	/// <summary>The kind of monster to kill.</summary>
	public MonsterInfo.MonsterInfoData monsterData;

	public ObjectiveKill()
	{
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			// Creating the derived config here lets base.GetConfig fill the shared fields into the
			// same object and lets the cast below succeed.
			o = new ObjectiveKillConfig();
		}
		
		base.GetConfig(ref o);
		ObjectiveKillConfig ok = o as ObjectiveKillConfig;
		
		ok.monsterData = this.monsterData;
	}
	
	public override void LoadConfig(System.Object o)
	{
		base.LoadConfig(o);
		ObjectiveKillConfig ok = o as ObjectiveKillConfig;
		
		this.monsterData = ok.monsterData;
	}

	public override void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<ObjectiveKillConfig>(this);
		}
	}
	public override string Description
	{
		get
		{
			string description = monsterData.GetObjectiveDescription(quantity, GetType ());

			// Each of these requirements adds one line naming the required hero, class or element;
			// any other requirement value adds nothing.
			if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
			{
				description += LINE_BREAK + string.Format (StringExtension.Localise("-Using {0}", "QS_PARTY_REQUIREMENT_USING_SPECIFIC"), GetComponent<Quest>().archetype.archetypeName.Localise());
			}
			else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
			{
				description += LINE_BREAK + string.Format (StringExtension.Localise("-Using a {0} Hero", "QS_PARTY_REQUIREMENT_USING_CLASS"), Archetype.GetArchetypeClassString(GetComponent<Quest>().archetypeClass));
			}
			else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
			{
				description += LINE_BREAK + string.Format (StringExtension.Localise("-Using a {0} Hero", "QS_PARTY_REQUIREMENT_USING_ELEMENT"), Card.GetElementString(GetComponent<Quest>().archetypeElement));
			}

			return description;
		}
	}
	
	public int OnKill(Combatant killer, Combatant c)
	{
		MonsterInfo mi = c.GetComponent<MonsterInfo>();

		// A combatant without a MonsterInfo component gives no progress, and the killer is never
		// checked.
		if (mi != null && monsterData.Match(mi.Data))
		{
			return AddProgress(1);
		}
		
		return 0;
	}
	
	bool IsValid(Dungeon d)
	{
		return d.ContainsMonster(monsterData);
	}
	
	public override void Go()
	{
		GoToRelevantDungeonUI.Open(delegate { SetUpTeam (); }, monsterData);
	}
}
