using System;
using System.Collections.Generic;
using AdvancedInspector;
using UnityEngine;

public partial class ParticleProjectile : MonoBehaviour
{
    private void Awake()
    {
        this.Active = false;
        this.HasHit = false;
        this.Destroyer = base.GetComponent<ParticleSystemAutoDestroy>();
        if (this.Destroyer)
        {
            this.Destroyer.enabled = false;
        }

        this.Animator = this.GetComponentInChildren<Animator>();
        // Rolled once per instance. SpeedVariationPercent is a fraction: 0.1 gives a factor
        // between 0.9 and 1.1. This factor sets the animator speed and is also added to Speed in
        // the flight time.
        this.VariedSpeed = 1f * (1f + Mathf.Lerp(-this.SpeedVariationPercent, this.SpeedVariationPercent, UnityEngine.Random.value));
    }

    public bool Perked { get; set; }

    public bool CanBeBlocked { get; set; }

    public bool Flurry { get; set; }

    public bool IsActive()
    {
        return Active;
    }

    public GameObject ChargingEffectPrefab
    {
        get
        {
            // Effects slots are 0 base, 1 perked, 2 miss. The miss slot is used only when it
            // exists and is set. A Perked projectile needs at least two entries.
            if (Miss && Effects.Length > 2 && Effects[2].ChargingEffectPrefab)
            {
                return Effects[2].ChargingEffectPrefab;
            }
            else if (Perked && Effects[1].ChargingEffectPrefab != null && !Miss)
            {
                return Effects[1].ChargingEffectPrefab;
            }
            else
            {
                return Effects[0].ChargingEffectPrefab;
            }
        }
    }

    public GameObject TravelEffectPrefab
    {
        get
        {
            if (Miss && Effects.Length > 2 && Effects[2].TravelEffectPrefab)
            {
                return Effects[2].TravelEffectPrefab;
            }
            else if (Perked && Effects[1].TravelEffectPrefab != null && !Miss)
            {
                return Effects[1].TravelEffectPrefab;
            }
            else
            {
                return Effects[0].TravelEffectPrefab;
            }
        }
    }

    public GameObject ImpactEffectPrefab
    {
        get
        {
            if (Miss && Effects.Length > 2 && Effects[2].ImpactEffectPrefab)
            {
                return Effects[2].ImpactEffectPrefab;
            }
            else if (Perked && Effects[1].ImpactEffectPrefab != null && !Miss)
            {
                return Effects[1].ImpactEffectPrefab;
            }
            else
            {
                return Effects[0].ImpactEffectPrefab;
            }
        }
    }

    public List<AudioClip> ChargingSoundEffects
    {
        get
        {
            // Unlike the prefab getters, a perked hit returns slot 1's list even when it is empty,
            // without falling back to slot 0.
            if (Miss && Effects.Length > 2 && Effects[2].ChargingSoundEffects != null && Effects[2].ChargingSoundEffects.Count > 0)
            {
                return Effects[2].ChargingSoundEffects;
            }
            else if (Perked && !Miss)
            {
                return Effects[1].ChargingSoundEffects;
            }
            else
            {
                return Effects[0].ChargingSoundEffects;
            }
        }
    }

    public List<AudioClip> TravelSoundEffects
    {
        get
        {
            if (Miss && Effects.Length > 2 && Effects[2].TravelSoundEffects != null && Effects[2].TravelSoundEffects.Count > 0)
            {
                return Effects[2].TravelSoundEffects;
            }
            else if (Perked && !Miss)
            {
                return Effects[1].TravelSoundEffects;
            }
            else
            {
                return Effects[0].TravelSoundEffects;
            }
        }
    }

    public List<AudioClip> ImpactSoundEffects
    {
        get
        {
            if (Miss && Effects.Length > 2 && Effects[2].ImpactSoundEffects != null && Effects[2].ImpactSoundEffects.Count > 0)
            {
                return Effects[2].ImpactSoundEffects;
            }
            else if (Perked && !Miss)
            {
                return Effects[1].ImpactSoundEffects;
            }
            else
            {
                return Effects[0].ImpactSoundEffects;
            }
        }
    }

