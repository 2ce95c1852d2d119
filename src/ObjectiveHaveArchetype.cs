/*
 * Requires the player to own heroes that satisfy the owning Quest's party requirement, optionally
 * at a minimum hero level. Progress comes from three calls. OnHireArchetype defers to the base
 * only when no level is required. OnArchetypeLevelUp adds one each time a hero reaches exactly
 * level. OnRefreshArchetypes recounts all qualifying heroes and moves progress to that count.
 * Description states the requirement and, for a nonzero level, shows the level one-based. Go
 * switches the world map to the tavern and opens either the upgrade screen or the hire screen,
 * depending on whether enough matching heroes are owned.
 */
using System;
using System.Collections.Generic;

public class ObjectiveHaveArchetype : ObjectiveArchetype
{
    protected class ObjectiveHaveArchetypeConfig : ObjectiveBase.ObjectiveConfig
    {
        public int level;
    }

    /// <summary>The zero-based hero level a hero must have reached to count; 0 for any.</summary>
    public int level;

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new ObjectiveHaveArchetypeConfig();
        }

        base.GetConfig(ref o);
        ObjectiveHaveArchetypeConfig myConfig = o as ObjectiveHaveArchetypeConfig;

        myConfig.level = this.level;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        ObjectiveHaveArchetypeConfig myConfig = o as ObjectiveHaveArchetypeConfig;

        this.level = myConfig.level;
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<ObjectiveHaveArchetypeConfig>(this);
        }
    }

    public override string Description
    {
        get
        {
            var desc = string.Empty;

            if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
            {
                desc = string.Format("Have {0} in your party".Localise("QS_HAVE_SPECIFIC_HERO"), GetComponent<Quest>().archetype.archetypeName.Localise());
            }
            else if (quantity > 1)
            {
                desc = string.Format("Have {0} Heroes in your party".Localise("QS_HAVE_HEROES"), quantity);
            }
            else
            {
                desc = "Have a Hero in your party".Localise("QS_HAVE_HERO");
            }

            if (level > 0)
            {
                // level is zero-based, so level 4 is shown as "Level 5 or above".
                desc += LINE_BREAK + string.Format("-Level {0} or above".Localise("QS_HERO_REQUIREMENT_LEVEL"), level + 1);
            }          

            return desc + GetRequirementString();
        }
    }

	public override int OnHireArchetype(Archetype a)
	{
        // With a level set, a fresh hire does not count here; such heroes are counted when they
        // level up to level or on a refresh.
        if (this.level > 0)
        {
            return 0;
        }

        return base.OnHireArchetype(a);
    }

	public int OnArchetypeLevelUp(Archetype archetype)
	{
		// The test is equality, not >=, so each hero adds one only when its level equals level:
		// with level 3, a hero leveling to 3 adds one and a hero leveling to 4 adds nothing.
		if (archetype.Level == level)
		{
			return this.AddProgress(1);
		}

		return 0;
	}

	#region Logic
	public int OnRefreshArchetypes()
	{
		// Each branch counts heroes that meet the requirement and are at or above level, then
		// passes count minus Progress so progress equals that count; for example, 3 matching
		// heroes with Progress 1 adds 2.
		if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
		{
            List<Archetype> archetypes = Singleton<Session>.Instance.Player.Archetypes.FindAll(x => x.Id == GetComponent<Quest>().archetype.Id && x.Level >= this.level);
            return this.AddProgress(archetypes.Count - this.Progress);
        }
		else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
		{
            List<Archetype> archetypes = Singleton<Session>.Instance.Player.Archetypes.FindAll(x => x.archetypeClass == GetComponent<Quest>().archetypeClass && x.Level >= this.level);
            return this.AddProgress(archetypes.Count - this.Progress);
        }
        else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
        {
            // An element requirement matches a hero that has the element among any of its
            // elements.
            List<Archetype> archetypes = Singleton<Session>.Instance.Player.Archetypes.FindAll(x => x.elements.Contains(GetComponent<Quest>().archetypeElement) && x.Level >= this.level);
            return this.AddProgress(archetypes.Count - this.Progress);
        }

        // With no party requirement, every hero at or above level counts.
        List<Archetype> allArchs = Singleton<Session>.Instance.Player.Archetypes.FindAll(x => x.Level >= this.level);
        return this.AddProgress(allArchs.Count - this.Progress);
    }
	#endregion

	#region Go
	public override void Go()
	{
		bool heroOwned = false;

        // heroOwned ignores level: a specific archetype only needs to be owned, and other
        // requirements need at least quantity matching heroes.
        if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
        {
            if (Singleton<Session>.Instance.Player.Archetypes.Find(x => x.Id == GetComponent<Quest>().archetype.Id) != null)
            {
                heroOwned = true;
            }
        }
        else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
        {
            List<Archetype> archetypes = Singleton<Session>.Instance.Player.Archetypes.FindAll(x => x.archetypeClass == GetComponent<Quest>().archetypeClass);

            if (archetypes.Count >= quantity)
            {
                heroOwned = true;
            }
        }
        else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
        {
            List<Archetype> archetypes = Singleton<Session>.Instance.Player.Archetypes.FindAll(x => x.elements.Contains(GetComponent<Quest>().archetypeElement));

            if (archetypes.Count >= quantity)
            {
                heroOwned = true;
            }
        }
        else
        {
            if (Singleton<Session>.Instance.Player.Archetypes.Count >= quantity)
            {
                heroOwned = true;
            }
        }

		// Switch to Tavern
		if( Singleton< WorldMap >.Instance.Campaign == true )
		{
			// In campaign view these two taps leave the campaign and open the tavern before the
			// tavern screens below are used.
			Singleton< WorldMap >.Instance.OnCampaignTapped();
			Singleton< WorldMap >.Instance.OnTavernTapped();
		}

		if (heroOwned == true)
		{
			if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
			{
				Singleton<TavernUI>.Instance.OpenUpgradeScreen(GetComponent<Quest>().archetype);
			}
			else
			{
				Singleton<TavernUI>.Instance.OpenUpgradeScreen();
			}
		}
		else
		{
		    Singleton<TavernUI>.Instance.OpenHireScreen();
        }
	}
    #endregion
}
