/*
 * Card effect that answers an attack on its owner by copying a chosen effect from the same card
 * onto the attacker, with optional particles. Mode decides which handler acts: OnAttacked for
 * strikes or OnBreached for centre breaches; the other handler returns at once. OnAttacked also
 * filters strikes by tag through Match, and answers each attacker only once until Update next
 * clears AlreadyAttacked. GetConfig and LoadConfig round-trip Mode, the triggered effect (saved by
 * Id and found again on load) and ModifierTypes. UpdateModifiers rebuilds ModifierTypes from the
 * buff tags passed in plus the effect's own BuffTypes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[AddComponentMenu("Card/Effects/CombatantAttackResponse")]
public partial class CombatantAttackResponse : CardEffectBase
{
    public CombatantAttackResponse()
    {
    }

    /// <summary>
    /// A null o gets this effect's own config type, so base.GetConfig fills the shared fields on
    /// it. The triggered effect is saved only as its Id, or an empty string when none is set.
    /// ModifierTypes is copied into a new list, so later changes to the component do not reach the
    /// saved config.
    /// </summary>
    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new CombatantAttackResponseConfig();
        }
        base.GetConfig(ref o);
        CombatantAttackResponseConfig combatantAttackResponseConfig = o as CombatantAttackResponseConfig;
        combatantAttackResponseConfig.mode = this.Mode;
        combatantAttackResponseConfig.triggeredEffectID = (!(this.TriggeredEffect != null) ? string.Empty : this.TriggeredEffect.Id);
        combatantAttackResponseConfig.modifierTypes = ((this.ModifierTypes == null) ? new List<string>() : new List<string>(this.ModifierTypes));
    }

    /// <summary>
    /// The triggered effect is found again by Id among the active CardEffectBase components under
    /// the parent Card, this one included. With no Card parent, TriggeredEffect keeps whatever it
    /// held before. An Id that matches nothing leaves it null and logs an error, and both handlers
    /// then do nothing, because each needs a TriggeredEffect.
    /// </summary>
    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        CombatantAttackResponseConfig config = o as CombatantAttackResponseConfig;
        this.Mode = config.mode;
        Card card = base.GetComponentInParent<Card>();
        if (card != null)
        {
            List<CardEffectBase> source = card.GetComponentsInChildren<CardEffectBase>().ToList<CardEffectBase>();
            this.TriggeredEffect = source.Find((CardEffectBase x) => x.Id == config.triggeredEffectID);
            if (this.TriggeredEffect == null)
            {
                Debug.LogError("Cannot find card effect with ID " + config.triggeredEffectID);
            }
        }
        // This is a copy, so the component and the loaded config never share one list.
        this.ModifierTypes = new List<string>(config.modifierTypes);
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<CombatantAttackResponseConfig>(this, false);
        }
    }

    private void Start()
    {
        // Replaces the set made by the field initializer, so each started instance begins with no
        // remembered attackers.
        this.AlreadyAttacked = new HashSet<Combatant>();
    }

    public event AdvancedInspector.GenericEventHandler OnDataChanged;

    public void DataChanged()
    {
    }

    /// <summary>
    /// An empty ModifierTypes matches every strike. Otherwise at least one tag must be shared:
    /// ModifierTypes ["A"] matches modifiers ["A","B"] but not ["C"].
    /// </summary>
    public bool Match(List<string> modifiers)
    {
        return this.ModifierTypes.Count == 0 || modifiers.Intersect(this.ModifierTypes).Count<string>() > 0;
    }

    /// <summary>
    /// Rebuilds ModifierTypes in place from the non-empty tags of buff_types (null counts as none),
    /// followed by the non-empty tags of BuffTypes. It returns true only if the new list differs
    /// from the old one. The comparison is order-sensitive and counts duplicates. For example, an
    /// old list ["A"] with buff_types tagged ["A"] and no own BuffTypes gives false.
    /// </summary>
    public bool UpdateModifiers(List<BuffType> buff_types)
    {
        // The old tags are copied before Clear, because the same list object is then refilled.
        List<string> previousModifierTypes = new List<string>();
        previousModifierTypes.AddRange(this.ModifierTypes);
        this.ModifierTypes.Clear();
        if (buff_types != null)
        {
            using (List<BuffType>.Enumerator enumerator = buff_types.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    string tag = enumerator.Current.GetTag();
                    if (tag != string.Empty)
                    {
                        this.ModifierTypes.Add(tag);
                    }
                }
            }
        }
        using (List<BuffType>.Enumerator ownBuffEnumerator = this.BuffTypes.GetEnumerator())
        {
            while (ownBuffEnumerator.MoveNext())
            {
                string ownTag = ownBuffEnumerator.Current.GetTag();
                if (ownTag != string.Empty)
                {
                    this.ModifierTypes.Add(ownTag);
                }
            }
        }
        bool modifiersChanged = false;
        if (!this.ModifierTypes.SequenceEqual(previousModifierTypes))
        {
            modifiersChanged = true;
        }
        return modifiersChanged;
    }

    /// <summary>
    /// An incoming effect with the same Id ends this one.
    /// </summary>
    public override bool ShouldBeTerminatedBy(CardEffectBase incoming_effect)
    {
        return incoming_effect.Id == this.Id;
    }

    public override void Update()
    {
        base.Update();
        // Clearing on every update means AlreadyAttacked only drops repeat strikes from one
        // attacker within the same update.
        this.AlreadyAttacked.Clear();
    }

    /// <summary>
    /// Acts only in OnCentreBreached mode. Unlike OnAttacked, it skips both Match and
    /// AlreadyAttacked, so every breach clones the effect again.
    /// </summary>
    public void OnBreached(Combatant attacker, Combatant defender)
    {
        if (this.Mode != CombatantAttackResponse.EMode.OnCentreBreached)
        {
            return;
        }
        if (attacker && this.TriggeredEffect)
        {
            Debug.Log(string.Concat(new object[]
            {
                "Respond to breach from ",
                attacker,
                " with ",
                this.TriggeredEffect
            }));
            // The clone is parented under the attacker and activated, so it lives on the attacker
            // even if the template object is inactive.
            GameObject clone = UnityEngine.Object.Instantiate<GameObject>(this.TriggeredEffect.gameObject);
            clone.transform.parent = attacker.transform;
            clone.SetActive(true);
            // For a boss lair boss owner, the clone's ICardLevelUp values are set to the boss
            // combat level before the attacker is told of the effect.
            if (this.Owner.IsBossLairBoss)
            {
                ICardLevelUp cardLevelUp = clone.GetComponent(typeof(ICardLevelUp)) as ICardLevelUp;
                cardLevelUp.ComputeLevelValues(Singleton<BossLairManager>.Instance.BossCombatLevel);
            }
            // The attacker is told of the clone before OnApply runs on it.
            attacker.OnEffectAdded(clone);
            CardEffectBase cloneEffect = clone.GetComponent<CardEffectBase>();
            if (this.Owner.IsBossLairBoss)
            {
                clone.SetActive(true);
            }
            if (cloneEffect)
            {
                cloneEffect.OnApply(attacker.gameObject);
            }
            if (this.ParticleEffectPrefab && defender && defender.Performer && defender.Performer.Slot)
            {
                GameObject particleObject = UnityEngine.Object.Instantiate<GameObject>(this.ParticleEffectPrefab);
                if (particleObject)
                {
                    // The particles use the arena-centre attachment's position with x taken from
                    // the hip attachment. Without that attachment, they fall back to the
                    // defender's slot.
                    Transform attachment = attacker.Performer.GetAttachment(AttachmentPoint.ArenaCentre);
                    if (attachment)
                    {
                        Vector3 position = attachment.position;
                        position.x = attacker.Performer.GetAttachment(AttachmentPoint.Hip).position.x;
                        particleObject.transform.position = position;
                        particleObject.transform.rotation = attachment.rotation;
                    }
                    else
                    {
                        particleObject.transform.position = defender.Performer.Slot.transform.position;
                        particleObject.transform.rotation = defender.Performer.Slot.transform.rotation;
                    }
                    // An auto-destroy component is added when the prefab has none, so each spawned
                    // particle object is given one.
                    ParticleSystemAutoDestroy particleSystemAutoDestroy = particleObject.GetComponent<ParticleSystemAutoDestroy>();
                    if (particleSystemAutoDestroy == null)
                    {
                        particleObject.AddComponent<ParticleSystemAutoDestroy>();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds the suffix used to describe the trigger. OnCentreBreached always gives
    /// "_WHEN_MELEE_ATTACKED". OnAttacked with exactly one tag, such as ["A"], gives
    /// "_WHEN_A_ATTACKED". Zero tags or two or more give "_WHEN_ATTACKED".
    /// </summary>
    public string GetAttackTypeTag()
    {
        if (this.Mode == CombatantAttackResponse.EMode.OnCentreBreached)
        {
            return "_WHEN_MELEE_ATTACKED";
        }
        if (this.Mode == CombatantAttackResponse.EMode.OnAttacked && this.ModifierTypes.Count == 1)
        {
            return string.Format("_WHEN_{0}_ATTACKED", this.ModifierTypes[0]);
        }
        return "_WHEN_ATTACKED";
    }

    /// <summary>
    /// Checks run in order: the mode, then the tag Match, then that both attacker and
    /// TriggeredEffect exist, then whether this attacker was already answered since the last
    /// Update.
    /// </summary>
    public void OnAttacked(Combatant attacker, Combatant defender, List<string> modifiers)
    {
        if (this.Mode != CombatantAttackResponse.EMode.OnAttacked)
        {
            return;
        }
        if (!this.Match(modifiers))
        {
            return;
        }
        if (attacker && this.TriggeredEffect)
        {
            if (this.AlreadyAttacked.Contains(attacker))
            {
                Debug.Log("Already responded to strike from " + attacker + " - ignoring...");
            }
            else
            {
                // The attacker is recorded before the clone is made, so a second strike from it in
                // the same update is only logged.
                this.AlreadyAttacked.Add(attacker);
                Debug.Log(string.Concat(new object[]
                {
                    "Respond to strike from ",
                    attacker,
                    " with ",
                    this.TriggeredEffect
                }));
                // Unlike OnBreached, the clone is activated here only for a boss lair boss owner.
                // Otherwise it keeps the template's active state.
                GameObject clone = UnityEngine.Object.Instantiate<GameObject>(this.TriggeredEffect.gameObject);
                clone.transform.parent = attacker.transform;
                if (this.Owner.IsBossLairBoss)
                {
                    ICardLevelUp cardLevelUp = clone.GetComponent(typeof(ICardLevelUp)) as ICardLevelUp;
                    cardLevelUp.ComputeLevelValues(Singleton<BossLairManager>.Instance.BossCombatLevel);
                }
                attacker.OnEffectAdded(clone);
                CardEffectBase cloneEffect = clone.GetComponent<CardEffectBase>();
                if (this.Owner.IsBossLairBoss)
                {
                    clone.SetActive(true);
                }
                if (cloneEffect)
                {
                    cloneEffect.OnApply(attacker.gameObject);
                }
                if (this.ParticleEffectPrefab && defender && defender.Performer && defender.Performer.Slot)
                {
                    GameObject particleObject = UnityEngine.Object.Instantiate<GameObject>(this.ParticleEffectPrefab);
                    if (particleObject)
                    {
                        // Strike particles always appear at the defender's slot.
                        particleObject.transform.position = defender.Performer.Slot.transform.position;
                        particleObject.transform.rotation = defender.Performer.Slot.transform.rotation;
                        ParticleSystemAutoDestroy particleSystemAutoDestroy = particleObject.GetComponent<ParticleSystemAutoDestroy>();
                        if (particleSystemAutoDestroy == null)
                        {
                            particleObject.AddComponent<ParticleSystemAutoDestroy>();
                        }
                    }
                }
            }
        }
    }

    protected partial class CombatantAttackResponseConfig : CardEffectBaseConfig
    {
        public CombatantAttackResponseConfig()
        {
        }

        public CombatantAttackResponse.EMode mode;
        public string triggeredEffectID;
        public List<string> modifierTypes = new List<string>();
    }

    /// <summary>What the response reacts to: being struck, or an enemy coming close (a melee attack).</summary>
    public enum EMode
    {
        OnAttacked,
        OnCentreBreached
    }

    /// <summary>
    /// Defaults to answering strikes.
    /// </summary>
    public EMode Mode = EMode.OnAttacked;

    /// <summary>The effect (on the same card) copied onto the attacker.</summary>
    public CardEffectBase TriggeredEffect;

    /// <summary>When set, this response ends with that effect (see CardSequencer).</summary>
    public CardEffectBase LinkLifetimeToEffect;

    /// <summary>Particles shown at the defender when the response fires.</summary>
    public GameObject ParticleEffectPrefab;

    /// <summary>The effect's own buff types, whose tags follow those passed to UpdateModifiers.</summary>
    public List<BuffType> BuffTypes = new List<BuffType>();

    /// <summary>Tags of the attacks this responds to; empty responds to all.</summary>
    public List<string> ModifierTypes = new List<string>();

    /// <summary>
    /// Attackers already answered since the last Update; Start and Update reset it.
    /// </summary>
    private HashSet<Combatant> AlreadyAttacked = new HashSet<Combatant>();
}