    private void Start()
    {
        if (this.AutoCharge)
        {
            WeaponAttacher component = base.GetComponent<WeaponAttacher>();
            // Objects carrying a WeaponAttacher are not auto-equipped here and need an explicit
            // Equip call.
            if (component == null)
            {
                this.Equip();
            }
        }
    }

    private void CreateAndAttachParticles(GameObject prefab)
    {
        // Only one attached effect at a time. Callers clear AttachedParticleEffect before
        // attaching a replacement.
        if (this.AttachedParticleEffect)
        {
            return;
        }
        if (prefab)
        {
            GameObject gameObject = UnityEngine.Object.Instantiate<GameObject>(prefab);
            if (Game.Instance)
            {
                Game.Instance.RegisterLights(gameObject);
            }
            gameObject.transform.parent = base.transform;
            gameObject.transform.localPosition = Vector3.zero;
            gameObject.transform.localRotation = Quaternion.identity;
            gameObject.transform.localScale = Vector3.one;
            if (this.Animator)
            {
                this.Animator.speed = this.VariedSpeed;
            }
            this.AttachedParticleEffect = gameObject;
        }
    }

    public void ShutdownParticles()
    {
        if (this.AttachedParticleEffect)
        {
            this.ShutdownParticles(this.AttachedParticleEffect, null);
        }
    }

    private void ShutdownParticles(GameObject root, GameObject replacement_prefab)
    {
        ParticleSystem[] componentsInChildren = root.GetComponentsInChildren<ParticleSystem>();
        for (int i = 0; i < componentsInChildren.Length; i++)
        {
            componentsInChildren[i].Stop();
        }
        SkinnedMeshRenderer[] componentsInChildren2 = root.GetComponentsInChildren<SkinnedMeshRenderer>();
        if (componentsInChildren2 != null)
        {
            foreach (SkinnedMeshRenderer skinnedRenderer in componentsInChildren2)
            {
                UnityEngine.Object.Destroy(skinnedRenderer);
            }
        }
        // Roots that carry particle systems are only stopped, so particles already emitted can
        // finish. A root without any is destroyed at once.
        if (componentsInChildren.Length == 0)
        {
            UnityEngine.Object.Destroy(root);
        }
        // Old lights are removed only when the replacement brings lights of its own, so the two
        // sets never overlap. Otherwise the old lights stay. Destroy is deferred to the end of the
        // frame, so the root can still be searched here.
        if (replacement_prefab)
        {
            Light[] componentsInChildren3 = root.GetComponentsInChildren<Light>();
            Light[] componentsInChildren4 = replacement_prefab.GetComponentsInChildren<Light>(true);
            if (componentsInChildren3.Length > 0 && componentsInChildren4.Length > 0)
            {
                foreach (Light light in componentsInChildren3)
                {
                    UnityEngine.Object.Destroy(light);
                }
            }
        }
    }

    public void Equip()
    {
        if (this.Animator)
        {
            this.Animator.Play("Idle");
        }

        this.CreateAndAttachParticles(this.ChargingEffectPrefab);
        if (this.Perked)
        {
            // These read Effects directly, so the miss variant never affects charge sounds. The
            // base sounds play for perked projectiles only with PlayBothChargeSounds.
            foreach (AudioClip sound in Effects[1].ChargingSoundEffects)
            {
                Performer.PlaySound(sound, base.transform.position, 0f);
            }
        }
        if (!this.Perked || this.PlayBothChargeSounds)
        {
            foreach (AudioClip sound2 in Effects[0].ChargingSoundEffects)
            {
                Performer.PlaySound(sound2, base.transform.position, 0f);
            }
        }
    }

