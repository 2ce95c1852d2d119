/*
 * Runs a card's play sequence: it turns card-level triggers, action events and finished effects
 * into firings of the CardSequenceElement entries in Sequencer, and it applies each effect to its
 * targets. FireCardTrigger, FireActionTrigger and OnEffectFinished each walk Sequencer. New
 * elements created during those walks are staged in NewSequencerElements and merged afterwards,
 * because the list can't grow while it is being enumerated. ApplyEffectToTargets filters the
 * targets and gives every surviving target its own copy of the effect, along with any follow-up
 * effects. Every attached object is tracked in SpawnedEffects, and Update destroys the card object
 * once the card is WaitingToFinish and all of those objects are gone.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using AdvancedInspector;

[DisallowMultipleComponent]
public partial class CardSequencer : MonoBehaviour, IDataChanged
{
    public event GenericEventHandler OnDataChanged;
    public void DataChanged()
    {
    }
    /// <summary>
    /// Cached in Awake from the same GameObject, so this is null before Awake runs or when no Card
    /// component is present.
    /// </summary>
    public Card Card
    {
        get { return _Card; }
    }

    public ActionBase Action
    {
        get { return _Action; }
    }

    /// <summary>
    /// Returns the live list that Update and OnEffectFinished mutate, not a snapshot, so callers
    /// should not keep it across frames expecting it to stay fixed.
    /// </summary>
    public List<GameObject> GetSpawnedEffects()
    {
        return SpawnedEffects;
    }

    /// <summary>
    /// Must run before any trigger method, because AddNewElements relies on NewSequencerElements,
    /// which is only created here.
    /// </summary>
    protected void Awake()
    {
        _Card = gameObject.GetComponent<Card>();
        _Action = gameObject.GetComponent<ActionBase>();
        NewSequencerElements = new List<CardSequenceElement>();

        // Each serialized element is initialised once, before the first trigger can fire it.
        foreach (var node in Sequencer)
        {
            node.Init();
        }

        ValidateFollowOnEffects();
    }

    /// <summary>
    /// Editor-time checks only: it fills in each element's back-reference to this engine and logs
    /// configuration errors without changing behaviour.
    /// </summary>
    void OnValidate()
    {
        for (int i = 0; i < Sequencer.Count; i++)
        {
            if (Sequencer[i] != null && Sequencer[i].Engine == null)
            {
                Sequencer[i].Engine = this;
            }

            // An ActionEvent element fires only when FireActionTrigger receives exactly its
            // SourceActionEvent, so a name the action never emits means the element can never
            // fire.
            if (Sequencer[i].WhenToTrigger == TriggerType.ActionEvent)
            {
                List<string> accepted_events = new List<string>();
                ActionBase action = GetComponent<ActionBase>();
                if (action)
                {
                    action.GetAcceptedOutputEvents(ref accepted_events);
                }

                if (!accepted_events.Contains(Sequencer[i].SourceActionEvent))
                {
                    Debug.LogError("Card Sequencer is expecting and event called \"" + Sequencer[i].SourceActionEvent + "\" but the card doesnt have one : " + this);
                }
            }

            foreach (var effect in Sequencer[i].TargetEffects)
            {
                if (effect == null)
                {
                    Debug.LogError("Card Sequencer has a null entry in TargetEffects " + this);
                    continue;
                }
            }
        }

        // The attribute blocks adding a second sequencer in the inspector; this check also reports
        // a duplicate that got there some other way.
        CardSequencer[] sequencers = GetComponents<CardSequencer>();
        if (sequencers.Length > 1)
        {
            Debug.LogError("Card " + gameObject.name + " has more than one card sequencer");
        }

        ValidateFollowOnEffects();
    }

    /// <summary>
    /// Undoes the "Targeted"/"TargetedFriendly" highlights that OnCardPlayed put on targeted cards,
    /// using each targeting's cached targets rather than reacquiring them.
    /// </summary>
    void OnDestroy()
    {
        List<CardTargeting> targetings = Card.GetEffectsToCast<CardTargeting>();

        foreach (var targeting in targetings)
        {
            if (targeting)
            {
                List<GameObject> targets = targeting.GetCachedTargets();
                if (targets != null)
                {
                    foreach (var target in targets)
                    {
                        if (target != null)
                        {
                            Card card = target.GetComponent<Card>();

                            if (card && card.CardButton)
                            {
                                // The particle name must match the one chosen in OnCardPlayed for
                                // the same faction, or the highlight would be left running.
                                if (targeting.TargetFaction == Targeting.ETargetFaction.Friendly)
                                {
                                    card.CardButton.ShutdownParticleEffect("TargetedFriendly");
                                }
                                else
                                {
                                    card.CardButton.ShutdownParticleEffect("Targeted");
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    private void ValidateFollowOnEffects()
    {

    }

    /// <summary>
    /// With no ActionBase, the action events are skipped but matching sequence elements still fire.
    /// </summary>
    public void FireCardTrigger(TriggerType trigger_type)
    {
        if (Action)
        {
            switch (trigger_type)
            {
                // Casting only starts the action's charge phase; the matching OnCharged call later
                // moves it to PerformAction.
                case TriggerType.OnCast:
                    {
                        Action.FireEvent("BeginCharging");
                    }
                    break;
                // Dodges are rolled and buffs refreshed before the base damage and heal
                // percentages are locked, so the locked values reflect the buff state at the
                // moment charging ends.
                case TriggerType.OnCharged:
                    {
                        CheckForTargetsDodging();

                        Card.UpdateBuffs();
                        // The true argument includes inactive children, so effects that are not
                        // yet enabled also get their value frozen.
                        var bases = Card.GetComponentsInChildren<DealBaseDamagePercentage>(true);
                        foreach (var b in bases)
                        {
                            b.LockInCachedValue();
                        }
                        var healbases = Card.GetComponentsInChildren<HealBasePercentage>(true);
                        foreach (var b in healbases)
                        {
                            b.LockInCachedValue();
                        }

                        // Any effects still active on the casting card itself are removed and
                        // destroyed before the action performs.
                        if (Card)
                        {
                            List<CardEffectBase> card_effects = Card.GetActiveEffectsOfType<CardEffectBase>();
                            foreach (var effect in card_effects)
                            {
                                Card.OnEffectRemoved(effect);
                                Destroy(effect.gameObject);
                            }
                        }

                        Action.FireEvent("PerformAction");
                    }
                    break;
            }
        }

        // Elements can queue new elements while this loop runs; they are merged only after it
        // ends, so they never fire during the same trigger.
        foreach (var element in Sequencer)
        {
            if (element.WhenToTrigger == trigger_type)
            {
                element.Fire();
                if(trigger_type == TriggerType.OnCharged || trigger_type == TriggerType.OnCast)
                    CheckForTargetsDodging();//need to check dodging after trigger a card action
            }
        }
        AddNewElements();
    }

    /// <summary>
    /// Fires only ActionEvent elements whose SourceActionEvent equals the given name exactly; an
    /// unknown name fires nothing but still merges staged elements.
    /// </summary>
    public void FireActionTrigger(string trigger_name)
    {
        foreach (var element in Sequencer)
        {
            if (element.WhenToTrigger == TriggerType.ActionEvent)
            {
                if (element.SourceActionEvent == trigger_name)
                {
                    element.Fire();
                }
            }
        }
        AddNewElements();
    }

    /// <summary>
    /// Called when a spawned effect ends; it chains any EffectFinished elements keyed to that
    /// effect object and stops tracking it.
    /// </summary>
    public void OnEffectFinished(CardEffectBase effect)
    {
        // Searches the effect's own object and its parents, which finds the target it was attached
        // to by AttachEffectToTarget.
        EffectTarget effect_target = effect.GetComponentInParent<EffectTarget>();
        if (effect_target)
        {
            effect_target.OnEffectRemoved(effect);
        }

        foreach (var element in Sequencer)
        {
            // Matching is by GameObject identity, so clones made in ApplyEffectToTarget need the
            // per-clone elements created there to chain correctly.
            if (element.WhenToTrigger == TriggerType.EffectFinished && element.SourceEffect != null && element.SourceEffect.gameObject == effect.gameObject)
            {
                element.Fire();
            }
        }
        // Removing the effect from SpawnedEffects is what lets Update destroy the card once the
        // card is WaitingToFinish and nothing else remains.
        AddNewElements();
        SpawnedEffects.Remove(effect.gameObject);
    }

    /// <summary>
    /// Moves elements staged during a Sequencer walk into Sequencer, then empties the staging list
    /// so no element is added twice.
    /// </summary>
    private void AddNewElements()
    {
        foreach (var element in NewSequencerElements)
        {
            Sequencer.Add(element);
        }
        NewSequencerElements.Clear();
    }

    /// <summary>
    /// A card with no ActionBase counts as finished straight away.
    /// </summary>
    public bool IsActionFinished()
    {
        bool finished = true;

        if (Action)
        {
            if (Action.CurrentState != ActionBase.State.Finished)
            {
                finished = false;
            }
        }

        return finished;
    }

    void Update()
    {
        // Walks backwards so RemoveAt does not shift entries that are still to be visited; the
        // null test also catches destroyed Unity objects.
        for (int i = SpawnedEffects.Count - 1; i >= 0; i--)
        {
            GameObject effect = SpawnedEffects[i];
            if (effect == null)
            {
                SpawnedEffects.RemoveAt(i);
            }
        }

        if (Card)
        {
            // Both state checks run in the same frame, in this order.
            if (Card.CurrentState == Card.ECardState.PerformingAction)
            {
                if (IsActionFinished())
                {
                    Card.OnActionFinished();
                }
            }
            // The card object is destroyed only after every effect it spawned has been destroyed
            // or reported finished.
            if (Card.CurrentState == Card.ECardState.WaitingToFinish)
            {
                if (SpawnedEffects.Count == 0)
                {
                    Destroy(gameObject);
                }
            }
        }
    }

    /// <summary>
    /// Filters the targets from the effect's Targeting, then puts the original effect on the first
    /// target and an instantiated copy on each further target. With no valid target left, the
    /// effect object is destroyed. Perk effects are skipped entirely unless the card's
    /// PerkActivator is perked up.
    /// </summary>
    public void ApplyEffectToTargets(GameObject effect)
    {
        bool exaggerate = false;
        bool perked = false;
        string perked_effect_prefix = string.Empty;

        PerkActivator perk_activator = GetComponent<PerkActivator>();

        // Returning here leaves a perk effect unapplied and undestroyed when there is no activator
        // or it is not perked up.
        if (effect.GetComponent<Perk>())
        {
            exaggerate = true;

            if (perk_activator == null || perk_activator.PerkedUp == false)
            {
                return;
            }
        }
        // The exaggerate flag only decides whether the activator's text is floated over the
        // targets; it never changes the effect itself.
        HealthModifier health_modifier = effect.GetComponent<HealthModifier>();
        if (health_modifier && health_modifier.CanCritical == true)
        {
            exaggerate = true;
        }

        Shield shield = effect.GetComponent<Shield>();
        if (shield && shield.CanCritical == true)
        {
            exaggerate = true;
        }

        if (exaggerate && perk_activator != null && perk_activator.PerkedUp == true)
        {
            perked = true;
            perked_effect_prefix = perk_activator.ActivationText;
        }

        // Without a Targeting component the target list stays empty, and the effect is destroyed
        // further down.
        Targeting targeting = effect.GetComponent<Targeting>();
        List<GameObject> targets = new List<GameObject>();

        if (targeting)
        {
            targets = targeting.GetTargets();
            CardTargeting card_targeting = targeting as CardTargeting;
            // The targeting highlights from OnCardPlayed are shut down, with false as the extra
            // argument, once the effect is actually being applied.
            if (card_targeting)
            {
                foreach (var target in targets)
                {
                    if (target != null)
                    {
                        Card card = target.GetComponent<Card>();
                        if (card && card.CardButton)
                        {
                            if (card_targeting.TargetFaction == Targeting.ETargetFaction.Friendly)
                            {
                                card.CardButton.ShutdownParticleEffect("TargetedFriendly", false);
                            }
                            else
                            {
                                card.CardButton.ShutdownParticleEffect("Targeted", false);
                            }
                        }
                    }
                }
            }
        }
        ActivationCondition activation_condition = effect.GetComponent<ActivationCondition>();

        // With AllTargets set, a single failing target empties the whole list. For example, with
        // targets A and B where B fails, neither gets the effect.
        if (activation_condition && activation_condition.AllTargets == true)
        {
            bool cancel = true;

            foreach (var target in targets)
            {
                string output = string.Empty;
                if (activation_condition.IsValidTarget(target, ref output, Card) == false)
                {
                    cancel = false;
                }
            }

            if (cancel == false)
            {
                targets.Clear();
            }
        }

        // Each target must pass the activation condition and every CardEffectBase on the effect; a
        // failing effect may float its reason over a combatant.
        CardEffectBase[] card_effects = effect.GetComponents<CardEffectBase>();
        bool play_missed_sound = false;
        // Targets that are dodging are removed unless the effect has a FlurryCharge, and the miss
        // sound is only flagged here so that it plays at most once after the whole filter.
        targets.RemoveAll(x =>
        {
            if (x == null)
            {
                return true;
            }

            Combatant target_combatant = x.GetComponent<Combatant>();
            Card target_card = x.GetComponent<Card>();

            if (activation_condition)
            {
                string output = string.Empty;
                if (activation_condition.IsValidTarget(x, ref output, Card) == false)
                {
                    return true;
                }
            }
            foreach (var card_effect in card_effects)
            {
                string output = string.Empty;
                if (card_effect.IsValidTarget(x, ref output, Card) == false)
                {
                    if (target_combatant && output != string.Empty)
                    {
                        CombatantLog.CreateFloater(Game.FloatyTextType.Weakness, target_combatant, output.Localise());
                    }
                    return true;
                }
            }

            if (target_combatant != null && target_combatant.Dodging || target_card != null && target_card.Owner.Dodging)
            {
                FlurryCharge flurryCharge = effect.GetComponent<FlurryCharge>();
                if(flurryCharge == null)
                {
                    if (target_combatant)
                    {
                        target_combatant.SendMessageToActiveEffects("HitTaken");
                        //dodging
                        CombatantLog.CreateFloater(Game.FloatyTextType.Weakness, target_combatant, "HUD_MISS".Localise());
                    }
                    // When the owner's weapon projectile has impact sounds on the effect entry at
                    // index 2, the generic miss sound is left out.
                    bool play_sound = true;
                    if (_Card && _Card.Owner)
                    {
                        GameObject weaponP = _Card.Owner.GetWeapon(_Card.onDemandWeaponPrefab.GetReference());
                        if (weaponP)
                        {
                            ParticleProjectile particleProj = weaponP.GetComponent<ParticleProjectile>();
                            if (particleProj)
                            {
                                if (particleProj.Effects.Length > 2 && particleProj.Effects[2].ImpactSoundEffects != null && particleProj.Effects[2].ImpactSoundEffects.Count > 0) // Hack knows this number the our projectiles.
                                {
                                    play_sound = false;
                                }
                            }
                        }
                    }

                    if (play_sound)
                    {
                        play_missed_sound = true;
                    }

                    return true;
                }
            }
            return false;
        });

        if (play_missed_sound)
        {
            SoundManager.Instance.PlaySound(SoundManager.ESound.ATTACK_MISSED);
        }

        // Destroying the unapplied effect keeps it out of SpawnedEffects, which only ever gets
        // applied effects.
        if (targets.Count == 0)
        {
            Destroy(effect);
            return;
        }

        // The original effect is passed as the template too, so ApplyEffectToTarget reuses its
        // existing follow-up effects instead of cloning them.
        ApplyEffectToTarget(effect, targets[0], effect);

        // Each clone gets OnCreated with the original's owner and sequencer before it is applied,
        // so it starts in the same context as the original.
        for (int i = 1; i < targets.Count; ++i)
        {
            GameObject new_effect = Instantiate(effect);
            CardEffectBase original_effect = effect.GetComponent<CardEffectBase>();
            CardEffectBase new_effect_card_effect = new_effect.GetComponent<CardEffectBase>();
            if (original_effect && new_effect_card_effect)
            {
                new_effect_card_effect.OnCreated(original_effect.Owner, original_effect.Sequencer, original_effect);
            }

            ApplyEffectToTarget(new_effect, targets[i], effect);
            LinkLifetimes(new_effect, i);
        }
        // The original links at index 0, which is the first matching spawned effect; clone i links
        // to the i-th one.
        LinkLifetimes(effect, 0);

        // Once the targets have been filtered, the activation text is floated only over targets
        // that are combatants.
        if (perked)
        {
            foreach (var target in targets)
            {
                Combatant combatant = target.GetComponent<Combatant>();
                if (combatant && perked_effect_prefix != string.Empty)
                {
                    CombatantLog.CreateFloater(Game.FloatyTextType.Generic, combatant, perked_effect_prefix);
                }
            }
        }
    }

    /// <summary>
    /// Pairs an attack response with one spawned instance of the effect it is linked to, by
    /// skipping index earlier matches that share that effect's Id. For example, with index 2 and
    /// three matching instances in SpawnedEffects, it skips two and links to the third, so it is
    /// destroyed together with that one.
    /// </summary>
    private void LinkLifetimes(GameObject effect, int index)
    {
        CombatantAttackResponse attack_response = effect.GetComponent<CombatantAttackResponse>();
        if (attack_response && attack_response.LinkLifetimeToEffect != null)
        {
            int remaining_skip = index;

            foreach (GameObject possible_lifetime_link_to in SpawnedEffects)
            {
                CardEffectBase effect_component = possible_lifetime_link_to.GetComponent<CardEffectBase>();
                if (effect_component != null)
                {
                    if (effect_component.Id == attack_response.LinkLifetimeToEffect.Id)
                    {
                        if (remaining_skip == 0)
                        {
                            DestroyOnGODestroyed effect_on_destroy_component = attack_response.gameObject.AddComponent<DestroyOnGODestroyed>();
                            effect_on_destroy_component.Target = effect_component.gameObject;
                            break;
                        }
                        else
                        {
                            remaining_skip--;
                        }
                    }
                }
            }

            // Copies other than the original get their own copy of the triggered effect, plus a
            // staged element that fires ApplyEffects when FireActionTrigger receives the same
            // event name.
            if (index > 0)
            {
                var copy_effect = Instantiate(attack_response.TriggeredEffect);
                copy_effect.transform.SetParent(attack_response.transform, false);
                attack_response.TriggeredEffect = copy_effect;

                CardSequenceElement new_triggered_element = new CardSequenceElement()
                {
                    Engine = this,
                    WhenToTrigger = TriggerType.ActionEvent,
                    SourceActionEvent = "HACK",
                    WhatToTrigger = CardSequenceElement.OutputTriggerType.ApplyEffects,
                    targetEffects = new List<Targeting>() { attack_response.GetComponent<Targeting>() }
                };

                NewSequencerElements.Add(new_triggered_element);
            }
        }
    }

    /// <summary>
    /// Attaches and activates the effect on one target, then gives that target the follow-up
    /// effects of any EffectFinished elements keyed to the template effect.
    /// </summary>
    private void ApplyEffectToTarget(GameObject effect, GameObject target, GameObject template_effect)
    {
        effect.SetActive(true);

        AttachEffectToTarget(effect, target);
        ActivateEffect(effect);

        // Elements are only staged here, never added directly, because Sequencer is being
        // enumerated.
        foreach (var element in Sequencer)
        {
            if (element.WhenToTrigger == TriggerType.EffectFinished && element.WhatToTrigger == CardSequenceElement.OutputTriggerType.ApplyEffects && element.SourceEffect != null && element.SourceEffect.gameObject == template_effect)
            {
                foreach (var targeting in element.TargetEffects)
                {
                    // A clone needs its own follow-up object and its own element keyed to the
                    // clone's Targeting; otherwise OnEffectFinished, which matches by object,
                    // would never chain from it.
                    if (effect != template_effect)
                    {
                        GameObject new_target_effect = Instantiate(targeting.gameObject);
                        CardSequenceElement new_element = new CardSequenceElement()
                        {
                            Engine = this,
                            WhenToTrigger = TriggerType.EffectFinished,
                            SourceEffect = effect.gameObject.GetComponent<Targeting>(),
                            WhatToTrigger = element.WhatToTrigger,
                            targetEffects = new List<Targeting>() { new_target_effect.GetComponent<Targeting>() }
                        };

                        AttachEffectToTarget(new_target_effect, target);
                        NewSequencerElements.Add(new_element);
                    }
                    else
                    {
                        // The original reuses the follow-up object already named by the element,
                        // moved under this target.
                        AttachEffectToTarget(targeting.gameObject, target);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Parents the effect under the target and tracks it in SpawnedEffects, which keeps the card
    /// alive until the effect ends.
    /// </summary>
    void AttachEffectToTarget(GameObject effect, GameObject target)
    {
        effect.transform.parent = target.transform;

        // Any effect that has a Charge gets a DestroyOnCharge component, added only when one is
        // not already there.
        Charge charge = effect.GetComponent<Charge>();
        if (charge != null)
        {
            DestroyOnCharge destroy_on_charge = effect.GetComponent<DestroyOnCharge>();
            if (destroy_on_charge == null)
            {
                destroy_on_charge = effect.AddComponent<DestroyOnCharge>();
            }
        }

        SpawnedEffects.Add(effect);
    }

    /// <summary>
    /// The effect must already be parented under its target, because the combatant is read from the
    /// parent; AttachEffectToTarget does this first.
    /// </summary>
    public void ActivateEffect(GameObject effect)
    {
        GameObject combatant_go = effect.transform.parent.gameObject;
        Combatant combatant = combatant_go.GetComponent<Combatant>();
        CardEffectBase[] card_effect_components = effect.GetComponents<CardEffectBase>();
        foreach (var cardEffect in card_effect_components)
        {
            // The sequencer reference is set even on disabled components, but only enabled ones
            // receive OnApply.
            cardEffect.Sequencer = this;
            if (cardEffect.enabled == true)
            {
                cardEffect.OnApply(combatant_go);
                if (combatant)
                {
                    DealDamage deal_damage = cardEffect as DealDamage;

                    // Marks damage from an attack card on an enemy combatant that has a shield up,
                    // unless the effect's status type is listed as not blocked by shields; the
                    // usual activation text is then left out.
                    bool damage_blocked_notice =
                        Card.CardType == Card.ECardType.Attack &&
                        Card.Owner &&
                        combatant.Faction != Card.Owner.Faction &&
                        deal_damage != null &&
                        combatant.CurrentShield != null;

                    if (damage_blocked_notice)
                    {
                        if (CardManager.Instance.NotBlockedByShields.Contains(cardEffect.StatusEffectType))
                        {
                            damage_blocked_notice = false;
                        }
                    }

                    bool debuff_blocked_notice =
                        Card.CardType == Card.ECardType.DeBuff &&
                        Card.Owner &&
                        combatant.Faction != Card.Owner.Faction &&
                        deal_damage == null &&
                        combatant.CurrentShield != null;

                    // Pierce or ShieldSmash damage against a combatant with no current shield also
                    // leaves out the activation text.
                    bool shield_smashed_notify = false;
                    if (deal_damage != null && combatant.CurrentShield == null)
                    {
                        if (deal_damage.damageType == Card.ECardDamageType.Pierce || deal_damage.damageType == Card.ECardDamageType.ShieldSmash)
                        {
                            shield_smashed_notify = true;

                        }
                    }

                    // The generic floater appears only when no suppression case applies, the
                    // effect has no CreateFloatyText and no Perk, and its status type is not None.
                    if (!damage_blocked_notice && !debuff_blocked_notice && !shield_smashed_notify && !CardManager.Instance.HideActivationText.Contains(cardEffect.StatusEffectType))
                    {
                        CreateFloatyText create_floaty = effect.GetComponent<CreateFloatyText>();
                        Perk perk = effect.GetComponent<Perk>();

                        if (create_floaty == null && perk == null && cardEffect.StatusEffectType != Card.ECardEffect.None)
                        {
                            CombatantLog.CreateFloater(Game.FloatyTextType.Generic, combatant, cardEffect.StatusEffectActivate);
                        }
                    }
                }
            }
        }

        // The target's EffectTarget is told about the whole effect object once, after all its
        // components have been applied.
        EffectTarget effect_target = combatant_go.GetComponent<EffectTarget>();
        if (effect_target)
        {
            effect_target.OnEffectAdded(effect);
        }
    }

    /// <summary>
    /// Collects the targets shown when the card is played. The primary effect's targets come first,
    /// and the list is deduplicated. For example, if a secondary targeting gives [B, C] first and
    /// the primary gives [A, B], the result is [A, B, B, C], which becomes [A, B, C].
    /// </summary>
    public List<GameObject> OnCardPlayed(Combatant caster)
    {
        List<GameObject> targets = new List<GameObject>();
        Card.UpdateBuffs();

        Targeting primary = Card.GetPrimaryEffect();

        PerkActivator perk_activator = Card.GetComponent<PerkActivator>();
        foreach (var targeting in Card.GetEffectsToCast<Targeting>())
        {
            targeting.Caster = caster;
            // Perks are removed only when an activator exists and is not perked up. Detaching the
            // parent makes them drop out of hierarchy searches right away, because Destroy takes
            // effect later in the frame.
            foreach (Perk lessSortPerk in targeting.GetComponentsInChildren<Perk>(true))
            {
                if (perk_activator != null && !perk_activator.PerkedUp)
                {
                    Destroy(lessSortPerk.gameObject);
                    lessSortPerk.gameObject.transform.SetParent(null);
                }
            }

            if (targeting)
            {
                var target_list = targeting.GetTargets();
                if (targeting == primary)
                {
                    targets.InsertRange(0, target_list);
                }
                else
                {
                    targets.AddRange(target_list);
                }

                CardTargeting card_targeting = targeting as CardTargeting;
                if (card_targeting)
                {
                    foreach (var target in target_list)
                    {
                        if (target != null)
                        {
                            Card card = target.GetComponent<Card>();
                            // Cards targeted by this play are highlighted unless a perk activator
                            // exists and is not perked up; OnDestroy and ApplyEffectToTargets shut
                            // these highlights down.
                            if (card && card.CardButton)
                            {
                                //"Target" effect for enemy cards when targeting
                                if (perk_activator == null || perk_activator.PerkedUp == true)
                                {
                                    if (card_targeting.TargetFaction == Targeting.ETargetFaction.Friendly)
                                    {
                                        card.CardButton.CreateParticleEffect("TargetedFriendly", true, true);
                                    }
                                    else
                                    {
                                        card.CardButton.CreateParticleEffect("Targeted", true, true);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        // Distinct keeps the first occurrence of each target, so the primary targets stay at the
        // front.
        targets = targets.Distinct().ToList();
        return targets;
    }

    /// <summary>
    /// Asks each distinct enemy combatant targeted by an attack card to attempt a dodge against the
    /// card's owner, once per call.
    /// </summary>
    public void CheckForTargetsDodging()
    {
        List<GameObject> targets = new List<GameObject>();
        bool check_for_dodges = true;
        //默认可以闪避，除非卡上本来就有perfect属性
        foreach (var cardEffect in Card.GetEffectsToCast<DealDamageBase>())
        {
            if (cardEffect.damageType == Card.ECardDamageType.PerfectShot)
            {
                check_for_dodges = false;
                break;
            }
        }

        if (!check_for_dodges)
            return;

        foreach (var targeting in Card.GetEffectsToCast<Targeting>())
        {
            if (Card.CardType == Card.ECardType.Attack && targeting && targeting.TargetFaction == Targeting.ETargetFaction.Enemy)
            {
                List<GameObject> new_targets = targeting.GetTargets();
                targets.AddRange(new_targets);
            }
        }

        // Deduplicating makes a combatant targeted by several effects roll only once per call.
        targets = targets.Distinct().ToList();

        foreach (var target in targets)
        {
            if (target)
            {
                Combatant combatant = target.GetComponent<Combatant>();
                // Limit-break cards and cards without an owner never give targets a dodge attempt.
                if (combatant && Card && !Card.LimitBreak && Card.Owner)
                {
                    combatant.AttemptToDodge(Card.Owner);
                }
            }
        }
    }

    /// <summary>
    /// Clears every targeting's cached targets so each one picks its targets again; the result is
    /// deduplicated.
    /// </summary>
    public List<GameObject> ForceCardToReAcquireTargets(bool doReturnCombatants = false)
    {
        List<GameObject> targets = new List<GameObject>();

        foreach (var targeting in Card.GetEffectsToCast<Targeting>())
        {
            if (targeting)
            {
                targeting.ClearCachedTargets();
                var temptargets = targeting.GetTargets();

                // When the flag is set, the targeting's combatant targets are returned in place of
                // its plain targets.
                if (doReturnCombatants)
                {
                    temptargets = targeting.GetCombatantTargets();
                }

                targets.AddRange(temptargets);
            }
        }

        targets = targets.Distinct().ToList();

        return targets;
    }

    /// <summary>
    /// FireCardTrigger matches the card-level values, FireActionTrigger matches ActionEvent, and
    /// OnEffectFinished matches EffectFinished.
    /// </summary>
    public enum TriggerType
    {
        OnCast,
        OnCharged,
        OnOwnerDeath,
        OnPerk,
        ActionEvent,
        EffectFinished
    }

    /// <summary>
    /// Serialized list of elements that is walked by every trigger; it grows at runtime as
    /// AddNewElements merges staged entries.
    /// </summary>
    public List<CardSequenceElement> Sequencer = new List<CardSequenceElement>();

    /// <summary>
    /// Created in Awake; it holds elements made while Sequencer is being enumerated until
    /// AddNewElements merges them.
    /// </summary>
    private List<CardSequenceElement> NewSequencerElements;

    /// <summary>
    /// Effects attached to targets by this sequencer. Entries leave when OnEffectFinished reports
    /// them, or when Update finds them destroyed.
    /// </summary>
    private List<GameObject> SpawnedEffects = new List<GameObject>();

    private Card _Card;

    private ActionBase _Action;
}
