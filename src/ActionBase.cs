/*
 * Drives the visual side of one card action: it spawns named props (particles, impact effects,
 * projectiles) around a performer and its targets, advances a small state machine each LateUpdate,
 * and reacts to string events sent in by the performer. Init must run first, because it stores the
 * performer and targets, reads the card's damage, perk and targeting effects, and creates every
 * prop instance. FireEvent then moves the action through its states, and entering PerformingAction
 * or CleaningUp raises "Begin" or "End" through ActionEvent. ActionEvent routes events, starts
 * camera shakes and light or theme fades, and launches projectiles on the first "PerformAction".
 * LateUpdate finishes only once the RunningCoroutines counter, the ActiveProjectiles list and the
 * performer's idle state all allow it, and each Prop keeps its PropInstances and InstanceFlags
 * lists paired by index.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml.XPath;
using UnityEngine;
using System;
using System.Linq;
using AdvancedInspector;
using UnityEngine.Assertions;


public partial class ActionBase : MonoBehaviour
{
    /// <summary>
    /// Init sets this to true when the performer's active weapon carries a ParticleProjectile or a
    /// "Projectile" prop exists, unless ForceMelee is set; Init itself only ever sets it to true.
    /// </summary>
    public bool ProjectileAction { get; private set; }

    /// <summary>
    /// Hands out the live list rather than a copy; SetTargets and RegenerateTargetList swap in a
    /// new list, so a caller holding an older reference will not see the replacement.
    /// </summary>
    public List<Performer> TargetList { get { return targetList; } }
    /// <summary>
    /// Init sets this to true when a Card is present and then to false if any DealDamage effect is
    /// Pierce. The value is copied onto every launched projectile and gates the shield-based block
    /// visuals and impact suppression; without a Card, Init leaves the previous value in place.
    /// </summary>
    public bool CanBeBlocked { get; set; }

    /// <summary>
    /// Resolves on-demand asset references before any Init builds instances. For each of four slots
    /// (prop prefab, perk prefab, sound, perk sound), an empty direct reference is filled from the
    /// loader's table when that table holds the GUID. Slots that are already set are left alone,
    /// and nothing changes when no loader instance exists.
    /// </summary>
    private void Awake()
    {
        // Props can be null on a component that was never serialized, so there is nothing to
        // resolve.
        if (Props == null) return;

        foreach (var propName in Props.Keys)
        {
            var prop = Props[propName];

            // Fix up any prefabs that aren't loaded yet
            if (AsyncLevelLoader.Instance && prop.PropPrefab == null && prop.onDemandPropPrefab != null && !prop.onDemandPropPrefab.IsNull &&
                AsyncLevelLoader.Instance.OnDemandReferences.ContainsKey(prop.onDemandPropPrefab.GUID))
            {
                // The "as" cast gives null when the registered entry is of another type, and the
                // slot then stays empty.
                var reference = AsyncLevelLoader.Instance.OnDemandReferences[prop.onDemandPropPrefab.GUID] as OnDemandGameObject;
                if (reference != null)
                {
                    prop.PropPrefab = reference.GetReference();
                }
            }
            if (AsyncLevelLoader.Instance && prop.PerkPropPrefab == null && prop.onDemandPerkPropPrefab != null && !prop.onDemandPerkPropPrefab.IsNull &&
                AsyncLevelLoader.Instance.OnDemandReferences.ContainsKey(prop.onDemandPerkPropPrefab.GUID))
            {
                var reference = AsyncLevelLoader.Instance.OnDemandReferences[prop.onDemandPerkPropPrefab.GUID] as OnDemandGameObject;
                if (reference != null)
                {
                    prop.PerkPropPrefab = reference.GetReference();
                }
            }
            if (AsyncLevelLoader.Instance && prop.SoundEffect == null && prop.onDemandSoundEffect != null && !prop.onDemandSoundEffect.IsNull &&
                AsyncLevelLoader.Instance.OnDemandReferences.ContainsKey(prop.onDemandSoundEffect.GUID))
            {
                // The sound slots look up OnDemandAudioClip entries rather than OnDemandGameObject
                // ones, so a GUID registered under the wrong type leaves the sound unset.
                var reference = AsyncLevelLoader.Instance.OnDemandReferences[prop.onDemandSoundEffect.GUID] as OnDemandAudioClip;
                if (reference != null)
                {
                    prop.SoundEffect = reference.GetReference();
                }
            }
            if (AsyncLevelLoader.Instance && prop.PerkSoundEffect == null && prop.onDemandPerkSoundEffect != null && !prop.onDemandPerkSoundEffect.IsNull &&
                AsyncLevelLoader.Instance.OnDemandReferences.ContainsKey(prop.onDemandPerkSoundEffect.GUID))
            {
                var reference = AsyncLevelLoader.Instance.OnDemandReferences[prop.onDemandPerkSoundEffect.GUID] as OnDemandAudioClip;
                if (reference != null)
                {
                    prop.PerkSoundEffect = reference.GetReference();
                }
            }
        }
    }

    /// <summary>
    /// Resets the frame counter that CanFinish reads and the breach flag that CheckForBreach reads;
    /// Init does not reset either of them.
    /// </summary>
    void Start()
    {
        FrameCount = 0;

        HasBreached = false;
    }

    /// <summary>
    /// Inspector button that adds a preset prop under a fixed key. Charge particles are the only
    /// preset that begins enabled, so their instances show and play their sound as soon as they are
    /// created.
    /// </summary>
    [Inspect, Group("Prop")]
    public void AddChargeParticles()
    {
        var prop = new Prop();
        prop.BeginEnabled = true;
        Props.Add("ChargeParticles", prop);
    }
    /// <summary>
    /// Cast particles begin hidden and appear only when SetPropEnabled is called for
    /// "CastParticles".
    /// </summary>
    [Inspect, Group("Prop")]
    public void AddCastParticles()
    {
        var prop = new Prop();
        prop.BeginEnabled = false;
        Props.Add("CastParticles", prop);
    }
    [Inspect, Group("Prop")]
    public void AddActionBeginParticles()
    {
        var prop = new Prop();
        prop.BeginEnabled = false;
        Props.Add("ActionBeginParticles", prop);
    }
    [Inspect, Group("Prop")]
    public void AddWeaponParticles()
    {
        var prop = new Prop();
        prop.BeginEnabled = false;
        Props.Add("WeaponParticles", prop);
    }
    /// <summary>
    /// Weapon impact preset: placed at the weapon attachment, unparented when enabled, and kept
    /// alive after the action so its particles can finish. The first PerformAction shows it through
    /// Performer.DoEnableProp.
    /// </summary>
    [Inspect, Group("Prop")]
    public void AddWeaponImpactParticles()
    {
        var prop = new Prop();
        prop.AttachTo = AttachmentPoint.Weapon;
        prop.BeginEnabled = false;
        prop.AttachToTarget = false;
        prop.ParentedToAttachment = false;
        prop.DestroyOnActionEnd = false;
        Props.Add(ImpactWeaponProp, prop);
    }
    /// <summary>
    /// Target impact preset: one instance per target at the hip. Only this key gets the miss and
    /// block prefab substitutions in ActionCreateProp.
    /// </summary>
    [Inspect, Group("Prop")]
    public void AddTargetImpactParticles()
    {
        var prop = new Prop();
        prop.AttachTo = AttachmentPoint.Hip;
        prop.BeginEnabled = false;
        prop.AttachToTarget = true;
        prop.ParentedToAttachment = false;
        prop.DestroyOnActionEnd = false;
        Props.Add(ImpactTargetProp, prop);
    }

    /// <summary>
    /// Projectile preset: DestroyOnActionEnd is false, so CleanupProps keeps instances alive until
    /// their ParticleProjectile reports it is no longer active.
    /// </summary>
    [Inspect, Group("Prop")]
    public void AddProjectile()
    {
        var prop = new Prop();
        prop.BeginEnabled = false;
        Props.Add(ProjectileName, prop);

        prop.DestroyOnActionEnd = false;
    }
    /// <summary>
    /// SelectedProp and NewName are the inputs that RenameProp reads; both must be non-empty.
    /// </summary>
    public string SelectedProp = "";
    public string NewName = "";
    /// <summary>
    /// Returns a snapshot of the current prop keys in the dictionary's enumeration order.
    /// </summary>
    List<string> RestrictProps()
    {
        var propNames = new List<string>();
        foreach (var propName in Props.Keys)
        {
            propNames.Add(propName);
        }
        return propNames;
    }
    /// <summary>
    /// Moves the selected prop object under NewName. Because the old key is removed before the new
    /// one is added, renaming a prop to its own name puts it back unchanged.
    /// </summary>
    [Inspect, Group("Prop", Priority = 1000)]
    public void RenameProp()
    {
        if (NewName == string.Empty)
        {
            Debug.LogError("Need a new name for the prop");
            return;
        }
        if (SelectedProp == string.Empty)
        {
            Debug.LogError("No prop selected");
            return;
        }
        var prop = Props[SelectedProp];
        if (prop != null)
        {
            Props.Remove(SelectedProp);
            Props.Add(NewName, prop);
        }
        else
        {
            Debug.LogError("Prop not found");
        }
    }


    /// <summary>
    /// The setter calls OnStateChanged on every assignment, even when the value is the same.
    /// Assigning PerformingAction therefore runs ActionEvent("Begin") synchronously, before the
    /// assignment statement returns.
    /// </summary>
    public State CurrentState { get { return _CurrentState; } set {
            State last_state = _CurrentState;
            _CurrentState = value;

            OnStateChanged(last_state, CurrentState);
        }
    }

    /// <summary>
    /// Raises events only on a real change: entering PerformingAction sends "Begin" and entering
    /// CleaningUp sends "End". Overrides need to call this base version to keep those events.
    /// </summary>
    protected virtual void OnStateChanged(State old_state, State new_state)
    {
        if (old_state != new_state)
        {
            if (new_state == State.PerformingAction)
            {
                ActionEvent("Begin");
            }
            else if (new_state == State.CleaningUp)
            {
                ActionEvent("End");
            }
        }
    }

    /// <summary>
    /// Init sets this from the card's PerkActivator.PerkedUp. It decides whether perk prefabs and
    /// perk sounds are used and is passed on to every ParticleProjectile.
    /// </summary>
    public bool Perked {get; private set;}

    /// <summary>
    /// Empty hook for subclasses that need to react to the performer's animation state.
    /// </summary>
    public virtual void OnAnimationStateChanged(int prev_state, int new_state)
    {
    }

    /// <summary>
    /// The order matters here: Performer must be set before SetTargets, which turns the performer
    /// toward the target, and Perked, CanBeBlocked and IsSplash must be settled before CreateProps
    /// reads them to choose prefabs, block visuals and projectile counts.
    /// </summary>
    public virtual void Init(Performer performer, List<Performer> targets)
    {
        HasAppliedEffect = false;
		Performer = performer;
        // SetTargets already stores the list, so the following assignment stores the same
        // reference again.
        SetTargets(targets);
        targetList = targets;

        Perked = false;

        if (Card) {
            CanBeBlocked = true;
            // A single pierce effect makes the whole action unblockable; for example, a card with
            // one pierce DealDamage effect and one of another type ends with CanBeBlocked false.
            List<DealDamage> all_damage_cards = Card.GetEffectsToCast<DealDamage>();
            foreach (DealDamage damage in all_damage_cards)
            {
                if (damage.damageType == Card.ECardDamageType.Pierce)
                {
                    // Pierce damage can't be blocked
                    CanBeBlocked = false;
                }
            }

            var activator = Card.GetComponent<PerkActivator>();
            if (activator && activator.PerkedUp)
            {
                Perked = true;
            }

            // IsSplash becomes true if any Targeting effect uses Splash mode, in which case
            // CreateProps makes one shared projectile instead of one per target.
            IsSplash = false;
            List<Targeting> all_target_cards = Card.GetEffectsToCast<Targeting>();
            foreach (Targeting targeting in all_target_cards)
            {
                if (targeting.TargetMode == Targeting.ETargetMode.Splash)
                {
                    IsSplash = true;
                }
            }
        }

        // Resets the tracked projectiles for this run; LateUpdate will not finish while the list
        // holds live, unsheathed projectiles.
        ActiveProjectiles = new List<ParticleProjectile>();

        CreateProps();

        // A projectile mounted on the weapon gets the same Perked flag as the props.
        if (Performer && Performer.ActiveWeapon) {
            var particle_projectile = Performer.ActiveWeapon.GetComponent<ParticleProjectile>();
            if (particle_projectile)
            {
                particle_projectile.Perked = Perked;
            }
            // The literal "Projectile" has the same value as ProjectileName.
            if (particle_projectile || Props.ContainsKey("Projectile"))
            {
                if (!ForceMelee)
                {
                    ProjectileAction = true;
                }
            }
        }
        // Projectile prop instances were created above by CreateProps, so each one receives the
        // Perked flag here.
        if (Props.ContainsKey(ProjectileName))
        {
            var prop = Props[ProjectileName];
            foreach (var prop_instance in prop.PropInstances)
            {
                if (prop_instance)
                {
                    var proj = prop_instance.GetComponent<ParticleProjectile>();
                    if (proj)
                    {
                        proj.Perked = Perked;
                    }
                }
            }

            // Look for stranded sounds in clones
            if (prop.PropInstances.Count > 1)
            {
                // Instance 0 is the reference copy. Every later clone has the sound lists of its
                // first two Effects entries cleared, so only one set of projectile sounds plays. A
                // clone loses its charging prefab only when the reference has both a charging
                // prefab and a travel prefab.
                var reference_instance = prop.PropInstances[0].GetComponent<ParticleProjectile>();

                for (int i = 1; i < prop.PropInstances.Count; i++)
                {
                    var prop_instance = prop.PropInstances[i].GetComponent<ParticleProjectile>();

                    for (int j = 0; j < 2; j++)
                    {
                        // Remove charge particles because they look odd in clones
                        if (reference_instance.ChargingEffectPrefab && reference_instance.TravelEffectPrefab)
                        {
                            prop_instance.Effects[j].ChargingEffectPrefab = null;
                        }

                        prop_instance.Effects[j].ChargingSoundEffects.Clear();
                        prop_instance.Effects[j].TravelSoundEffects.Clear();
                        prop_instance.Effects[j].ImpactSoundEffects.Clear();
                    }
				}
            }
        }

        // Cached for the limit-break camera events and for returning the camera to Idle during
        // shutdown.
        CameraAnim = Game.Instance.MainCamera.GetComponent<Animator>();

        // Lights start fully on (fade 1) when this action controls them, while the environment
        // theme fade starts at 0.
        if (IsControllingLights())
        {
            LightsFade = 1.0f;
        }

        if (IsControllingEnvTheme())
        {
            EnvThemeFade = 0.0f;
        }
    }

    /// <summary>
    /// Every prop gets fresh, empty instance and flag lists, even a prop that has no prefab, so
    /// later code that walks PropInstances sees an empty list instead of last run's objects. The
    /// perk-or-normal choice here only decides whether to spawn anything; ActionCreateProp makes
    /// its own choice. A party prop gets one instance placed from the first target's allies; a
    /// target-attached prop gets one instance per target; the projectile gets one instance per
    /// target or a single shared one for splash; any other prop gets one instance on the performer.
    /// </summary>
    void CreateProps()
    {
        foreach (var prop in Props)
        {
            var value = prop.Value;
            value.PropInstances = new List<GameObject>();
            value.InstanceFlags = new List<Prop.InstanceFlagSet>();

            GameObject prop_prefab = value.PropPrefab;
            if (Perked && value.PerkPropPrefab)
            {
                prop_prefab = value.PerkPropPrefab;
            }

            if (prop_prefab)
            {
                if (value.Party)
                {
                    // A party prop passes the first target as the owner, and ActionCreateProp then
                    // averages the positions of that target's faction allies.
                    ActionCreateProp(prop.Key, value, TargetList[0]);
                }
                else if (value.AttachToTarget)
                {
                    // On attack cards, targets that share the performer's faction get no instance,
                    // so instance count can be less than TargetList.Count.
                    foreach (Performer target in TargetList)
                    {
                        if (Card && Card.CardType == Card.ECardType.Attack)
                        {
                            // For attack cards, ignore targeting our teammates (if there any)
                            if (target.Combatant.Faction != Performer.Combatant.Faction)
                            {
                                ActionCreateProp(prop.Key, value, target);
                            }
                        }
                        else
                        {
                            ActionCreateProp(prop.Key, value, target);
                        }
                    }
                }
                else if (prop.Key == ProjectileName)
                {
                    // The projectile is always created on the performer and later sent to its
                    // target. For example, an attack card with targets [enemy A, ally B, enemy C]
                    // that is not splash gets two instances, which ActionEvent pairs back to A and
                    // C.
                    if (IsSplash) // If splash, only create one projectile and let it hit all the targets
                    {
                        ActionCreateProp(prop.Key, value, Performer);
                    }
                    else
                    {
                        for (int i = 0; i < TargetList.Count; i++) // Otherwise create a projectile per target
                        {
                            if (Card && Card.CardType == Card.ECardType.Attack)
                            {
                                // For attack cards, ignore targeting our teammates (if there any)
                                if (TargetList[i].Combatant.Faction != Performer.Combatant.Faction)
                                {
                                    ActionCreateProp(prop.Key, value, Performer);
                                }
                            }
                            else
                            {
                                ActionCreateProp(prop.Key, value, Performer);
                            }
                        }
                    }
                }
                else
                {
                    ActionCreateProp(prop.Key, value, Performer);
                }

                // Each non-null instance overwrites DrivenComponents, so the field ends up holding
                // the components of the last non-null instance.
                foreach (var prop_instance in value.PropInstances)
                {
                    if (prop_instance)
                    {
                        value.DrivenComponents = prop_instance.GetComponents<Prop_DrivenTransform>();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds only target-attached props and the projectile after the target list changes,
    /// destroying the old instances first. Here the projectile gets one instance for each entry in
    /// TargetList, with no splash or faction check, so its count then equals TargetList.Count.
    /// </summary>
    void RecreateTargetProps()
    {
        foreach (var prop in Props)
        {
            var value = prop.Value;
            GameObject prop_prefab = value.PropPrefab;
            if (Perked && value.PerkPropPrefab)
            {
                prop_prefab = value.PerkPropPrefab;
            }

            if (prop_prefab)
            {
                if (value.AttachToTarget)
                {
                    value.DestroyInstances();

                    foreach (Performer target in TargetList)
                    {
                        if (Card && Card.CardType == Card.ECardType.Attack)
                        {
                            // For attack cards, ignore targeting our teammates (if there any)
                            if (target.Combatant.Faction != Performer.Combatant.Faction)
                            {
                                ActionCreateProp(prop.Key, value, target);
                            }
                        }
                        else
                        {
                            ActionCreateProp(prop.Key, value, target);
                        }
                    }
                }
                else if (prop.Key == ProjectileName)
                {
                    value.DestroyInstances();

                    for (int i = 0; i < TargetList.Count; i++)
                    {
                        ActionCreateProp(prop.Key, value, Performer);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds only the ImpactTarget prop. LateUpdate calls it just before PerformingAction,
    /// because ActionCreateProp reads dodging and shield state only at creation time.
    /// </summary>
    void RecreateImpactProps()
    {
        foreach (var prop in Props)
        {
            if (prop.Key == ImpactTargetProp)
            {
                var value = prop.Value;
                GameObject prop_prefab = value.PropPrefab;
                if (Perked && value.PerkPropPrefab)
                {
                    prop_prefab = value.PerkPropPrefab;
                }

                if (prop_prefab)
                {
                    if (value.AttachToTarget)
                    {
                        value.DestroyInstances();
                        
                        foreach (Performer target in TargetList)
                        {
                            if (Card && Card.CardType == Card.ECardType.Attack)
                            {
                                // For attack cards, ignore targeting our teammates (if there any)
                                if (target.Combatant.Faction != Performer.Combatant.Faction)
                                {
                                    ActionCreateProp(prop.Key, value, target);
                                }
                            }
                            else
                            {
                                ActionCreateProp(prop.Key, value, target);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Creates one instance of a prop. The performer parameter is the owner the instance attaches
    /// to (a target or the acting performer), which is not always the Performer property; the two
    /// names differ only in case. A dodging owner turns an ImpactTarget into the generic miss
    /// effect. A shielded enemy owner on a blockable attack card turns it into the generic block
    /// effect. The per-instance flags record both outcomes, and DoPropSounds reads them later.
    /// </summary>
    void ActionCreateProp(string prop_name, Prop prop, Performer performer)
    {
        bool instead_of_miss = false;
        if (performer.Combatant && performer.Combatant.Dodging)
        {
            instead_of_miss = true;
        }

        GameObject prop_prefab = prop.PropPrefab;
        // A dodging owner never gets the perk prefab, even for props that are not impacts.
        if (Perked && prop.PerkPropPrefab && !instead_of_miss) {
            prop_prefab = prop.PerkPropPrefab;
        }

        // A missing prefab adds neither an instance nor a flag entry, which keeps the two lists
        // aligned.
        if (prop_prefab == null) {
            string name = Card == null ? string.Empty : Card.name;
            Debug.LogError("Null prop prefab " + prop_name + " in " + name);
            return;
        }

        // For example, a dodging target with AllowImpactIfMiss off gets no ImpactTarget instance
        // at all.
        if (instead_of_miss && !AllowImpactIfMiss && prop_name == ImpactTargetProp) {
            return;
        }

        // Only ImpactTarget keeps the miss flag. Any other prop on a dodging owner spawns its
        // normal prefab, and its flag records no miss.
        if (instead_of_miss) {
            if (prop_name == ImpactTargetProp) {
                prop_prefab = Globals.Instance.genericMissEffectPrefab;
            } else {
                instead_of_miss = false;
            }
        }

        //check to see if we're blocked:
        bool instead_of_block = false;
        if (CanBeBlocked) {
            if (Card && Card.CardType == Card.ECardType.Attack) {
                if (performer.HasShieldEffect)
                {
                    if (prop_name == ImpactTargetProp)
                    {
                        // Compares the owner's faction with the acting Performer's faction; a
                        // shield on a teammate never produces the block effect.
                        if (performer.Combatant && Performer.Combatant)
                        {
                            if (performer.Combatant.Faction != Performer.Combatant.Faction)
                            {
                                instead_of_block = true;
                                if (Globals.Instance.genericBlockedEffectPrefab)
                                {
                                    prop_prefab = Globals.Instance.genericBlockedEffectPrefab;
                                }
                            }
                        }
                    }
                }
            }
        }


        // Instantiate
        bool second = (prop.PropInstances.Count == 0) ? false : true;
        GameObject prop_instance = Instantiate(prop_prefab) as GameObject;
        // The active state follows BeginEnabled; hidden instances are shown later through
        // SetPropEnabled.
        prop_instance.SetActive(prop.BeginEnabled);
        prop.PropInstances.Add(prop_instance);
        // When the prop already has instances, the Light components on this copy, including those
        // on inactive children, are destroyed so that extra copies do not add extra lights.
        if (second)
        {
            Light[] lights = prop_instance.GetComponentsInChildren<Light>(true);
            foreach (Light light in lights)
            {
                Destroy(light);
            }
        }
        // The flag entry is appended at the same index as the instance, which is how DoPropSounds
        // matches them.
        prop.InstanceFlags.Add(new Prop.InstanceFlagSet{Miss=instead_of_miss, Blocked = instead_of_block});
        Game.Instance.RegisterLights(prop_instance);
        // Attach
        if (prop.Party)
        {
                // A party prop is not parented. It is placed at the average attachment position of
                // the owner's faction allies; for example, allies at x=0 and x=4 place it at x=2.
                // With no allies it uses the owner's own attachment.
                prop_instance.transform.localRotation = Quaternion.identity;
                prop_instance.transform.localScale = Vector3.one;

            List<Combatant> allies = Game.Instance.GetAllies(performer.Combatant.Faction);
            if (allies.Count > 0)
            {
                Vector3 pos = Vector3.zero;
                foreach (var combatant in allies)
                {
                    pos += combatant.Performer.GetAttachment(prop.AttachTo).position;
                }
                pos /= allies.Count;
                prop_instance.transform.position = pos;
            
            }
            else
            {
                Transform attach_start = performer.GetAttachment(prop.AttachTo);
                prop_instance.transform.position = attach_start.position;
            }
        }
        else
        {
            // Every other prop is parented to the owner's attachment and reset to local zero. Miss
            // and block effects use the Root attachment instead, and a WeaponAttacher with a
            // ParticleAttachPoint redirects the instance onto the weapon.
            Transform attach_start = performer.GetAttachment(prop.AttachTo);
            if (instead_of_miss || instead_of_block)
            {
                // Attach to the root while keep the rotation
                attach_start = performer.GetAttachment(AttachmentPoint.Root);
            }
            if (attach_start)
            {
                var weapon_attacher = attach_start.GetComponent<WeaponAttacher>();
                if (weapon_attacher && weapon_attacher.ParticleAttachPoint)
                {
                    // Attach particles to the actual weapon transform
                    attach_start = weapon_attacher.ParticleAttachPoint;
                }
                prop_instance.transform.parent = attach_start;
                prop_instance.transform.localPosition = Vector3.zero;
                prop_instance.transform.localRotation = Quaternion.identity;
                prop_instance.transform.localScale = Vector3.one;
                // Miss placement: forward 3 plus a random amount in [-0.25, 0.25] (the lerp in
                // [-0.5, 0.5] is halved), and sideways in [-0.5, 0.5]. For example, a random value
                // of 1 gives a forward offset of 3.25.
                if (instead_of_miss) {
                    float offset_z = 3.0f;
                    float offset_x = 0.5f;
                    prop_instance.transform.localPosition = Vector3.forward*(offset_z + Mathf.Lerp(-offset_x, offset_x, UnityEngine.Random.value)*0.5f);
                    prop_instance.transform.localPosition += Vector3.right*Mathf.Lerp(-offset_x, offset_x, UnityEngine.Random.value);
                }
                // Block placement: forward 1.5, sideways in [-0.5, 0.5], and up 1 plus [-0.5,
                // 0.5], so the height falls between 0.5 and 1.5.
                if (instead_of_block) {
                    float offset_x = 0.5f;
                    float offset_y = 1.0f;
                    float offset_z = 1.5f;
                    prop_instance.transform.localPosition = Vector3.forward*(offset_z);
                    prop_instance.transform.localPosition += Vector3.right*Mathf.Lerp(-offset_x, offset_x, UnityEngine.Random.value);
                    prop_instance.transform.localPosition += Vector3.up*(offset_y) + Vector3.up*Mathf.Lerp(-offset_x, offset_x, UnityEngine.Random.value);
                }
            }
            else
            
            {
                // Without an attachment, the instance stays unparented at the position it was
                // instantiated with.
                Debug.LogWarning("Failed to attachment " + prop.AttachTo + " in " + performer.name);
            }
        }

        // Props that start enabled play their sounds at creation, through DoPropSounds over every
        // instance the prop holds.
        if (prop.BeginEnabled)
        {
            DoPropSounds(prop);
        }
    }

    /// <summary>
    /// Stores the list by reference. When exactly one target belongs to another faction, the
    /// performer's parent transform turns to face that target's parent; with zero or several
    /// enemies the facing does not change.
    /// </summary>
    public void SetTargets(List<Performer> targets)
    {
        targetList = targets;
        if (Performer) {
            List<Performer> enemies = new List<Performer>();
            foreach (var target in targets) {
                if (target.Combatant && Performer.Combatant && target.Combatant.Faction != Performer.Combatant.Faction) {
                    enemies.Add(target);
                }
            }
            if (enemies.Count == 1) {
                Performer.transform.parent.LookAt(enemies[0].transform.parent);
            }
        }
    }

    /// <summary>
    /// Set by ApplyEffect or by the first PerformAction and cleared by Init. Once set, later
    /// "PerformAction" events return early from ActionEvent.
    /// </summary>
    bool HasAppliedEffect;

    /// <summary>
    /// After this call, ActionEvent drops every later "PerformAction", so no impacts or launches
    /// follow.
    /// </summary>
    public void ApplyEffect()
    {
        if (!HasAppliedEffect)
        {
            if (Performer && Performer.Combatant)
            {
            }

            HasAppliedEffect = true;
        }
    }
    /// <summary>
    /// Cleans up props before setting Inactive. Moving from CleaningUp to Inactive raises no event,
    /// because OnStateChanged only reacts to PerformingAction and CleaningUp.
    /// </summary>
    public virtual void CleanUp()
    {
        CleanupProps();
        CurrentState = State.Inactive;
    }

    //***************************************************************************
    public void CleanupProps()
    {
        foreach (var prop in Props)
        {
            var value = prop.Value;

            if (value.DestroyOnActionEnd)
            {
                // Destroy the instances
                foreach (GameObject prop_instance in value.PropInstances)
                {
                    if (prop_instance)
                    {
                        var auto_destroy = prop_instance.GetComponent<ParticleSystemAutoDestroy>();
                        if (auto_destroy && prop_instance.activeSelf)
                        {
                            // This could leave loose projectiles moving if they aren't destroyed yet, 
                            //  so make sure we break the link with the parent
                            prop_instance.transform.SetParent(null, true);

                            auto_destroy.ShutDown();
                        }
                        else
                        {
                            Destroy(prop_instance);
                        }
                    }
                }
                value.PropInstances.Clear();
                value.InstanceFlags.Clear();
            }
            else
            {
                // Just leave the projectile alive for now
                foreach (GameObject prop_instance in value.PropInstances)
                {
                    if (prop_instance)
                    {
                        var proj = prop_instance.GetComponent<ParticleProjectile>();
                        if (proj && !proj.IsActive())
                        {
                            // The projectile is no longer active, so shut it down
                            var auto_destroys = prop_instance.GetComponentsInChildren<ParticleSystemAutoDestroy>();
                            foreach (var auto_destroy in auto_destroys)
                            {
                                // This could leave loose projectiles moving if they aren't destroyed yet, 
                                //  so make sure we break the link with the parent
                                auto_destroy.transform.SetParent(null, true);

                                auto_destroy.ShutDown();
                            }
                            Destroy(prop_instance);
                        }
                    }
                }
            }
        }
    }

    // State machine for actions
    public enum State
    {
        Inactive,
        /// <summary>
        /// FireEvent("PerformAction") enters this state, and LateUpdate waits here until every
        /// participant is ready.
        /// </summary>
        WaitForParticipants,
        /// <summary>
        /// FireEvent("BeginCharging") enters this state; LateUpdate has no case for it.
        /// </summary>
        Charging,
        Charged,
        PerformingAction,
        ShutingDown,
        CleaningUp,
        // Cleaned-up actions return to Inactive, which is what the sequencer waits for.
        Finished = Inactive
    }

    /// <summary>
    /// Counts Update calls since Start. CanFinish needs more than 10, so an action lasts at least
    /// 11 frames. Overrides must call this base version, or CanFinish never becomes true.
    /// </summary>
    public virtual void Update()
    {
        FrameCount++;
    }

    /// <summary>
    /// Only WaitForParticipants, PerformingAction and ShutingDown are advanced here. Leaving
    /// CleaningUp needs an outside call to CleanUp or Terminate.
    /// </summary>
    public virtual void LateUpdate()
    {
        switch(CurrentState)
        {
            case State.WaitForParticipants:
                {
                    // A participant holds the action back while it is hit-reacting, while it is
                    // resurrecting and not fully dead, or while its combatant UI is shown. The
                    // target list is copied so that adding the performer does not change
                    // TargetList.
                    bool all_participants_ready = true;
                    // Wait until all participants are ready
                    List<Performer> people_to_check = new List<Performer>(TargetList);
                    people_to_check.Add(Performer);
                    foreach (var participant in people_to_check)
                    {
                        if (participant.IsHitReacting())
                        {
                            all_participants_ready = false;
                        }
                        if (participant.Combatant && participant.Combatant.GetComponent<HealthComponent>().Resurrecting && !participant.IsFullyDead())
                        {
                            all_participants_ready = false;
                        }
                        if (participant.Combatant && participant.Combatant.UI && !participant.Combatant.UI.IsHidden())
                        {
                            all_participants_ready = false;
                        }
                    }

                    if (Performer.Combatant && Performer.Combatant.UI && !Performer.Combatant.UI.IsHidden())
                    {
                        all_participants_ready = false;
                    }

                    if (all_participants_ready)
                    {
                        // Impact props are rebuilt first so that miss and block effects match the
                        // dodge and shield state at this moment. The state assignment below then
                        // raises "Begin".
                        RecreateImpactProps();
                        CurrentState = State.PerformingAction;

                        // This prop is shown only when a prop with exactly this key exists.
                        if (Props.ContainsKey("ActionBeginProp"))
                        {
                            SetPropEnabled("ActionBeginProp", true);
                        }
                    }
                }
                break;
            case State.PerformingAction:
                {
                    // Wait until everything is finished and cleanly exit and tell the BattleLogic that we're done
                    bool cleanup = true;

                    // The breach test runs on every frame spent performing, until it fires once.
                    CheckForBreach();

                    // Drops projectiles that have been destroyed (Unity's null check) or whose
                    // weapon is sheathed, so they no longer hold the action open.
                    ActiveProjectiles.RemoveAll(projectile => {
                        if (projectile == null)
                        {
                            return true;
                        }

                        var weapon_attacher = projectile.GetComponent<WeaponAttacher>();
                        if (weapon_attacher && weapon_attacher.IsSheathed())
                        {
                            return true;
                        }

                        return false;
                    });

                    // Moving to ShutingDown needs all of these: no delayed events, shakes or fades
                    // still running, an idle performer, the subclass readiness check (by default
                    // more than 10 frames), and no tracked projectiles.
                    if (RunningCoroutines == 0)
                    {
                        if (cleanup)
                        {
                            if (Performer.IsIdle() && IsReadyToFinishPerformingAction() && ActiveProjectiles.Count == 0)
                            {
                                CurrentState = State.ShutingDown;
                            }
                        }
                    }
        }
        break;
            // Waits for the performer's animations to reach idle. Entering CleaningUp raises
            // "End", and the camera goes back to Idle unless it is already moving into the
            // Celebrate state.
            case State.ShutingDown:
                // If we're waiting to shut down .. we're waiting for animations to end!
                if (Performer.IsIdle())
                {
                    CurrentState = State.CleaningUp;

                    if (CameraAnim)
                    {
                        if (CameraAnim.GetNextAnimatorStateInfo(0).fullPathHash != CameraCelebrateStateID)
                        {
                            CameraAnim.Play("Idle");
                        }
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Override point for subclasses that need extra conditions; the default only applies the
    /// minimum frame count.
    /// </summary>
    public virtual bool IsReadyToFinishPerformingAction()
    {
        return CanFinish();
    }

    public bool CanFinish()
    {
        return FrameCount > 10;
    }

    /// <summary>
    /// When combatants join, the target list is fetched again from the sequencer and the
    /// target-attached and projectile props are rebuilt to match.
    /// </summary>
    public void OnCombatantsAdded() {
        if (Card && Card.Sequencer && Performer && Performer.Combatant) {
            RegenerateTargetList();
            RecreateTargetProps();
        }
    }

    /// <summary>
    /// Applies only to attack cards. When the performer's current target can no longer be targeted,
    /// a random enemy that can be targeted is chosen and the list is regenerated; the props are not
    /// rebuilt here.
    /// </summary>
    public void OnTauntStateChanged() {
        if (Card && Card.CardType == Card.ECardType.Attack) {
            bool target_is_taunted = true;
            if (Performer && Performer.Combatant && Performer.Combatant.TargetCombatant && !Game.Instance.CanEnemyBeTargeted(Performer.Combatant, Performer.Combatant.TargetCombatant)) {
                target_is_taunted = false;
            }
            if (!target_is_taunted) {
                if (Card && Card.Sequencer && Performer && Performer.Combatant) {
                    Performer.Combatant.TargetCombatant = Game.Instance.GetRandomEnemyWhoCanBeTargeted(Performer.Combatant);
                    RegenerateTargetList();
                }
            }
        }
    }

    /// <summary>
    /// Asks the sequencer to acquire targets again and keeps only objects that have a Combatant
    /// with a Performer. Unlike SetTargets, this does not turn the performer.
    /// </summary>
    void RegenerateTargetList() {
        var target_combatant_list = Card.Sequencer.ForceCardToReAcquireTargets(true);
        List<Performer> performers = new List<Performer>();
        foreach (var target_object in target_combatant_list) {
            Combatant combatant = target_object.GetComponent<Combatant>();
            if (combatant && combatant.Performer) {
                performers.Add(combatant.Performer);
            }
        }
        targetList = performers;
    }
    /// <summary>
    /// "BeginCharging" sets Charging. "PerformAction" first checks the targets: a null target or
    /// one without a combatant fails, and so does a dead target unless the card has a Resurrect
    /// effect. On failure the performer aims at a random living enemy and the list is regenerated.
    /// An empty result goes straight to CleaningUp, which raises "End" without performing;
    /// otherwise the target props are rebuilt. Any other name is ignored.
    /// </summary>
    public void FireEvent(string name)
    {
        if (name == "BeginCharging")
        {
            CurrentState = State.Charging;
        }
        else if (name == "PerformAction")
        {
            State new_state = State.WaitForParticipants;
            bool validate_targets = true;
            foreach (var target in TargetList) {
                if (target != null && target.Combatant) {
                    var health = target.Combatant.GetComponent<HealthComponent>();
                    // For example, two targets with one dead and no Resurrect effect on the card
                    // makes the check fail, so the action retargets.
                    if (health && !health.IsAlive() && Card.GetEffectsToCast<Resurrect>().Count == 0) {
                        validate_targets = false;
                    }
                } else {
                    validate_targets = false;
                }
            }
            if (!validate_targets) {
                if (Card && Card.Sequencer && Performer && Performer.Combatant) {
                    List<Combatant> possible_enemy_targets = Game.Instance.GetEnemies(Performer.Combatant.Faction);
                    possible_enemy_targets.RemoveAll(enemy=>enemy==null || !enemy.GetComponent<HealthComponent>().IsAlive());
                    if (possible_enemy_targets.Count > 0) {
                        Performer.Combatant.TargetCombatant = possible_enemy_targets[UnityEngine.Random.Range(0, possible_enemy_targets.Count)];
                    }
                    RegenerateTargetList();
                    if (targetList.Count == 0) {
                        new_state = State.CleaningUp;
                    } else {
                        RecreateTargetProps();
                    }
                }
            }
            CurrentState = new_state;
        }
    }

    /// <summary>
    /// The input events this action accepts through FireEvent.
    /// </summary>
    public virtual void GetAcceptedInputEvents(ref List<string> events)
    {
        events.Add("BeginCharging");
        events.Add("PerformAction");
    }

    /// <summary>
    /// The output events are the values in CustomEvents, one entry per key, so a value shared by
    /// two keys is listed twice.
    /// </summary>
    public virtual void GetAcceptedOutputEvents(ref List<string> events)
    {
        foreach (KeyValuePair<string, string> kvp in CustomEvents)
        {
            events.Add(kvp.Value);
        }
    }

    /// <summary>
    /// Keeps RunningCoroutines raised while it waits, so the action cannot finish before the event
    /// is sent. The delay is divided by the animation speed; for example, 1.0 at speed 2 waits 0.5
    /// seconds.
    /// </summary>
    IEnumerator DelayedEvent(float time, string event_name)
    {
        RunningCoroutines++;

        yield return new WaitForSeconds(time/Performer.AnimationSpeed);

        Performer.DoEvent(event_name);

        RunningCoroutines--;
    }

    /// <summary>
    /// Time here runs on a normalised scale: each frame adds deltaTime divided by length, so the
    /// curve up to its last key plays in (last key time × length) seconds. For example, a last key
    /// at 1 with length 0.5 plays for 0.5 seconds. The curve needs at least one key.
    /// </summary>
    IEnumerator DoCameraShake(float length)
    {
        RunningCoroutines++;

        float time = 0;
        float curve_length = CameraShake.keys[CameraShake.keys.Length - 1].time;
        while (time < curve_length)
        {
            float shake = CameraShake.Evaluate(time);

            GameCamera.SetCameraShake(shake);

            time += Time.deltaTime/length;

            yield return 0;
        }

        RunningCoroutines--;
    }

    bool IsControllingLights()
    {
        return ControlLights;
    }

    /// <summary>
    /// Current light level, where 1 is fully on and 0 is faded out. Fades and instant snaps in
    /// ActionEvent write it.
    /// </summary>
    public float LightsFade { get; set; }

    /// <summary>
    /// Linear fade over length seconds; a quarter of the way through the value is 0.75, and the
    /// clamp makes it end at exactly 0.
    /// </summary>
    IEnumerator DoFadeOutLights(float length)
    {
        RunningCoroutines++;
        float time = 0;
        while (time < length)
        {
            time += Time.deltaTime;
            LightsFade = Mathf.Clamp01(1.0f - time/length);
            yield return 0;
        }
        RunningCoroutines--;
    }
    /// <summary>
    /// Mirror of the fade-out: the value rises linearly from 0 and the clamp makes it end at
    /// exactly 1.
    /// </summary>
    IEnumerator DoFadeInLights(float length)
    {
        RunningCoroutines++;
        float time = 0;
        while (time < length)
        {
            time += Time.deltaTime;
            LightsFade = Mathf.Clamp01(time / length);
            yield return 0;
        }
        RunningCoroutines--;
    }

    bool IsControllingEnvTheme()
    {
        return ControlEnvTheme;
    }

    /// <summary>
    /// Current environment theme level, written the same way as LightsFade by its own pair of
    /// fades.
    /// </summary>
    public float EnvThemeFade { get; set; }

    IEnumerator DoFadeOutEnvTheme(float length)
    {
        RunningCoroutines++;
        float time = 0;
        while (time < length)
        {
            time += Time.deltaTime;
            EnvThemeFade = Mathf.Clamp01(1.0f - time / length);
            yield return 0;
        }
        RunningCoroutines--;
    }
    IEnumerator DoFadeInEnvTheme(float length)
    {
        RunningCoroutines++;
        float time = 0;
        while (time < length)
        {
            time += Time.deltaTime;
            EnvThemeFade = Mathf.Clamp01(time / length);
            yield return 0;
        }
        RunningCoroutines--;
    }

    /// <summary>
    /// Central handler for named events. It returns false only when a matching route with
    /// IgnoreInEvent is found, and true in every other case, including events dropped because the
    /// performer is not performing. The steps run in a fixed order: "Begin" fade scheduling,
    /// routing, value commands, limit-break camera, custom cameras, the single-use PerformAction
    /// guard, custom triggers, PerformAction launches, and ReleaseProjectile.
    /// </summary>
    public virtual bool ActionEvent(string name)
    {
        if (Performer == null || !Performer.IsPerformingAction())
        {
            // Drop the event
            return true;
        }

        // Fades are scheduled as events shaped "FadeOutLights 0.5", which the command checks below
        // parse. Lights fade out at once when their start time is at most 0 and otherwise after a
        // delay, while the light fade-in always goes through DelayedEvent. The environment theme
        // works the other way round: its fade-out is always delayed and its fade-in is immediate
        // when its start time is at most 0.
        if (name == "Begin")
        {
            // Trigger light fader events
            if (IsControllingLights())
            {
                if (LightsFadeOutStartTime <= 0)
                {
                    Performer.DoEvent("FadeOutLights " + LightsFadeOutLength);
                }
                else
                {
                    StartCoroutine(DelayedEvent(LightsFadeOutStartTime, "FadeOutLights " + LightsFadeOutLength));
                }
                StartCoroutine(DelayedEvent(LightsFadeInStartTime, "FadeInLights " + LightsFadeInLength));
            }

            // Trigger env theme fader events
            if (IsControllingEnvTheme())
            {
                StartCoroutine(DelayedEvent(EnvThemeFadeOutStartTime, "FadeOutEnvTheme " + EnvThemeFadeOutLength));
                if (EnvThemeFadeInStartTime <= 0)
                {
                    Performer.DoEvent("FadeInEnvTheme " + EnvThemeFadeInLength);
                }
                else
                {
                    StartCoroutine(DelayedEvent(EnvThemeFadeInStartTime, "FadeInEnvTheme " + EnvThemeFadeInLength));
                }
            }
        }

        // Every matching route fires in list order, not just the first one. One-off routes are
        // gathered and removed after the loop, because removing from a List while enumerating it
        // throws. A route with no delay that points back at the same event is logged and never
        // sent.
        if (EventRouting.Count > 0)
        {
            List<EventRouteItem> remove_list = new List<EventRouteItem>();
            bool ignore_rest_of_in_event = false;

            foreach (EventRouteItem item in EventRouting)
            {
                if (item.InEvent == name)
                {
                    if (item.Delay > 0)
                    {
                        StartCoroutine(DelayedEvent(item.Delay, item.OutEvent));
                    }
                    else
                    {
                        if (item.OutEvent == name)
                        {
                            Debug.LogError("Event routed to itself with no delay - really?!?!");
                        }
                        else
                        {
                            Performer.DoEvent(item.OutEvent);
                        }
                    }

                    if (item.IgnoreInEvent)
                    {
                        ignore_rest_of_in_event = true;
                    }

                    if (item.OneOff)
                    {
                        remove_list.Add(item);
                    }

                }
            }

            foreach (EventRouteItem item in remove_list)
            {
                EventRouting.Remove(item);
            }

            // Handling stops here only after all matching routes have fired.
            if (ignore_rest_of_in_event)
            {
                // Drop the event
                return false;
            }
        }

        // Commands have the shape "Name value". Substring skips the name plus one space, so
        // "CameraShake 0.5" gives 0.5. The name alone, with no space and number after it, makes
        // Substring or float.Parse throw.
        if (name.StartsWith("CameraShake"))
        {
            float length = float.Parse(name.Substring("CameraShake".Length + 1));
            StartCoroutine(DoCameraShake(length));
        }
        if (name.StartsWith("FadeOutLights"))
        {
            float length = float.Parse(name.Substring("FadeOutLights".Length + 1));
            // A length of zero or less sets the level at once instead of starting a coroutine.
            if (length <= 0.0f)
            {
                LightsFade = 0.0f;
            }
            else
            {
                StartCoroutine(DoFadeOutLights(length));
            }
        }
        if (name.StartsWith("FadeInLights"))
        {
            float length = float.Parse(name.Substring("FadeInLights".Length + 1));
            if (length <= 0.0f)
            {
                LightsFade = 1.0f;
            }
            else
            {
                StartCoroutine(DoFadeInLights(length));
            }
        }

        if (name.StartsWith("FadeOutEnvTheme"))
        {
            float length = float.Parse(name.Substring("FadeOutEnvTheme".Length + 1));
            if (length <= 0.0f)
            {
                EnvThemeFade = 0.0f;
            }
            else
            {
                StartCoroutine(DoFadeOutEnvTheme(length));
            }
        }
        if (name.StartsWith("FadeInEnvTheme"))
        {
            float length = float.Parse(name.Substring("FadeInEnvTheme".Length + 1));
            if (length <= 0.0f)
            {
                EnvThemeFade = 1.0f;
            }
            else
            {
                StartCoroutine(DoFadeInEnvTheme(length));
            }
        }

        // The limit-break camera events take effect only for an enemy-faction performer. LBCamOn
        // plays LimitBreak at the performer's animation speed with the AttackBlend value, and
        // LBCamOff restores normal speed and goes back to Idle unless the camera is moving into
        // Celebrate.
        if (Performer && Performer.Combatant && Performer.Combatant.Faction == Faction.Enemy)
        {
            if (name == "LBCamOn")
            {
                CameraAnim.speed = Performer.AnimationSpeed;
                CameraAnim.Play("LimitBreak");
                CameraAnim.SetFloat("AttackBlend", CameraAttackAnim);

            }
            if (name == "LBCamOff")
            {
                CameraAnim.speed = 1.0f;
                if (CameraAnim)
                {
                    if (CameraAnim.GetNextAnimatorStateInfo(0).fullPathHash != CameraCelebrateStateID)
                    {
                        CameraAnim.Play("Idle");
                    }
                }
            }
        }


        // Custom Camera commands
        if (Performer && Performer.Combatant && name.ToLower().StartsWith("customcamera "))
        {
            // The prefix is matched without regard to case. "blendout" ends the custom camera, and
            // "blendin n" blends to CustomCameras[n], where n must be a decimal integer; an index
            // at or above the count is ignored.
            string cam_command = name.Substring("customcamera ".Length).ToLower();

            if (cam_command == "blendout")
            {
                Performer.CustomCameraBlendOut();
            }
            else if (cam_command.StartsWith("blendin "))
            {
                string cam_number = cam_command.Substring("blendin ".Length).ToLower();
                int camera_index = System.Convert.ToInt32(cam_number);
                if (camera_index < CustomCameras.Count)
                {
                    Performer.CustomCameraBlendIn(CustomCameras[camera_index]);
                }
            }
            
        }


        // The first PerformAction after Init sets the flag; later ones return here, before the
        // custom triggers below, so those triggers also fire only once.
        if (name == "PerformAction")
        {
            // Drop all PerformAction other than the first
            if (HasAppliedEffect)
            {
                return true;
            }

            HasAppliedEffect = true;
        }
        //CustomEvents
        if (CustomEvents.ContainsKey(name))
        {
            if (Card && Card.Sequencer)
            {
                Card.Sequencer.FireActionTrigger(CustomEvents[name]);
            }
        }

        // Impact props are shown unless the action is blockable and any target has a shield, and
        // AllowImpactIfBlocked is off. For example, with two targets of which one is shielded,
        // both impact props stay hidden.
        if (name == "PerformAction")
        {
            // Stuff the is sent to the combatant effects

            bool ignore_prop_effects = false;
            bool ignore_projectile_effects = false;

            if (CanBeBlocked)
            {
                foreach (var target in TargetList)
                {
                    if (target.HasShieldEffect)
                    {
                        ignore_prop_effects = true;
                    }
                }
            }

            if (ignore_prop_effects == false || AllowImpactIfBlocked == true)
            {
                if (Props.ContainsKey(ImpactWeaponProp))
                {
                    Performer.DoEnableProp(ImpactWeaponProp);
                }
                if (Props.ContainsKey(ImpactTargetProp))
                {
                    Performer.DoEnableProp(ImpactTargetProp);
                }
            }

            if (ignore_projectile_effects == false)
            {
                // Release any projectiles from weapons that have charged (npcs that are mage)
                bool target_weapons = false;
                // Launches the projectile carried on the weapon. Because target_weapons is false,
                // the camera's look-at target becomes the projectile itself.
                if (Performer && Performer.ActiveWeapon && !ForceMelee)
                {
                    var particle_projectile = Performer.ActiveWeapon.GetComponent<ParticleProjectile>();
                    if (particle_projectile)
                    {
                        // The projectile will be passed to the projectile controller, releasing the projectile
                        Transform projectile_target_transform = TargetList[0].GetAttachment (AttachmentPoint.ProjectileTarget);
                        Transform look_at_transform = target_weapons ? projectile_target_transform :  particle_projectile.transform;
                        
                        GameCamera camera = Game.Instance.MainCamera.GetComponent<GameCamera>();
                        if (camera && look_at_transform != null)
                        {
                            Game.Instance.GameManager.LookAtTarget = look_at_transform;
                        }

                        if (CloneProjectileWeapon)
                        {
                            // First target is not cloned
                            if (TargetList[0].Combatant.Faction != Performer.Combatant.Faction)
                            {
                            // When the first target is a teammate, the weapon projectile itself is
                            // not launched; only clones go to the other targets.
                            LaunchProjectile(particle_projectile, TargetList[0], false);
                            }

                            // Tag on the remaining clones (if any)
                            for (int i = 1; i < TargetList.Count; i++)
                            {
                                // For attack cards, ignore targeting our teammates (if there any)
                                if (Card.CardType == Card.ECardType.Attack && TargetList[i].Combatant.Faction == Performer.Combatant.Faction)
                                {
                                    continue;
                                }

                                // Clone the projectile
                                var clone = CloneProjectile(particle_projectile, false);
                                if (clone)
                                {
                                    LaunchProjectile(clone, TargetList[i], false);
                                }
                            }
                        }
                        else
                        {
                            // Without cloning, one projectile flies to the first target; when the
                            // action is not splash, that projectile also lists every other enemy
                            // target.
                            var include_all_targets = !IsSplash;

                            LaunchProjectile(particle_projectile, TargetList[0], include_all_targets);
                        }
                    }
                }

                // Launches each projectile prop instance at the target it was made for. With
                // targets [enemy A, ally B, enemy C] and two instances, instance 0 goes to A; then
                // the while loop skips B, so instance 1 goes to C. When the instance count equals
                // the target count, as after RecreateTargetProps, no skipping happens.
                if (Props.ContainsKey(ProjectileName))
                {
                    var prop = Props[ProjectileName];

                    var targeting = Card.GetComponent<Targeting>();

                    // Teammates get no projectile instance on attack cards, so their entries are
                    // passed over to keep each instance paired with the target it was made for.
                    bool skip_teammates = !IsSplash && Card.CardType == Card.ECardType.Attack && prop.PropInstances.Count < TargetList.Count;
                    int prop_index = 0;
                    foreach (var prop_instance in prop.PropInstances)
                    {
                        while (skip_teammates && prop_index < TargetList.Count && TargetList[prop_index].Combatant.Faction == Performer.Combatant.Faction)
                        {
                            prop_index++;
                        }
                        if (prop_instance)
                        {
                            // Each launched instance replaces the camera's look-at target, so the
                            // last one launched is the one the camera follows.
                            Transform projectile_target_transform = TargetList[0].GetAttachment(AttachmentPoint.ProjectileTarget);
                            Transform look_at_transform = target_weapons ? projectile_target_transform : prop_instance.transform;

                            GameCamera camera = Game.Instance.MainCamera.GetComponent<GameCamera>();
                            if (camera && look_at_transform != null)
                            {
                                Game.Instance.GameManager.LookAtTarget = look_at_transform;
                            }
                            
                                var proj = prop_instance.GetComponent<ParticleProjectile>();
                                if (proj)
                                {
                                prop_instance.SetActive(true);

                                var include_all_targets = !IsSplash;
                                var launch_target_combatant = TargetList[prop_index];

                                LaunchProjectile(proj, launch_target_combatant, include_all_targets);
                            }
                        }
                        // The index also advances past destroyed instances, so each instance keeps
                        // pairing with the target it was made for.
                        prop_index++;
                    }
                }
            }
        }
        // Detaches every projectile prop instance from its attachment; setting the parent to null
        // keeps each instance at its current world pose.
        if (name == "ReleaseProjectile")
        {
            // Release the projecile glued to the weapon
            if (Props.ContainsKey(ProjectileName))
            {
                var prop = Props[ProjectileName];
                foreach (var prop_instance in prop.PropInstances)
                {
                    if (prop_instance)
                    {
                        prop_instance.transform.parent = null;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Instantiates a copy of the source object, equips it when it auto-charges, and marks it to be
    /// destroyed on sheathing. Unless sounds are kept, it clears the sound lists of the first two
    /// Effects entries, then copies the source's world position and rotation. It returns null when
    /// the source is null or the copy has no ParticleProjectile.
    /// </summary>
    protected ParticleProjectile CloneProjectile(ParticleProjectile source, bool keep_sounds_in_clone)
    {
        if (source)
        {
            // Clone this effect
            GameObject new_projectile_object = UnityEngine.Object.Instantiate(source.gameObject);
            var new_projectile = new_projectile_object.GetComponent<ParticleProjectile>();
            if (new_projectile)
            {
                if (new_projectile.AutoCharge)
                {
                    new_projectile.Equip();
                }
                var weapon_attacher = new_projectile.GetComponent<WeaponAttacher>();
                if (weapon_attacher)
                {
                    // Make sure the object won't respond to a sheathing message
                    weapon_attacher.DestroyOnSheathe();
                }

                if (!keep_sounds_in_clone)
                {
                    for (var i = 0; i < 2; i++)
                    {
                        new_projectile.Effects[i].ChargingSoundEffects.Clear();
                        new_projectile.Effects[i].TravelSoundEffects.Clear();
                        new_projectile.Effects[i].ImpactSoundEffects.Clear();
                    }
                }

                new_projectile.transform.position = source.transform.position;
                new_projectile.transform.rotation = source.transform.rotation;
                return new_projectile;
            }
        }
        return null;
    }

    /// <summary>
    /// Miss is decided by whether the target is dodging at the moment of launch, not when the prop
    /// was created.
    /// </summary>
    protected void LaunchProjectile(ParticleProjectile projectile, Performer target_combatant, bool include_all_targets, System.Action on_impact = null)
    {
        bool miss = false;
        if (target_combatant && target_combatant.Combatant && target_combatant.Combatant.Dodging)
        {
            miss = true;
        }
        LaunchProjectile(projectile, target_combatant, include_all_targets, miss, on_impact);
    }
    /// <summary>
    /// Without a ProjectileTarget attachment, the projectile is not activated, not tracked and not
    /// launched. TargetPerformers starts with the main target; with include_all_targets every other
    /// target is added, skipping teammates on attack cards. For example, main target A and list [A,
    /// B] gives [A, B].
    /// </summary>
    protected void LaunchProjectile(ParticleProjectile projectile, Performer target_combatant, bool include_all_targets, bool miss, System.Action on_impact = null) {
        // Which target does the projectile home in on?
        Transform target = target_combatant.GetAttachment(AttachmentPoint.ProjectileTarget);
        if (target)
        {
            projectile.gameObject.SetActive(true);

            // Keep track of the projectial so we can wait to finish the action until all projectiles have hit!
            ActiveProjectiles.Add(projectile);

            // Send the projectile someplace..
            projectile.Target = target.gameObject;
            projectile.Owner = Performer;

            projectile.CanBeBlocked = CanBeBlocked;

            projectile.TargetPerformers = new List<Performer> { target_combatant };

            // Send the projectile to the remaining targets
            if (include_all_targets)
            {
                // Tag on the remaining targets
                for (int i=0; i<TargetList.Count; i++)
                {
                    // For attack cards, ignore targeting our teammates (if there any)
                    if (Card.CardType == Card.ECardType.Attack && TargetList[i].Combatant.Faction == Performer.Combatant.Faction)
                    {
                        continue;
                    }

                    if (TargetList[i] != target_combatant)
                    {
                        projectile.TargetPerformers.Add(TargetList[i]);
                    }
                }
            }

            // Off it goes
            projectile.Launch(miss, on_impact);
        }
    }

    /// <summary>
    /// Plays sounds at each instance's position using its paired flags; an instance with no flag
    /// entry counts as neither missed nor blocked. Missed instances stay silent, and blocked ones
    /// play the generic block sound when it is set. Otherwise a perked prop with
    /// PlayBothSoundsWhenPerked plays both sounds, and any other prop plays the perk sound when
    /// perked and set, or the normal sound.
    /// </summary>
    void DoPropSounds(Prop prop)
    {
        for (int i = 0; i < prop.PropInstances.Count; i++)
        {
            var prop_instance = prop.PropInstances[i];
            var miss = false;
            var blocked = false;
            if (i < prop.InstanceFlags.Count) {
                Prop.InstanceFlagSet set = prop.InstanceFlags[i];
                miss = set.Miss;
                blocked = set.Blocked;
            }

            if (prop_instance && !miss)
            {
                if (blocked && Globals.Instance.genericBlockedSound) {
                    Performer.PlaySound(Globals.Instance.genericBlockedSound, prop_instance.transform.position, 0.0f);
                } else if (prop.PlayBothSoundsWhenPerked && Perked) {
                    if (prop.PerkSoundEffect)
                    {
                        Performer.PlaySound(prop.PerkSoundEffect, prop_instance.transform.position, 0.0f);
                    }
                    if (prop.SoundEffect)
                    {
                        Performer.PlaySound(prop.SoundEffect, prop_instance.transform.position, 0.0f);
                    }
                } else {
                    AudioClip sound = (Perked && prop.PerkSoundEffect) ? prop.PerkSoundEffect : prop.SoundEffect;
                    if (sound)
                    {
                        Performer.PlaySound(sound, prop_instance.transform.position, 0.0f);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sounds depend only on the prop's BeginEnabled setting, not on the enable argument. Instances
    /// of props not parented to their attachment are unparented, which keeps their world pose so
    /// they stay where they were when shown.
    /// </summary>
    public virtual void SetPropEnabled(string name, bool enable)
    {
        // This used to be an array
        if (Props.ContainsKey(name))
        {
            // the first time it becomes enabled start the sound
            if (!Props[name].BeginEnabled)
            {
                DoPropSounds(Props[name]);
            }

            foreach (var prop_instance in Props[name].PropInstances)
            {
                if (prop_instance != null)
                {
                    prop_instance.SetActive(enable);

                    if (!Props[name].ParentedToAttachment)
                    {
                        // Unparent particles so they can be cleaned up elsewhere
                        prop_instance.transform.parent = null;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Expects exactly two space-separated words, prop name then animation name; any other input is
    /// ignored. Each instance switches its first Animator found in the hierarchy straight to that
    /// state, with zero crossfade on layer 0.
    /// </summary>
    public virtual void PlayPropAnimation(string str) // Prop_Name AnimName
    {
        var vars = str.Split(' ');
        if (vars.Length == 2)
        {
            string name = vars[0];
            string anim_name = vars[1];
            if (Props.ContainsKey(name))
            {
                foreach (var prop_instance in Props[name].PropInstances)
                {
                    if (prop_instance != null)
                    {
                        // HACK.. we search the whole hierarchy 
                        var anim = prop_instance.GetComponentInChildren<Animator>();
                        if (anim)
                        {
                            anim.CrossFade(anim_name, 0, 0);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Passes the string straight to the active weapon and does nothing when the performer has no
    /// weapon.
    /// </summary>
    public virtual void PlayWeaponAnimation(string str)
    {
        if (Performer.ActiveWeapon)
        {
            Performer.ActiveWeapon.SetAnimationState(str);
        }
    }

    /// <summary>
    /// An instance with ParticleSystemAutoDestroy fades out and removes itself; any other instance
    /// only has its child particle systems stopped, and the object stays alive.
    /// </summary>
    public virtual void ShutdownParticles(string name)
    {
        if (Props.ContainsKey(name))
        {
            foreach (var prop_instance in Props[name].PropInstances)
            {
                if (prop_instance != null)
                {
                    var auto_destroy = prop_instance.GetComponent<ParticleSystemAutoDestroy>();
                    if (auto_destroy)
                    {
                        auto_destroy.ShutDown();
                    }
                    else
                    {
                        // If we don't use it directly, just shut down the emission and let it fade
                        foreach (var particle_system in prop_instance.GetComponentsInChildren<ParticleSystem>())
                        {
                            particle_system.Stop();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// False while any projectile prop instance still has a ParticleProjectile that has not hit.
    /// True when there is no projectile prop, or when every instance has hit or been destroyed.
    /// </summary>
    public virtual bool IsReadyToHitReact()
    {
        bool ready = true;

        // if we have a projectile it needs to hit
        if (Props.ContainsKey(ProjectileName))
        {
            foreach (var prop_instance in Props[ProjectileName].PropInstances)
            {
                if (prop_instance != null)
                {
                    var proj = prop_instance.GetComponent<ParticleProjectile>();
                    if (proj && !proj.HasHit)
                    {
                        ready = false;
                    }
                }
            }
        }
        return ready;
    }

    /// <summary>
    /// Same as CleanUp: props are released and the state returns to Inactive.
    /// </summary>
    public void Terminate()
    {
        CleanUp();
    }

    /// <summary>
    /// Fires once, until Start clears HasBreached (Init does not). Only the first target counts,
    /// and only when it is an enemy. The threshold is the distance from that target's slot to the
    /// arena centre times 1.2; for example, 5 becomes 6, so a hip or head 5.5 from the slot counts
    /// as a breach. Each active CombatantAttackResponse on the target is then notified.
    /// </summary>
    public void CheckForBreach()
    {
        if (!HasBreached && TargetList.Count>0) {
            Transform arena_centre = Performer.GetAttachment(AttachmentPoint.ArenaCentre);
            if (arena_centre) {
                Performer target_performer = TargetList[0];
                if (target_performer && target_performer.Slot && Performer && Performer.Combatant && target_performer.Combatant && target_performer.Combatant.Faction != Performer.Combatant.Faction) {
                    float distance = (target_performer.Slot.transform.position - Performer.GetAttachment(AttachmentPoint.Hip).position).magnitude;
                    float upper_body_distance = (target_performer.Slot.transform.position - Performer.GetAttachment(AttachmentPoint.Head).position).magnitude;
                    float target_distance = (target_performer.Slot.transform.position - arena_centre.position).magnitude;
                    target_distance *= 1.2f;
                    if (distance < target_distance || upper_body_distance < target_distance) {
                        List<CombatantAttackResponse> attack_responses = target_performer.Combatant.GetActiveEffectsOfType<CombatantAttackResponse>(true);
                        foreach (CombatantAttackResponse effect in attack_responses) {
                            effect.OnBreached(Performer.Combatant, target_performer.Combatant);
                        }
                        HasBreached = true;
                    }
                }
            }
        }
    }


    // Names of the standard props the editor helpers add.
    public const string ImpactTargetProp = "ImpactTarget";
    /// <summary>
    /// Key of the weapon impact preset, shown on the first PerformAction.
    /// </summary>
    public const string ImpactWeaponProp = "ImpactWeapon";
    /// <summary>
    /// Key of the projectile preset; Init also tests the same literal "Projectile".
    /// </summary>
    public const string ProjectileName = "Projectile";

    /// <summary>
    /// A concrete subclass gives Unity's serializer a non-generic type for the dictionary.
    /// </summary>
    [Serializable]
    public class PropDictionary : UDictionary<string, Prop> { }

    [Serializable]
    public class EventDictionary : UDictionary<string, string> { }

    /// <summary>The objects this action spawns, by name: particles, impacts, projectiles.</summary>
    public PropDictionary Props = new PropDictionary();

    /// <summary>Action events (key) that fire the card sequencer's action triggers (value).</summary>
    public EventDictionary CustomEvents = new EventDictionary();

    /// <summary>Events re-sent as other events, optionally after a delay.</summary>
    public List<EventRouteItem> EventRouting = new List<EventRouteItem>();

    /// <summary>Camera shots the action can blend to with "CustomCamera BlendIn n".</summary>
    public List<CustomCameraBundle> CustomCameras = new List<CustomCameraBundle>();

    /// <summary>Shake strength over normalised time, played by the "CameraShake length" event.</summary>
    public AnimationCurve CameraShake;

    /// <summary>Blend value for the limit-break camera's attack animation.</summary>
    public float CameraAttackAnim;

    /// <summary>
    /// Stops the action from counting as a projectile action and from launching the weapon's
    /// projectile; projectile props still launch.
    /// </summary>
    public bool ForceMelee;

    /// <summary>
    /// When set, the weapon projectile goes to the first target and a clone of it goes to each
    /// further enemy target.
    /// </summary>
    public bool CloneProjectileWeapon;

    /// <summary>
    /// When off, a dodging target gets no impact effect at all instead of the generic miss effect.
    /// </summary>
    public bool AllowImpactIfMiss;

    /// <summary>
    /// When on, impact props are shown on PerformAction even if a target has a shield.
    /// </summary>
    public bool AllowImpactIfBlocked;

    /// <summary>
    /// When on, "Begin" schedules the light fade-out and fade-in, and Init starts LightsFade at 1.
    /// </summary>
    public bool ControlLights;

    /// <summary>
    /// Seconds before the light fade-out, divided by the animation speed; zero or less starts it at
    /// once.
    /// </summary>
    public float LightsFadeOutStartTime;

    /// <summary>
    /// Seconds the light fade-out lasts; zero or less snaps the lights straight to 0.
    /// </summary>
    public float LightsFadeOutLength;

    /// <summary>
    /// Seconds before the light fade-in; it is always sent through DelayedEvent.
    /// </summary>
    public float LightsFadeInStartTime;

    /// <summary>
    /// Seconds the light fade-in lasts; zero or less snaps the lights straight to 1.
    /// </summary>
    public float LightsFadeInLength;

    /// <summary>
    /// When on, "Begin" schedules the theme fades, and Init starts EnvThemeFade at 0.
    /// </summary>
    public bool ControlEnvTheme;

    /// <summary>
    /// Seconds before the theme fade-out; it is always sent through DelayedEvent.
    /// </summary>
    public float EnvThemeFadeOutStartTime;

    /// <summary>
    /// Seconds the theme fade-out lasts; zero or less snaps the theme straight to 0.
    /// </summary>
    public float EnvThemeFadeOutLength;

    /// <summary>
    /// Seconds before the theme fade-in; zero or less sends it at once.
    /// </summary>
    public float EnvThemeFadeInStartTime;

    /// <summary>
    /// Seconds the theme fade-in lasts; zero or less snaps the theme straight to 1.
    /// </summary>
    public float EnvThemeFadeInLength;

    /// <summary>
    /// Set by Init. ActionEvent drops every event while this is null or not performing an action.
    /// </summary>
    public Performer Performer { get; private set; }

    /// <summary>
    /// May be null; most uses check it first, and when it is missing CanBeBlocked, Perked and
    /// IsSplash are not recomputed.
    /// </summary>
    public Card Card { get; set; }

    /// <summary>
    /// Change it through CurrentState so that the Begin and End events fire.
    /// </summary>
    private State _CurrentState = State.Inactive;

    private List<Performer> targetList = new List<Performer>();

    /// <summary>
    /// Projectiles launched by this action; LateUpdate prunes the list and waits for it to empty.
    /// </summary>
    private List<ParticleProjectile> ActiveProjectiles = new List<ParticleProjectile>();

    private Animator CameraAnim;

    /// <summary>
    /// Full-path hash of the Celebrate state, compared with the camera's next state so that a
    /// celebration is not cut short by Idle.
    /// </summary>
    private static readonly int CameraCelebrateStateID = Animator.StringToHash("Base Layer.Celebrate");

    /// <summary>
    /// Decided in Init from the card's Targeting effects; it controls the projectile count and
    /// whether a projectile lists all targets.
    /// </summary>
    private bool IsSplash;

    /// <summary>
    /// Stops CheckForBreach from notifying more than once.
    /// </summary>
    private bool HasBreached;

    private int FrameCount;

    /// <summary>
    /// Each coroutine here adds one when it starts and subtracts one when it ends; PerformingAction
    /// cannot end while the count is above zero.
    /// </summary>
    private int RunningCoroutines;
}