    [InspectAttribute]
    public void Launch(bool miss, Action on_impact)
    {
        this.Miss = miss;
        this.onImpact = on_impact;
        this.Active = true;
        this.ReadyToLaunch = true;
        // Without a Game instance, the Performer on Target becomes the only target.
        if (!Game.Instance)
        {
            Performer component = this.Target.GetComponent<Performer>();
            this.TargetPerformers = new List<Performer>();
            this.TargetPerformers.Add(component);
        }
        // Unparented so the flight runs in world space, independent of the thrower's movement.
        base.transform.parent = null;
        base.transform.SetAsLastSibling();
        this.CurrentTime = 0f;
        this.StartPos = base.transform.position;
        this.EndPos = this.Target.transform.position;
        // Aims at the centroid of all targets. Two targets at x 0 and x 4 give x 2.
        if (this.TargetAveragePos && this.TargetPerformers.Count > 0)
        {
            this.EndPos = Vector3.zero;
            foreach (Performer performer in this.TargetPerformers)
            {
                this.EndPos += performer.transform.position;
            }
            this.EndPos /= (float)this.TargetPerformers.Count;
        }
        if (this.LockToGround)
        {
            this.StartPos.y = 0f;
            this.EndPos.y = 0f;
        }
        // Tilt for a planted miss, in radians, roughly 10 to 40 degrees.
        this.PlantedAngle = Mathf.Lerp(0.1745329f, 0.6981317f, UnityEngine.Random.value);
        if (this.Miss)
        {
            float num = 2.5f;
            float d = 1f;
            // A miss lands 2.5 ± 0.5 units in front of the first target and up to 1 unit to the
            // side. It sinks PlantDepth below ground, which overrides LockToGround. This needs at
            // least one entry in TargetPerformers.
            this.EndPos += this.TargetPerformers[0].transform.forward * (num + Mathf.Lerp(-d, d, UnityEngine.Random.value) * 0.5f);
            this.EndPos += this.TargetPerformers[0].transform.right * Mathf.Lerp(-d, d, UnityEngine.Random.value);
            this.EndPos.y = -this.PlantDepth;
        }
        if (this.CanBeBlocked && this.TargetPerformers.Count > 0)
        {
            float d2 = 1.5f;
            if (this.TargetPerformers[0].HasShieldEffect)
            {
                // A shielded first target stops the projectile 1.5 units in front of it, scaled by
                // the target's z scale.
                this.EndPos += this.TargetPerformers[0].transform.forward * d2 * (this.TargetPerformers[0].transform.localScale.z);
                this.Blocked = true;
            }
        }
        this.DistanceToTarget = Vector3.Distance(base.transform.position, this.Target.transform.position);
        // Flight time comes from the straight distance to Target, not to EndPos, so miss, block
        // and averaging offsets never change it. Example: distance 10, Speed 9, VariedSpeed 1
        // gives 1 second. Speed plus VariedSpeed must stay positive or the arrival time is never
        // reached.
        this.TotalTime = this.DistanceToTarget / (this.VariedSpeed + this.Speed);
        if (this.Animator)
        {
            this.Animator.SetTrigger("Launch");
            this.Animator.speed = this.VariedSpeed;
        }
        // When the Animator sits on this same transform, it owns the rotation, so aiming and arc
        // tilt are skipped.
        if (this.Animator == null || this.Animator.transform != base.transform)
        {
            base.transform.LookAt(this.EndPos);
            base.transform.rotation *= this.RotationOffset;
            this.BaseRotation = base.transform.rotation;
        }
        WeaponAttacher component2 = base.GetComponent<WeaponAttacher>();
        if (component2)
        {
            component2.CreateWeaponTrail();
        }
        // The projectile is placed on its path before the trail is updated, so the trail starts
        // from the right point.
        this.UpdatePos();
        if (component2)
        {
            component2.UpdateWeaponProjectileTrail();
        }
    }

    private void LateUpdate()
    {
        if (this.Active)
        {
            // This runs once, on the first LateUpdate after Launch, to start travel sounds and
            // swap effects.
            if (this.ReadyToLaunch)
            {
                foreach (AudioClip sound in this.TravelSoundEffects)
                {
                    Performer.PlaySound(sound, base.transform.position, 0f);
                }
                // Compared by reference. With the same prefab, the charging effect simply carries
                // on through the flight.
                if (this.TravelEffectPrefab != this.ChargingEffectPrefab)
                {
                    if (this.AttachedParticleEffect)
                    {
                        this.ShutdownParticles(this.AttachedParticleEffect, this.TravelEffectPrefab);
                        this.AttachedParticleEffect = null;
                    }
                    if (this.TravelEffectPrefab)
                    {
                        this.CreateAndAttachParticles(this.TravelEffectPrefab);
                        if (this.AttachedParticleEffect)
                        {
                            LineDrawerBase componentInChildren = this.AttachedParticleEffect.GetComponentInChildren<LineDrawerBase>();
                            if (componentInChildren)
                            {
                                componentInChildren.startPos = this.StartPos;
                                bool flag = false;
                                if (this.CanBeBlocked && this.TargetPerformers.Count > 0 && this.TargetPerformers[0].HasShieldEffect)
                                {
                                    flag = true;
                                }
                                if (!this.Miss && !flag)
                                {
                                    componentInChildren.destination = this.Target.transform;
                                }
                                componentInChildren.targetPos = this.EndPos;
                                this.LightningHack = true;
                            }
                        }
                    }
                }
                this.ReadyToLaunch = false;
            }
            this.UpdatePos();
        }
        // Recorded every frame, even when inactive.
        this.PreviousPos = base.transform.position;
    }

