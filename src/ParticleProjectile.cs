/*
 * Moves a spawned projectile from where it was charged to its target: it charges on Equip or
 * Start, flies on Launch, and lands in HitTarget, swapping particle effects and playing sounds at
 * each of those stages. Launch fixes the start point, end point and flight time, and LateUpdate
 * then drives UpdatePos each frame until the elapsed time reaches TotalTime. HitTarget spawns
 * impact effects, fires the onImpact callback and either sheathes, plants or destroys the object.
 * The Miss and Perked flags choose which Effects entry feeds each effect and sound property, so
 * Miss must be set by Launch before those properties are read for travel and impact.
 * AttachedParticleEffect holds the one effect parented to the projectile at any time.
 */
using System;
using System.Collections.Generic;
using AdvancedInspector;
using UnityEngine;

public partial class ParticleProjectile : MonoBehaviour
{
    private void Awake()
    {
        // The projectile starts idle, so LateUpdate does nothing until Launch sets Active.
        this.Active = false;
        this.HasHit = false;
        // The auto-destroy component is turned off here, so the projectile is not removed by it
        // while charging or flying.
        this.Destroyer = base.GetComponent<ParticleSystemAutoDestroy>();
        if (this.Destroyer)
        {
            this.Destroyer.enabled = false;
        }

        this.Animator = this.GetComponentInChildren<Animator>();
        // VariedSpeed is a random factor near 1; with SpeedVariationPercent 0.1 and a random value
        // of 0.75, the lerp gives 0.05 and VariedSpeed becomes 1.05.
        this.VariedSpeed = 1f * (1f + Mathf.Lerp(-this.SpeedVariationPercent, this.SpeedVariationPercent, UnityEngine.Random.value));
    }

    /// <summary>
    /// Selects the Effects[1] variant of effects and sounds, unless the shot is a miss.
    /// </summary>
    public bool Perked { get; set; }

    /// <summary>
    /// When set, a target with a shield effect stops the projectile short and gets the generic
    /// blocked effect and sound.
    /// </summary>
    public bool CanBeBlocked { get; set; }

    /// <summary>
    /// For a flurry, a miss gets no HitReact on the owner and plays its impact sound with a 0.2
    /// pitch offset.
    /// </summary>
    public bool Flurry { get; set; }

    public bool IsActive()
    {
        return Active;
    }

