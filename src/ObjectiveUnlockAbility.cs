/*
 * Quest objective that counts hero ability unlocks, either of one configured ability or of any
 * ability. The ability is saved to config as its id, empty when none, and resolved back through
 * the resource manager on load, with an error logged when the id is unknown. Progress arrives
 * through OnUnlockAbility for each unlock event. It also arrives through OnRefreshAbilities, which
 * scans the player's qualifying heroes for an already unlocked copy. Description and Go read the
 * owning Quest component for its party requirement and hero.
 */
using Onboarding;
using UnityEngine;

public class ObjectiveUnlockAbility : ObjectiveBase
{
    protected class ObjectiveUnlockAbilityConfig : ObjectiveConfig
    {
        /// <summary>Id of the ability; empty for any ability.</summary>
        public string ability;

        public ObjectiveUnlockAbilityConfig()
        {
            this.ability = string.Empty;
        }
    }

    /// <summary>The ability whose unlock counts; null for any ability.</summary>
    public ArchetypeAbility ability;

    public ObjectiveUnlockAbility()
    {
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new ObjectiveUnlockAbilityConfig();
        }
        base.GetConfig(ref o);
        ObjectiveUnlockAbilityConfig objectiveUnlockAbilityConfig = o as ObjectiveUnlockAbilityConfig;
        // Only the id is stored; a null ability becomes the empty string, which LoadConfig reads
        // back as no specific ability.
        objectiveUnlockAbilityConfig.ability = ((!(this.ability == null)) ? this.ability.Id : string.Empty);
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        ObjectiveUnlockAbilityConfig objectiveUnlockAbilityConfig = o as ObjectiveUnlockAbilityConfig;
        // Cleared first, so an empty id or a failed lookup both leave null, the any-ability case.
        this.ability = null;
        if (objectiveUnlockAbilityConfig.ability != string.Empty)
        {
            this.ability = Singleton<ConfigResourceManager>.Instance.GetResource<ArchetypeAbility>(objectiveUnlockAbilityConfig.ability);
            if (this.ability == null)
            {
                Debug.LogError("Could not find ability with id " + objectiveUnlockAbilityConfig.ability);
            }
        }
    }

    public override void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ObjectiveUnlockAbilityConfig>(this, false);
        }
    }

    public override string Description
    {
        get
        {
            string text = string.Empty;
            if (this.ability != null)
            {
                // With no specific ability the count is shown instead; for example, quantity 3
                // gives "Unlock 3 abilities" with the default text.
                text = string.Format("Unlock {0}".Localise("QS_UNLOCK_ABILITY"), this.ability.abilityName.Localise());
            }
            else
            {
                text = string.Format("Unlock {0} abilities".Localise("QS_UNLOCK_ABILITIES"), this.quantity);
            }
            // At most one hero-requirement line is appended, chosen by the quest's party
            // requirement; other requirement values add nothing.
            if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
            {
                text += ObjectiveBase.LINE_BREAK;
                text += string.Format("-{0}".Localise("QS_HERO_REQUIREMENT_CLASS"), Archetype.GetArchetypeClassString(base.GetComponent<Quest>().archetypeClass));
            }
            else if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
            {
                text += ObjectiveBase.LINE_BREAK;
                text += string.Format("-{0}".Localise("QS_HERO_REQUIREMENT_ELEMENT"), Card.GetElementString(base.GetComponent<Quest>().archetypeElement));
            }
            else if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
            {
                text += ObjectiveBase.LINE_BREAK;
                text += string.Format("-{0}".Localise("QS_HERO_REQUIREMENT_SPECIFIC"), base.GetComponent<Quest>().archetype.archetypeName.Localise());
            }
            return text;
        }
    }

    /// <summary>
    /// Adds at most one progress step per call, returning the result of AddProgress(1) at the first
    /// hero that passes the quest's hero check and owns the configured ability. Returns 0 when no
    /// specific ability is set or no Quest component is present.
    /// </summary>
    public int OnRefreshAbilities()
    {
        Quest component = base.GetComponent<Quest>();
        if (this.ability != null && component)
        {
            foreach (Archetype archetype in Singleton<Session>.Instance.Player.Archetypes)
            {
                if (component.IsHeroCorrect(archetype))
                {
                    foreach (ArchetypeAbility archetypeAbility in archetype.Abilities)
                    {
                        // A level of zero or more counts as unlocked; a negative level does not.
                        if (this.ability.Id == archetypeAbility.Id && archetypeAbility.Level >= 0)
                        {
                            return this.AddProgress(1);
                        }
                    }
                }
            }
        }
        return 0;
    }

    public int OnUnlockAbility(Archetype archetype, ArchetypeAbility unlocked_ability)
    {
        // A null ability accepts every unlock; the archetype argument is not read here.
        if (this.ability == null || unlocked_ability.Id == this.ability.Id)
        {
            // The onboarding event fires only for unlocks that count toward this objective.
            Singleton<OnboardingManager>.Instance.SendEvent("UnlockAbility");
            return this.AddProgress(1);
        }
        return 0;
    }

    public override void Go()
    {
        // When onboarding reports it handled the party-screen event, the quest UI is told to quit
        // instead of opening the upgrade screen.
        if (!Singleton<OnboardingManager>.Instance.SendEvent("ObjectiveOpenPartyScreen"))
        {
            Singleton<TavernUI>.Instance.OpenUpgradeScreen(base.GetComponent<Quest>().archetype);
        }
        else
        {
            Singleton<QuestUI>.Instance.GetComponent<StateMachine>().SendEvent("Quit");
        }
    }
}