    private void UpdatePos()
    {
        this.CurrentTime += Time.deltaTime;
        float num = this.CurrentTime / this.TotalTime;
        // With ArcRepeat above 1 the arc phase wraps while the straight-line progress does not.
        // Example: ArcRepeat 3 at half time gives 1.5, wrapped to 0.5, so the path makes three
        // hops.
        float num2 = num;
        if (this.ArcRepeat > 1f)
        {
            num2 *= this.ArcRepeat;
            num2 -= (int)Mathf.Floor(num2);
        }
        // The height offset is zero at both ends of each hop and peaks at RiseAmount in the
        // middle.
        float num3 = this.RiseAmount * Mathf.Sin(num2 * 3.14159274f);
        if (this.Animator == null || this.Animator.transform != base.transform)
        {
            // The cosine pitches the projectile nose-up at the start of a hop and nose-down at the
            // end. Quaternion.EulerAngles takes radians.
            float num4 = Mathf.Cos(num2 * 3.14159274f) * this.RiseAmount * this.RotateAmount;
            base.transform.rotation = this.BaseRotation * Quaternion.EulerAngles(-num4, 0f, 0f);
        }
        // A line drawer renders the bolt, so the transform stays put. The timer still runs and
        // triggers the hit.
        if (!this.LightningHack)
        {
            base.transform.position = Vector3.Lerp(this.StartPos, this.EndPos, num) + Vector3.up * num3;
        }
        if (this.CurrentTime >= this.TotalTime)
        {
            this.HitTarget();
        }
    }

