/*
 * Quest objective that counts hero ability upgrades, either for one configured ability or for any
 * ability. It saves the ability as an id, empty meaning none, and resolves that id through the
 * resource manager on load. Progress comes from OnUpgradeAbility for each upgrade event and from
 * OnRefreshAbilities. OnRefreshAbilities looks only at qualifying heroes at the player's level cap
 * and compares each ability's level against that ability's own cap. Description adds hero
 * requirements only in the any-ability case, and a repeat-count line when quantity exceeds 1.
 */
using UnityEngine;

public class ObjectiveUpgradeAbility : ObjectiveBase
{
    protected class ObjectiveUpgradeAbilityConfig : ObjectiveConfig
    {
        /// <summary>Id of the ability; empty for any ability.</summary>
        public string ability;

        public ObjectiveUpgradeAbilityConfig()
        {
            this.ability = string.Empty;
        }
    }

    /// <summary>The ability whose upgrade counts; null for any ability.</summary>
    public ArchetypeAbility ability;

    public ObjectiveUpgradeAbility()
    {
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new ObjectiveUpgradeAbilityConfig();
        }
        base.GetConfig(ref o);
        ObjectiveUpgradeAbilityConfig objectiveUpgradeAbilityConfig = o as ObjectiveUpgradeAbilityConfig;
        // A null ability is saved as an empty id, the value LoadConfig treats as no specific
        // ability.
        objectiveUpgradeAbilityConfig.ability = ((!(this.ability == null)) ? this.ability.Id : string.Empty);
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        ObjectiveUpgradeAbilityConfig objectiveUpgradeAbilityConfig = o as ObjectiveUpgradeAbilityConfig;
        // Reset before the lookup, so an empty id or an unresolved one leaves null and the
        // objective counts any ability.
        this.ability = null;
        if (objectiveUpgradeAbilityConfig.ability != string.Empty)
        {
            this.ability = Singleton<ConfigResourceManager>.Instance.GetResource<ArchetypeAbility>(objectiveUpgradeAbilityConfig.ability);
            if (this.ability == null)
            {
                Debug.LogError("Could not find ability with id " + objectiveUpgradeAbilityConfig.ability);
            }
        }
    }

    public override void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ObjectiveUpgradeAbilityConfig>(this, false);
        }
    }

    public override string Description
    {
        get
        {
            string description = string.Empty;
            if (this.ability != null)
            {
                description = string.Format("Upgrade {0}".Localise("QS_UPGRADE_SPECIFIC_ABILITY"), this.ability.abilityName.Localise());
            }
            else
            {
                description = string.Format("Upgrade a Hero Ability".Localise("QS_UPGRADE_ANY_ABILITY"), this.quantity);
                // Hero-requirement lines are added only in this branch, so a description for a
                // specific ability never shows them.
                if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
                {
                    description += ObjectiveBase.LINE_BREAK;
                    description += string.Format("-{0}".Localise("QS_HERO_REQUIREMENT_CLASS"), Archetype.GetArchetypeClassString(base.GetComponent<Quest>().archetypeClass));
                }
                else if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
                {
                    description += ObjectiveBase.LINE_BREAK;
                    description += string.Format("-{0}".Localise("QS_HERO_REQUIREMENT_ELEMENT"), Card.GetElementString(base.GetComponent<Quest>().archetypeElement));
                }
                else if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
                {
                    description += ObjectiveBase.LINE_BREAK;
                    description += string.Format("-{0}".Localise("QS_HERO_REQUIREMENT_SPECIFIC"), base.GetComponent<Quest>().archetype.archetypeName.Localise());
                }
            }
            // For example, quantity 3 appends a line reading "-3 times" with the default text,
            // while quantity 1 or less adds nothing.
            if (this.quantity > 1)
            {
                description += ObjectiveBase.LINE_BREAK;
                description += string.Format("-{0} times".Localise("QS_N_TIMES"), this.quantity);
            }
            return description;
        }
    }

    /// <summary>
    /// Adds at most one progress step per call and returns 0 without a Quest component. Only heroes
    /// that pass the quest's hero check and sit exactly at the player's archetype level cap are
    /// considered.
    /// </summary>
    public int OnRefreshAbilities()
    {
        Quest quest = base.GetComponent<Quest>();
        if (quest)
        {
            if (this.ability)
            {
                foreach (Archetype archetype in Singleton<Session>.Instance.Player.Archetypes)
                {
                    if (quest.IsHeroCorrect(archetype) && archetype.Level == Singleton<Session>.Instance.Player.ArchetypeLevelCap)
                    {
                        foreach (ArchetypeAbility archetypeAbility in archetype.Abilities)
                        {
                            // Counts when this hero's own copy of the configured ability has
                            // reached its cap; the archetype id test skips entries whose owning
                            // archetype is another hero.
                            if (archetype.Id == archetypeAbility.Archetype.Id && archetypeAbility.Id == this.ability.Id && archetypeAbility.Level >= archetypeAbility.LevelCap)
                            {
                                return this.AddProgress(1);
                            }
                        }
                    }
                }
            }
            else
            {
                // The any-ability case inverts the test: progress is added only if no qualifying
                // hero has an ability below its cap. With no qualifying hero at all, the flag
                // stays false and progress is still added.
                bool hasUncappedAbility = false;
                foreach (Archetype archetype in Singleton<Session>.Instance.Player.Archetypes)
                {
                    if (quest.IsHeroCorrect(archetype) && archetype.Level == Singleton<Session>.Instance.Player.ArchetypeLevelCap)
                    {
                        foreach (ArchetypeAbility archetypeAbility in archetype.Abilities)
                        {
                            // Scanning continues after a hit; only whether any such ability exists
                            // matters.
                            if (archetypeAbility.Level < archetypeAbility.LevelCap)
                            {
                                hasUncappedAbility = true;
                            }
                        }
                    }
                }
                if (!hasUncappedAbility)
                {
                    return this.AddProgress(1);
                }
            }
        }
        return 0;
    }

    public int OnUpgradeAbility(Archetype archetype, ArchetypeAbility unlocked_ability)
    {
        // A null ability accepts every upgrade event; the archetype argument is not read, so any
        // hero's upgrade counts.
        if (this.ability == null || unlocked_ability.Id == this.ability.Id)
        {
            return this.AddProgress(1);
        }
        return 0;
    }

    public override void Go()
    {
        // Always opens the upgrade screen for the quest's hero, with no onboarding check.
        Singleton<TavernUI>.Instance.OpenUpgradeScreen(base.GetComponent<Quest>().archetype);
    }
}
