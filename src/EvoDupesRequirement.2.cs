/*
 * Looks up how many duplicate cards and how much gold an evolution needs, keyed by card rarity
 * plus either an evolution level or a stat-increase category. The lookup list can be replaced by
 * config patches, which Awake applies once the base Awake has run. GetConfig places the current
 * list into a new config object, and LoadConfig takes the list back from one.
 */
using System;

public partial class EvoDupesRequirement : Singleton<EvoDupesRequirement>, IConfigResource
{
    public EvoDupesRequirement()
    {

    }
    protected override void Awake()
    {
        base.Awake();

        // If no ConfigPatchManager instance exists yet, nothing is patched and the serialized list
        // stays as it is.
        ApplyConfigPatches();
    }

    public DupesRequirement getDupes(Card.ECardRarity rarity, int evoLevel)
    {
        // A missing list gives null, the same result as no match, so callers must check for null
        // in both cases.
        if (dupesRequirements == null)
        { return null; }
        // FindIndex returns the first match, so if two entries share a rarity and level, for
        // example two Rare level-2 entries, the earlier one is always returned.
        int index = dupesRequirements.FindIndex(x => x.rarity == rarity && x.evoLevel == evoLevel);
        if (index > -1)
            return dupesRequirements[index];
        return null;
    }

    public DupesRequirement getDupes(Card.ECardRarity rarity, string category)
    {
        if (dupesRequirements == null)
        { return null; }
        // Categories must match exactly, case included, and the first matching entry wins as
        // above.
        int index = dupesRequirements.FindIndex(x => x.rarity == rarity && x.evolutionStatIncreaseCategory.Equals(category));
        if (index > -1)
            return dupesRequirements[index];
        return null;
    }
    #region Config

    [Serializable]
    public partial class DupesRequirement
    {
        public DupesRequirement()
        {

        }

        public override string ToString()
        {
            return rarity.ToString() + " - Evo: " + evoLevel + " - Dupes: " + numDupesRequired + " - Cost: " + goldCostToEvo;
        }

        public string GetEvolveUpDescription(int value, string effects)
        {
            // Builds a key from effects, so "ATTACK" gives EVO_DUPES_ATTACK_INCREASE, localises
            // it, and puts value into its {0} placeholder.
            return string.Format(("EVO_DUPES_" + effects + "_INCREASE").Localise(), value);
        }
    }

    protected class EvoDupesRequirementConfig : ConfigBase
    {
        public EvoDupesRequirementConfig()
        {

        }
    }

    public void GetConfig(ref ConfigBase o)
    {
        // Whatever o held is replaced with a new config object, and only the list reference is set
        // on it.
        o = new EvoDupesRequirementConfig();
        EvoDupesRequirementConfig _o = o as EvoDupesRequirementConfig;
        _o.dupesRequirements = dupesRequirements;
    }

    public void LoadConfig(object o)
    {
        EvoDupesRequirementConfig _o = o as EvoDupesRequirementConfig;
        // o must be an EvoDupesRequirementConfig; any other type makes _o null and this line
        // throws.
        dupesRequirements = _o.dupesRequirements;
    }

    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<EvoDupesRequirementConfig>(this);
        }
    }

    public string Id
    {
        get
        {
            // A null configId gives a null Id rather than throwing.
            return (configId == null) ? null : configId.Value;
        }
    }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset in the editor when the component is added or reset, which gives it a fresh
    /// config id.
    /// </summary>
    void Reset()
    {
        ResetId();
    }

    #endregion
}