    private void HitTarget()
    {
        if (this.Active)
        {
            if (Game.Instance)
            {
                Game.Instance.GameManager.LookAtTarget = null;
            }
            this.HasHit = true;
            WeaponAttacher component = base.GetComponent<WeaponAttacher>();
            if (this.AttachedParticleEffect)
            {
                // A weapon keeps its object and loses only the effect. Otherwise the whole
                // projectile is removed.
                if (this.LightningHack)
                {
                    if (component)
                    {
                        UnityEngine.Object.Destroy(this.AttachedParticleEffect.gameObject);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(base.gameObject);
                    }
                }
                else
                {
                    ParticleSystemAutoDestroy component2 = this.AttachedParticleEffect.GetComponent<ParticleSystemAutoDestroy>();
                    if (component2)
                    {
                        component2.FadeOutLights(15f);
                    }
                    // The effect is detached so it outlives the projectile and its lights can fade
                    // after this object is destroyed.
                    this.AttachedParticleEffect.transform.parent = null;
                    this.AttachedParticleEffect.transform.SetAsLastSibling();
                    this.ShutdownParticles(this.AttachedParticleEffect, this.ImpactEffectPrefab);
                }
                this.AttachedParticleEffect = null;
            }
            if (this.ImpactEffectPrefab)
            {
                // One impact effect is spawned per target. On a miss they all appear at EndPos.
                // With no targets, none is spawned.
                foreach (Performer performer in this.TargetPerformers)
                {
                    if (this.Miss)
                    {
                        GameObject gameObject = UnityEngine.Object.Instantiate<GameObject>(this.ImpactEffectPrefab);
                        gameObject.transform.position = this.EndPos;
                        gameObject.transform.rotation = Quaternion.identity;
                    }
                    else
                    {
                        GameObject effectPrefab = this.ImpactEffectPrefab;
                        bool flag = performer.HasShieldEffect && this.CanBeBlocked;
                        float d = 1.5f;
                        if (flag && Globals.Instance.genericBlockedEffectPrefab)
                        {
                            effectPrefab = Globals.Instance.genericBlockedEffectPrefab;
                        }
                        Transform transform = performer.GetAttachment(this.AttachImpactEffectTo);
                        if (flag)
                        {
                            transform = performer.GetAttachment(AttachmentPoint.ProjectileTarget);
                        }
                        // With AttachmentPoint.Invalid or no attachment found, the effect spawns
                        // at the projectile's position instead. A blocked hit uses EndPos.
                        if (transform && this.AttachImpactEffectTo != AttachmentPoint.Invalid)
                        {
                            GameObject gameObject2 = UnityEngine.Object.Instantiate<GameObject>(effectPrefab);
                            gameObject2.transform.position = transform.position;
                            if (flag)
                            {
                                gameObject2.transform.position += performer.transform.forward * d * performer.transform.localScale.z;
                            }
                        }
                        else
                        {
                            GameObject gameObject3 = UnityEngine.Object.Instantiate<GameObject>(effectPrefab);
                            gameObject3.transform.position = base.transform.position;
                            gameObject3.transform.rotation = Quaternion.identity;
                            if (flag)
                            {
                                gameObject3.transform.position = this.EndPos;
                            }
                        }
                    }
                }
            }
            this.PlayImpactSound();
            if (onImpact != null)
            {
                onImpact();
            }
            if (this.Owner)
            {
                // Only flurry misses skip the owner's hit reaction.
                if (!this.Flurry || !this.Miss)
                {
                    this.Owner.DoEvent("HitReact");
                }
                this.Owner.DoShutdownParticles("WeaponParticles");
            }
            if (component)
            {
                if (component.MeleeWeaponTrail && !this.Miss)
                {
                    component.MeleeWeaponTrail.HackAddPoint(base.transform.position);
                }
                // Yaw jitter for a planted weapon is ±30 degrees, converted to radians below.
                float num = 30f;
                if (component.Owner)
                {
                    // A planted miss stays stuck for one second before being sheathed.
                    if (this.Miss && this.PlantDepth > 0f)
                    {
                        component.DetatchWeaponTrail();
                        if (this.Animator)
                        {
                            this.Animator.Play("Idle");
                        }
                        base.transform.rotation = this.BaseRotation * Quaternion.EulerAngles(this.PlantedAngle, Mathf.Lerp(-num * 0.0174532924f, num * 0.0174532924f, UnityEngine.Random.value), 0f);
                        base.Invoke("DelayedSheathe", 1f);
                    }
                    else
                    {
                        component.Sheathe();
                        if (component.WeaponType == WeaponClass.ThrowLight)
                        {
                            component.HideWeapon(true);
                            if (this.Animator)
                            {
                                this.Animator.Play("Idle");
                            }
                        }
                    }
                }
                else
                {
                    component.DetatchWeaponTrail();
                    if (this.Animator)
                    {
                        this.Animator.Play("Idle");
                    }
                    if (this.Miss && this.PlantDepth > 0f)
                    {
                        base.transform.rotation = this.BaseRotation * Quaternion.EulerAngles(this.PlantedAngle, Mathf.Lerp(-num * 0.0174532924f, num * 0.0174532924f, UnityEngine.Random.value), 0f);
                        UnityEngine.Object.Destroy(base.gameObject, 1f);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(base.gameObject);
                    }
                }
            }
            else if (Game.Instance)
            {
                UnityEngine.Object.Destroy(base.gameObject);
            }
            else
            {
                // Without a Game instance and without a WeaponAttacher, the projectile is reset to
                // its start instead of destroyed.
                base.transform.position = this.StartPos;
            }
            // Cleared last. The Active check above keeps this from running twice.
            this.Active = false;
        }
    }