    /// <summary>
    /// Falls back in order: the miss entry if there is a third one with a prefab set, then the
    /// perked entry if set and not a miss, then Effects[0]; a miss with only two entries therefore
    /// uses Effects[0] even when perked.
    /// </summary>
    public GameObject ChargingEffectPrefab
    {
        get
        {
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

    /// <summary>
    /// Unlike the prefab properties, the perked branch returns Effects[1]'s list without checking
    /// it is non-null or non-empty, so an empty perked list plays nothing and does not fall back to
    /// Effects[0].
    /// </summary>
    public List<AudioClip> ChargingSoundEffects
    {
        get
        {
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
        // Weapons skip this and are charged by whatever calls Equip on them; other projectiles
        // charge themselves as soon as they start.
        if (this.AutoCharge)
        {
            WeaponAttacher weaponAttacher = base.GetComponent<WeaponAttacher>();
            if (weaponAttacher == null)
            {
                this.Equip();
            }
        }
    }

    private void CreateAndAttachParticles(GameObject prefab)
    {
        // Only one attached effect may exist, so anyone swapping effects must shut down and clear
        // AttachedParticleEffect first, or this call does nothing.
        if (this.AttachedParticleEffect)
        {
            return;
        }
        if (prefab)
        {
            GameObject particleEffect = UnityEngine.Object.Instantiate<GameObject>(prefab);
            if (Game.Instance)
            {
                // Lets the game know about any lights the effect carries.
                Game.Instance.RegisterLights(particleEffect);
            }
            // The effect is parented with a zero local offset, no local rotation and unit local
            // scale, so it follows the projectile exactly.
            particleEffect.transform.parent = base.transform;
            particleEffect.transform.localPosition = Vector3.zero;
            particleEffect.transform.localRotation = Quaternion.identity;
            particleEffect.transform.localScale = Vector3.one;
            if (this.Animator)
            {
                // The projectile's animation plays at the same random speed factor as its flight.
                this.Animator.speed = this.VariedSpeed;
            }
            this.AttachedParticleEffect = particleEffect;
        }
    }

    public void ShutdownParticles()
    {
        if (this.AttachedParticleEffect)
        {
            this.ShutdownParticles(this.AttachedParticleEffect, null);
        }
    }

    /// <summary>
    /// Stops the particle systems so that particles already emitted can finish instead of
    /// vanishing, and removes skinned meshes at once.
    /// </summary>
    private void ShutdownParticles(GameObject root, GameObject replacement_prefab)
    {
        ParticleSystem[] particleSystems = root.GetComponentsInChildren<ParticleSystem>();
        for (int i = 0; i < particleSystems.Length; i++)
        {
            particleSystems[i].Stop();
        }
        SkinnedMeshRenderer[] skinnedRenderers = root.GetComponentsInChildren<SkinnedMeshRenderer>();
        if (skinnedRenderers != null)
        {
            foreach (SkinnedMeshRenderer skinnedRenderer in skinnedRenderers)
            {
                UnityEngine.Object.Destroy(skinnedRenderer);
            }
        }
        // A root with no particle systems has nothing left to play out, so it is destroyed
        // straight away; a root with systems is not destroyed here.
        if (particleSystems.Length == 0)
        {
            UnityEngine.Object.Destroy(root);
        }
        // Old lights are removed only when the replacement prefab brings lights of its own
        // (inactive ones count), so lighting is not doubled and is not lost when the replacement
        // has none.
        if (replacement_prefab)
        {
            Light[] oldLights = root.GetComponentsInChildren<Light>();
            Light[] replacementLights = replacement_prefab.GetComponentsInChildren<Light>(true);
            if (oldLights.Length > 0 && replacementLights.Length > 0)
            {
                foreach (Light light in oldLights)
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

        // Called before Launch, so Miss is still false from Awake on a first shot and the charging
        // prefab is the normal or perked one.
        this.CreateAndAttachParticles(this.ChargingEffectPrefab);
        // Reads Effects directly instead of the ChargingSoundEffects property; a perked projectile
        // plays the perked clips and adds the normal clips only when PlayBothChargeSounds is set.
        if (this.Perked)
        {
            foreach (AudioClip perkedSound in Effects[1].ChargingSoundEffects)
            {
                Performer.PlaySound(perkedSound, base.transform.position, 0f);
            }
        }
        if (!this.Perked || this.PlayBothChargeSounds)
        {
            foreach (AudioClip baseSound in Effects[0].ChargingSoundEffects)
            {
                Performer.PlaySound(baseSound, base.transform.position, 0f);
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
        // Outside a running game, the target list is rebuilt from Target alone, which needs a
        // Performer on Target.
        if (!Game.Instance)
        {
            Performer targetPerformer = this.Target.GetComponent<Performer>();
            this.TargetPerformers = new List<Performer>();
            this.TargetPerformers.Add(targetPerformer);
        }
        // Unparenting keeps the projectile from moving with the thrower during flight.
        base.transform.parent = null;
        base.transform.SetAsLastSibling();
        this.CurrentTime = 0f;
        this.StartPos = base.transform.position;
        this.EndPos = this.Target.transform.position;
        // With three targets at x = 0, 3 and 6, EndPos becomes x = 3.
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
        // Random tilt between about 10° and 40°, in radians, used when a missed projectile is
        // planted in the ground in HitTarget.
        this.PlantedAngle = Mathf.Lerp(0.1745329f, 0.6981317f, UnityEngine.Random.value);
        // A miss lands about 2.5 units in front of the first target (±0.5) and up to 1 unit to
        // either side, sunk PlantDepth below ground; this needs at least one entry in
        // TargetPerformers.
        if (this.Miss)
        {
            float missDistance = 2.5f;
            float missSpread = 1f;
            this.EndPos += this.TargetPerformers[0].transform.forward * (missDistance + Mathf.Lerp(-missSpread, missSpread, UnityEngine.Random.value) * 0.5f);
            this.EndPos += this.TargetPerformers[0].transform.right * Mathf.Lerp(-missSpread, missSpread, UnityEngine.Random.value);
            this.EndPos.y = -this.PlantDepth;
        }
        if (this.CanBeBlocked && this.TargetPerformers.Count > 0)
        {
            float blockDistance = 1.5f;
            if (this.TargetPerformers[0].HasShieldEffect)
            {
                // A shielded first target pulls the end point 1.5 units in front of it, scaled by
                // its z scale, so the projectile stops at the shield.
                this.EndPos += this.TargetPerformers[0].transform.forward * blockDistance * (this.TargetPerformers[0].transform.localScale.z);
                this.Blocked = true;
            }
        }
        // The flight time comes from the distance to the target itself, not to EndPos, so a miss
        // or block takes the same time as a hit; with 22.1 units, VariedSpeed 1.05 and Speed 10,
        // TotalTime = 22.1 / 11.05 = 2 seconds.
        this.DistanceToTarget = Vector3.Distance(base.transform.position, this.Target.transform.position);
        this.TotalTime = this.DistanceToTarget / (this.VariedSpeed + this.Speed);
        if (this.Animator)
        {
            this.Animator.SetTrigger("Launch");
            this.Animator.speed = this.VariedSpeed;
        }
        // When the Animator sits on this same object it owns the rotation, so the code aims and
        // pitches only when it does not.
        if (this.Animator == null || this.Animator.transform != base.transform)
        {
            base.transform.LookAt(this.EndPos);
            // BaseRotation is the aimed rotation after the offset, and UpdatePos adds the arc's
            // pitch to it each frame.
            base.transform.rotation *= this.RotationOffset;
            this.BaseRotation = base.transform.rotation;
        }
        WeaponAttacher weaponAttacher = base.GetComponent<WeaponAttacher>();
        if (weaponAttacher)
        {
            weaponAttacher.CreateWeaponTrail();
        }
        // Places the projectile for the first frame so the trail starts from the correct point.
        this.UpdatePos();
        if (weaponAttacher)
        {
            weaponAttacher.UpdateWeaponProjectileTrail();
        }
    }

    private void LateUpdate()
    {
        if (this.Active)
        {
            // Runs on the first frame after Launch, when Miss is set, so the travel sounds and
            // prefab come from the correct Effects entry.
            if (this.ReadyToLaunch)
            {
                foreach (AudioClip sound in this.TravelSoundEffects)
                {
                    Performer.PlaySound(sound, base.transform.position, 0f);
                }
                // If travel and charging use the same prefab, the charging effect keeps playing
                // through the flight.
                if (this.TravelEffectPrefab != this.ChargingEffectPrefab)
                {
                    if (this.AttachedParticleEffect)
                    {
                        // Passing the travel prefab lets ShutdownParticles remove the old lights
                        // only when the new effect has its own.
                        this.ShutdownParticles(this.AttachedParticleEffect, this.TravelEffectPrefab);
                        this.AttachedParticleEffect = null;
                    }
                    if (this.TravelEffectPrefab)
                    {
                        this.CreateAndAttachParticles(this.TravelEffectPrefab);
                        if (this.AttachedParticleEffect)
                        {
                            LineDrawerBase lineDrawer = this.AttachedParticleEffect.GetComponentInChildren<LineDrawerBase>();
                            if (lineDrawer)
                            {
                                lineDrawer.startPos = this.StartPos;
                                bool targetShielded = false;
                                if (this.CanBeBlocked && this.TargetPerformers.Count > 0 && this.TargetPerformers[0].HasShieldEffect)
                                {
                                    targetShielded = true;
                                }
                                // On a hit, the line drawer follows the live target transform; on
                                // a miss or a block it only gets the fixed end point.
                                if (!this.Miss && !targetShielded)
                                {
                                    lineDrawer.destination = this.Target.transform;
                                }
                                lineDrawer.targetPos = this.EndPos;
                                // From here UpdatePos no longer moves the projectile, and
                                // HitTarget destroys instead of fading the effect.
                                this.LightningHack = true;
                            }
                        }
                    }
                }
                this.ReadyToLaunch = false;
            }
            this.UpdatePos();
        }
        // Recorded every frame, active or not.
        this.PreviousPos = base.transform.position;
    }

    private void UpdatePos()
    {
        this.CurrentTime += Time.deltaTime;
        // Progress runs from 0 at launch to 1 at TotalTime; Vector3.Lerp clamps it, so the
        // position stops at EndPos even if a frame overshoots.
        float progress = this.CurrentTime / this.TotalTime;
        float arcPhase = progress;
        // With ArcRepeat 3 and progress 0.5, arcPhase is 1.5, whose fraction is 0.5, so the
        // projectile is at the top of its second of three hops.
        if (this.ArcRepeat > 1f)
        {
            arcPhase *= this.ArcRepeat;
            arcPhase -= (int)Mathf.Floor(arcPhase);
        }
        // Sine over half a turn gives 0 at the ends of each hop and RiseAmount at its middle.
        float arcHeight = this.RiseAmount * Mathf.Sin(arcPhase * 3.14159274f);
        if (this.Animator == null || this.Animator.transform != base.transform)
        {
            // Cosine is positive on the way up and negative on the way down, so the nose tilts up
            // at launch and down at landing; Quaternion.EulerAngles takes radians.
            float pitch = Mathf.Cos(arcPhase * 3.14159274f) * this.RiseAmount * this.RotateAmount;
            base.transform.rotation = this.BaseRotation * Quaternion.EulerAngles(-pitch, 0f, 0f);
        }
        if (!this.LightningHack)
        {
            base.transform.position = Vector3.Lerp(this.StartPos, this.EndPos, progress) + Vector3.up * arcHeight;
        }
        // Reaching TotalTime ends the flight on the same frame.
        if (this.CurrentTime >= this.TotalTime)
        {
            this.HitTarget();
        }
    }

    private void HitTarget()
    {
        // HitTarget clears Active at its end, so each launch hits only once.
        if (this.Active)
        {
            if (Game.Instance)
            {
                Game.Instance.GameManager.LookAtTarget = null;
            }
            this.HasHit = true;
            WeaponAttacher weaponAttacher = base.GetComponent<WeaponAttacher>();
            if (this.AttachedParticleEffect)
            {
                // Line-style effects are destroyed outright; without a WeaponAttacher the whole
                // projectile goes with them.
                if (this.LightningHack)
                {
                    if (weaponAttacher)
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
                    ParticleSystemAutoDestroy autoDestroy = this.AttachedParticleEffect.GetComponent<ParticleSystemAutoDestroy>();
                    if (autoDestroy)
                    {
                        autoDestroy.FadeOutLights(15f);
                    }
                    // Unparented so the fading effect outlives the projectile, which may be
                    // destroyed below.
                    this.AttachedParticleEffect.transform.parent = null;
                    this.AttachedParticleEffect.transform.SetAsLastSibling();
                    this.ShutdownParticles(this.AttachedParticleEffect, this.ImpactEffectPrefab);
                }
                this.AttachedParticleEffect = null;
            }
            // The generic blocked effect also needs ImpactEffectPrefab to be set, because all
            // impact spawning is inside this check.
            if (this.ImpactEffectPrefab)
            {
                foreach (Performer performer in this.TargetPerformers)
                {
                    // A miss spawns one effect per target, all at the same end point on the
                    // ground.
                    if (this.Miss)
                    {
                        GameObject impactEffect = UnityEngine.Object.Instantiate<GameObject>(this.ImpactEffectPrefab);
                        impactEffect.transform.position = this.EndPos;
                        impactEffect.transform.rotation = Quaternion.identity;
                    }
                    else
                    {
                        GameObject effectPrefab = this.ImpactEffectPrefab;
                        bool isBlocked = performer.HasShieldEffect && this.CanBeBlocked;
                        float blockDistance = 1.5f;
                        if (isBlocked && Globals.Instance.genericBlockedEffectPrefab)
                        {
                            effectPrefab = Globals.Instance.genericBlockedEffectPrefab;
                        }
                        Transform attachPoint = performer.GetAttachment(this.AttachImpactEffectTo);
                        if (isBlocked)
                        {
                            // A block ignores AttachImpactEffectTo and uses the target's
                            // ProjectileTarget point, pushed out to the shield distance used in
                            // Launch.
                            attachPoint = performer.GetAttachment(AttachmentPoint.ProjectileTarget);
                        }
                        // AttachImpactEffectTo set to Invalid, or a target without that
                        // attachment, puts the effect at the projectile's position, or at EndPos
                        // on a block.
                        if (attachPoint && this.AttachImpactEffectTo != AttachmentPoint.Invalid)
                        {
                            GameObject impactEffect = UnityEngine.Object.Instantiate<GameObject>(effectPrefab);
                            impactEffect.transform.position = attachPoint.position;
                            if (isBlocked)
                            {
                                impactEffect.transform.position += performer.transform.forward * blockDistance * performer.transform.localScale.z;
                            }
                        }
                        else
                        {
                            GameObject impactEffect = UnityEngine.Object.Instantiate<GameObject>(effectPrefab);
                            impactEffect.transform.position = base.transform.position;
                            impactEffect.transform.rotation = Quaternion.identity;
                            if (isBlocked)
                            {
                                impactEffect.transform.position = this.EndPos;
                            }
                        }
                    }
                }
            }
            // Sound, the onImpact callback and the owner's events come before the projectile is
            // sheathed or destroyed.
            this.PlayImpactSound();
            if (onImpact != null)
            {
                onImpact();
            }
            if (this.Owner)
            {
                if (!this.Flurry || !this.Miss)
                {
                    this.Owner.DoEvent("HitReact");
                }
                this.Owner.DoShutdownParticles("WeaponParticles");
            }
            if (weaponAttacher)
            {
                if (weaponAttacher.MeleeWeaponTrail && !this.Miss)
                {
                    weaponAttacher.MeleeWeaponTrail.HackAddPoint(base.transform.position);
                }
                float yawJitter = 30f;
                if (weaponAttacher.Owner)
                {
                    // A missed weapon with PlantDepth stays stuck in the ground at the random tilt
                    // and slight yaw for one second before DelayedSheathe puts it away.
                    if (this.Miss && this.PlantDepth > 0f)
                    {
                        weaponAttacher.DetatchWeaponTrail();
                        if (this.Animator)
                        {
                            this.Animator.Play("Idle");
                        }
                        base.transform.rotation = this.BaseRotation * Quaternion.EulerAngles(this.PlantedAngle, Mathf.Lerp(-yawJitter * 0.0174532924f, yawJitter * 0.0174532924f, UnityEngine.Random.value), 0f);
                        base.Invoke("DelayedSheathe", 1f);
                    }
                    else
                    {
                        weaponAttacher.Sheathe();
                        if (weaponAttacher.WeaponType == WeaponClass.ThrowLight)
                        {
                            weaponAttacher.HideWeapon(true);
                            if (this.Animator)
                            {
                                this.Animator.Play("Idle");
                            }
                        }
                    }
                }
                else
                {
                    // A weapon with no owner is never sheathed: it is destroyed, after one second
                    // if it is planted in the ground.
                    weaponAttacher.DetatchWeaponTrail();
                    if (this.Animator)
                    {
                        this.Animator.Play("Idle");
                    }
                    if (this.Miss && this.PlantDepth > 0f)
                    {
                        base.transform.rotation = this.BaseRotation * Quaternion.EulerAngles(this.PlantedAngle, Mathf.Lerp(-yawJitter * 0.0174532924f, yawJitter * 0.0174532924f, UnityEngine.Random.value), 0f);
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
                // Outside a running game the projectile is put back at its start point and is not
                // destroyed, so it can be launched again.
                base.transform.position = this.StartPos;
            }
            this.Active = false;
        }
    }

    /// <summary>
    /// Plays impact audio, or the single generic blocked sound when every target is shielded and
    /// blocking is allowed.
    /// </summary>
    private void PlayImpactSound()
    {
        float pitchOffset = 0f;
        if (this.Flurry && this.Miss)
        {
            pitchOffset = 0.2f;
        }
        // allShielded starts as CanBeBlocked and is cleared by any unshielded target, so with
        // CanBeBlocked set and an empty target list it stays true.
        bool allShielded = this.CanBeBlocked;
        foreach (Performer performer in this.TargetPerformers)
        {
            if (!performer.HasShieldEffect)
            {
                allShielded = false;
            }
        }
        if (!allShielded || !Globals.Instance.genericBlockedSound)
        {
            // With both flags set, the normal clips always play and the perked clips only on a
            // hit.
            if (this.PlayBothImpactSounds && this.Perked)
            {
                foreach (AudioClip baseSound in this.Effects[0].ImpactSoundEffects)
                {
                    Performer.PlaySound(baseSound, base.transform.position, pitchOffset);
                }
                if (!this.Miss)
                {
                    foreach (AudioClip perkedSound in this.Effects[1].ImpactSoundEffects)
                    {
                        Performer.PlaySound(perkedSound, base.transform.position, pitchOffset);
                    }
                }
            }
            else
            {
                List<AudioClip> impactSoundEffects = this.ImpactSoundEffects;
                foreach (AudioClip impactSound in impactSoundEffects)
                {
                    Performer.PlaySound(impactSound, base.transform.position, pitchOffset);
                }
            }
        }
        else
        {
            Performer.PlaySound(Globals.Instance.genericBlockedSound, base.transform.position, pitchOffset);
        }
    }

    /// <summary>
    /// Invoked by name from HitTarget one second after a planted miss; it needs a WeaponAttacher on
    /// this object.
    /// </summary>
    private void DelayedSheathe()
    {
        WeaponAttacher weaponAttacher = base.GetComponent<WeaponAttacher>();
        weaponAttacher.Sheathe();
        if (weaponAttacher.WeaponType == WeaponClass.ThrowLight)
        {
            weaponAttacher.HideWeapon(true);
        }
    }

    [Serializable]
    public class ParticlesData
    {
        /// <summary>
        /// Each list starts empty rather than null, so the sound loops work on an entry left
        /// unedited.
        /// </summary>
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

    /// <summary>
    /// When perked, Equip also plays the normal charging clips along with the perked ones.
    /// </summary>
    public bool PlayBothChargeSounds;

    /// <summary>
    /// When perked, PlayImpactSound plays the normal impact clips and, on a hit, the perked ones
    /// too, instead of only the chosen list.
    /// </summary>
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

    /// <summary>
    /// Applied after aiming at EndPos, for models whose forward axis does not point along the
    /// flight.
    /// </summary>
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

    /// <summary>
    /// On impact it gets a HitReact event (except on a flurry miss) and has its WeaponParticles
    /// shut down.
    /// </summary>
    public Performer Owner { get; set; }

    /// <summary>Everyone it hits: the first is the one it flies at.</summary>
    public List<Performer> TargetPerformers = new List<Performer>();

    /// <summary>
    /// Set by HitTarget; only Awake sets it back to false.
    /// </summary>
    public bool HasHit { get; private set; }

    /// <summary>
    /// True from Launch until HitTarget finishes, and gates both LateUpdate movement and HitTarget.
    /// </summary>
    private bool Active;

    /// <summary>
    /// Set by Launch, and read by the effect properties to pick the miss entry.
    /// </summary>
    private bool Miss;

    /// <summary>
    /// Set by Launch when the first target's shield stops the projectile.
    /// </summary>
    private bool Blocked;

    /// <summary>
    /// Set by Launch and cleared by the next LateUpdate after it has set up travel sound and
    /// effects.
    /// </summary>
    private bool ReadyToLaunch;

    /// <summary>
    /// Set once a line-drawing travel effect is in use; it stops UpdatePos from moving the
    /// projectile.
    /// </summary>
    private bool LightningHack;

    /// <summary>
    /// Given to Launch and called once from HitTarget.
    /// </summary>
    private Action onImpact;

    private Animator Animator;

    private ParticleSystemAutoDestroy Destroyer;

    /// <summary>
    /// The single effect currently parented to the projectile.
    /// </summary>
    private GameObject AttachedParticleEffect;

    /// <summary>
    /// Random factor from Awake, added to Speed for the flight time and used as the Animator speed.
    /// </summary>
    private float VariedSpeed = 1f;

    private Vector3 StartPos;

    /// <summary>
    /// Set by Launch after averaging, ground locking, miss and block offsets.
    /// </summary>
    private Vector3 EndPos;

    private Vector3 PreviousPos;

    /// <summary>
    /// Aimed rotation from Launch; the arc pitch and the planted tilt are applied on top of it.
    /// </summary>
    private Quaternion BaseRotation = Quaternion.identity;

    private float PlantedAngle;

    /// <summary>
    /// Seconds since Launch, advanced by UpdatePos.
    /// </summary>
    private float CurrentTime;

    private float TotalTime;

    /// <summary>
    /// Distance at launch from the projectile to the target's own position, before any miss or
    /// block offset.
    /// </summary>
    private float DistanceToTarget;
}
