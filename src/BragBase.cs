/*
 * Base for brag objectives. Each subclass overrides the event hooks it needs and sets Failed when
 * the battle breaks its condition. Completed is simply the opposite of Failed. Most hooks do
 * nothing here, and OnBattleEnd clears Failed. A brag is also a config resource with an id, but
 * its config has no fields of its own, and it applies config patches on Awake.
 */
using System.Collections.Generic;
using UnityEngine;

public partial class BragBase : MonoBehaviour, IConfigResource
{
    [SerializeField] private ConfigId configId;

    /// <summary>
    /// Set by a subclass when the battle breaks the brag's condition; cleared at battle end.
    /// </summary>
    protected bool Failed { get; set; }

    #region IConfigResource
    public void GetConfig(ref ConfigBase configBase)
    {
        // Any config passed in is thrown away and a new empty BragConfig is returned in its place.
        configBase = new BragConfig();
        BragConfig config = configBase as BragConfig;
    }

    public void LoadConfig(object configBase)
    {
        BragConfig config = configBase as BragConfig;
    }

    public string Id { get => configId?.Value; }
    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    void Reset()
    {
        ResetId();
    }
    #endregion

    private void Awake()
    {
        ApplyConfigPatches();
    }

    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<BragConfig>(this, false);
        }
    }

    public class BragConfig : ConfigBase
    {
        public BragConfig()
        {
        }
    }
    /// <summary>
    /// A brag that never received an event still counts as completed, because Failed starts false.
    /// </summary>
    public bool Completed { get => !Failed; }

    public virtual string Description
    {
        get
        {
            return string.Empty;
        }
    }
    public virtual string BattleLogText
    {
        get
        {
            // By default the battle log shows the localised TextTag; brags with numeric parameters
            // override this instead.
            return TextTag.Localise();
        }
    }
    public virtual string TextTag
    {
        get
        {
            return string.Empty;
        }
    }

    // All active BragBases will get called for all events
    public virtual void OnCardUsed(Card card)
    {

    }
    public virtual void OnArchetypeChosen(Archetype archetype)
    {

    }
    public virtual void OnCheckArchetypeHealth()
    {

    }
    public virtual void OnArchetypeKilledByEffect(Combatant combatant, List<Card.ECardEffect> effects)
    {

    }
    public virtual void OnArchetypeResurrected(Combatant combatant)
    {

    }
    public virtual void OnTurnsElapsed(int turns)
    {

    }
    public virtual void OnBattleResolved()
    {

    }
    public virtual void OnBattleBegin()
    {

    }
    public virtual void OnBattleEnd(DungeonFlow.EGameMode gameMode, bool victory)
    {
        // Reset all brags that were failed
        Failed = false;
    }
    public virtual void Redeem()
    {

    }
}