    private void PlayImpactSound()
    {
        float pitchOffset = 0f;
        // Flurry misses are pitched up by 0.2.
        if (this.Flurry && this.Miss)
        {
            pitchOffset = 0.2f;
        }
        // The generic block sound plays only when every target is shielded. With no targets it
        // follows CanBeBlocked alone.
        bool flag = this.CanBeBlocked;
        foreach (Performer performer in this.TargetPerformers)
        {
            if (!performer.HasShieldEffect)
            {
                flag = false;
            }
        }
        if (!flag || !Globals.Instance.genericBlockedSound)
        {
            // The base impact sounds always play here, and the perked ones only on a hit.
            if (this.PlayBothImpactSounds && this.Perked)
            {
                foreach (AudioClip sound in this.Effects[0].ImpactSoundEffects)
                {
                    Performer.PlaySound(sound, base.transform.position, pitchOffset);
                }
                if (!this.Miss)
                {
                    foreach (AudioClip sound2 in this.Effects[1].ImpactSoundEffects)
                    {
                        Performer.PlaySound(sound2, base.transform.position, pitchOffset);
                    }
                }
            }
            else
            {
                List<AudioClip> impactSoundEffects = this.ImpactSoundEffects;
                foreach (AudioClip sound3 in impactSoundEffects)
                {
                    Performer.PlaySound(sound3, base.transform.position, pitchOffset);
                }
            }
        }
        else
        {
            Performer.PlaySound(Globals.Instance.genericBlockedSound, base.transform.position, pitchOffset);
        }
    }

    private void DelayedSheathe()
    {
        // Assumes a WeaponAttacher, which holds when this is invoked from HitTarget's owner
        // branch.
        WeaponAttacher component = base.GetComponent<WeaponAttacher>();
        component.Sheathe();
        if (component.WeaponType == WeaponClass.ThrowLight)
        {
            component.HideWeapon(true);
        }
    }

    [Serializable]
    public class ParticlesData
    {
        public ParticlesData()
        {
        }

        public GameObject ChargingEffectPrefab;
        public GameObject TravelEffectPrefab;
        public GameObject ImpactEffectPrefab;
        public List<AudioClip> ChargingSoundEffects = new List<AudioClip>();
        public List<AudioClip> TravelSoundEffects = new List<AudioClip>();
        public List<AudioClip> ImpactSoundEffects = new List<AudioClip>();
    }

    /// <summary>The projectile's particles and sounds: [0] normal, [1] perked, [2] (optional) a miss.</summary>
    public ParticlesData[] Effects = new ParticlesData[] { new ParticlesData(), new ParticlesData() };

    /// <summary>Shows its charging particles as soon as it starts (weapons wait to be equipped).</summary>
    public bool AutoCharge;

    public bool PlayBothChargeSounds;

    public bool PlayBothImpactSounds;

    /// <summary>Units per second, on top of the per-projectile speed variation.</summary>
    public float Speed = 10f;

    /// <summary>Random speed spread as a fraction, e.g. 0.1 for ±10%.</summary>
    public float SpeedVariationPercent;

    /// <summary>Height of the arc the projectile flies in.</summary>
    public float RiseAmount;

    /// <summary>How much the projectile pitches with its arc.</summary>
    public float RotateAmount;

    /// <summary>Hops along the way; 1 or less is a single arc.</summary>
    public float ArcRepeat = 1f;

    public Quaternion RotationOffset = Quaternion.identity;

    /// <summary>Flies along the ground.</summary>
    public bool LockToGround;

    /// <summary>Aims at the middle of all its targets instead of the first.</summary>
    public bool TargetAveragePos;

    /// <summary>How deep a missed projectile sticks into the ground.</summary>
    public float PlantDepth;

    /// <summary>Where the impact effect appears on each target; Invalid puts it where the projectile is.</summary>
    public AttachmentPoint AttachImpactEffectTo = AttachmentPoint.ProjectileTarget;

    /// <summary>What it flies at, and who launched it.</summary>
    public GameObject Target { get; set; }

    public Performer Owner { get; set; }

    /// <summary>Everyone it hits: the first is the one it flies at.</summary>
    public List<Performer> TargetPerformers = new List<Performer>();

    public bool HasHit { get; private set; }

    private bool Active;

    private bool Miss;

    private bool Blocked;

    private bool ReadyToLaunch;

    private bool LightningHack;

    private Action onImpact;

    private Animator Animator;

    private ParticleSystemAutoDestroy Destroyer;

    private GameObject AttachedParticleEffect;

    private float VariedSpeed = 1f;

    private Vector3 StartPos;

    private Vector3 EndPos;

    private Vector3 PreviousPos;

    private Quaternion BaseRotation = Quaternion.identity;

    private float PlantedAngle;

    private float CurrentTime;

    private float TotalTime;

    private float DistanceToTarget;
}
