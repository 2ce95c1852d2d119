/*
 * Ability performer that summons a totem combatant into a free totem slot beside its owner. Its
 * config stores the totem combatant and the totem card by ID. GetDescription lists the totem's
 * health and the card's levelled effect values for a level change, and CreateTotem spawns the
 * totem at the ability's level with a CombatantAI added.
 */
using UnityEngine;
using AdvancedInspector;
using System.Collections.Generic;

public partial class ArchetypeAbilityCreateTotem : ArchetypeAbilityPerformer
{
    partial class ArchetypeAbilityCreateTotemConfig : ArchetypeAbilityPerformerConfig
    {
        public string combatantID;
        public string cardID;
    }

    /// <summary>
    /// The totem summoned beside the hero, and the card it plays.
    /// </summary>
    public Combatant CombatantPrefab;
    public Card TotemCard;

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new ArchetypeAbilityCreateTotemConfig();
        }

        base.GetConfig(ref o);
        ArchetypeAbilityCreateTotemConfig config = o as ArchetypeAbilityCreateTotemConfig;
        // Both references must be set before saving.
        config.combatantID = CombatantPrefab.Id;
        config.cardID = TotemCard.Id;
    }


    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        ArchetypeAbilityCreateTotemConfig config = o as ArchetypeAbilityCreateTotemConfig;

        // Missing references are logged and left null.
        TotemCard = ConfigResourceManager.Instance.GetResource<Card>(config.cardID);
        if (TotemCard == null)
        {
            Debug.LogError("Cannot find card with ID " + config.cardID);
        }

        CombatantPrefab = ConfigResourceManager.Instance.GetResource<Combatant>(config.combatantID);
        if (CombatantPrefab == null)
        {
            Debug.LogError("Cannot find combatant with ID " + config.combatantID);
        }
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<ArchetypeAbilityCreateTotemConfig>(this);
        }
    }

    /// <summary>
    /// A prev_level below 0 shows only the new value; otherwise each row reads like "12 -&gt; 15".
    /// </summary>
    public override List<KeyValuePair<string, string>> GetDescription(int prev_level, int new_level)
    {
        List<KeyValuePair<string, string>> description = new List<KeyValuePair<string, string>>();

        if (CombatantPrefab)
        {
            HealthData hd = CombatantPrefab.GetComponent<HealthData>();
            if (hd)
            {
                if (prev_level >= 0)
                {
                    description.Add(new KeyValuePair<string, string>("TOTEM_HEALTH".Localise(), string.Format("{0} -> {1}", hd.GetHealth(prev_level), hd.GetHealth(new_level))));
                }
                else
                {
                    description.Add(new KeyValuePair<string, string>("TOTEM_HEALTH".Localise(), string.Format("{0}", hd.GetHealth(new_level))));
                }
            }
        }

        // Find any attached effects
        if (TotemCard)
        {
            // Includes inactive children. Only effects implementing ICardLevelUp get a row, titled
            // by the effect.
            var effects = TotemCard.GetComponentsInChildren<CardEffectBase>(true);
            foreach (var e in effects)
            {
                var icard_level_up = e as ICardLevelUp;
                if (icard_level_up != null)
                {
                    if (prev_level >= 0)
                    {
                        description.Add(new KeyValuePair<string, string>(e.Title, string.Format("{0} -> {1}", icard_level_up.GetLevelValueDescription(prev_level), icard_level_up.GetLevelValueDescription(new_level))));
                    }
                    else
                    {
                        description.Add(new KeyValuePair<string, string>(e.Title, string.Format("{0}", icard_level_up.GetLevelValueDescription(new_level))));
                    }
                }
            }
        }

        return description;
    }

    public void CreateTotem(Combatant owner)
    {
        // Does nothing when there is no ability or its level is below 0.
        if (Ability && Ability.Level >= 0)
        {
            Debug.Log("CreateTotem");
            // The owner's slot is looked up two parents above its performer's transform; without
            // one, nothing is spawned.
            CombatantSlot owner_slot = owner.Performer.transform.parent.parent.GetComponent<CombatantSlot>();
            if (owner_slot)
            {
                Debug.Log("Found owner slot...");
                // The totem is instantiated before a free slot is known, so it is destroyed again
                // when none is free.
                GameObject go = Instantiate(CombatantPrefab.gameObject);
                Combatant combatant = go.GetComponent<Combatant>();
                TotemSlot ts = owner_slot.GetFreeTotemSlot();
                if (ts)
                {
                    Debug.Log("Set up combatant for totem");
                    // The ability level is passed for both level arguments, and a CombatantAI is
                    // added after setup.
                    Game.Instance.SetUpCombatant(combatant, owner.Faction, Ability.Level, Ability.Level, null, ts);
                    combatant.gameObject.AddComponent<CombatantAI>();
                }
                else
                {
                    Debug.LogError("No free totem slots");
                    Destroy(go);
                }
            }
        }
    }
}
