using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The visible body of a combatant: its animated model in a battle slot, its weapons, and the
/// action (the card's animation and effects) it is playing. Animation events on the model's clips
/// arrive through DoEvent and are passed on to the current action.
/// </summary>
public class Performer : AnimationStateManager
{
	/// <summary>
	/// The character's own sounds, played by the "PlayCharacterSound" animation event; CharacterSounds
	/// is indexed by this order (a guess).
	/// </summary>
	public enum ECharacterSounds
	{
		Attack,
		Charge,
		HitReact,
		Death,
		Celebrate,
		Intro
	}

	[Serializable]
	public class Attachment
	{
		public AttachmentPoint Point;
		public Transform Transform;
	}

	/// <summary>The bones and points props, weapons and effects attach to.</summary>
	public List<Attachment> Attachments = new List<Attachment>();

	/// <summary>Clips for ECharacterSounds, in its order.</summary>
	public AudioClip[] CharacterSounds = new AudioClip[0];

	/// <summary>Animator layer of the hit reactions, deaths and celebrations.</summary>
	public int PerformerHitReactLayer = 1;

	/// <summary>Seconds to run from where it stands into its slot.</summary>
	public float RunIntoPlaceTime = 0.5f;

	/// <summary>Material used while an effect with a custom material is on the combatant; null keeps the effect's own.</summary>
	public Material CustomMaterialOverride;

	public Combatant Combatant { get; set; }

	/// <summary>The battle slot the performer stands in.</summary>
	public GenericSlot Slot { get; set; }

	/// <summary>The weapon drawn for the current action.</summary>
	public WeaponAttacher ActiveWeapon { get; private set; }

	/// <summary>The physical shield currently held.</summary>
	public WeaponAttacher ActiveShield { get; private set; }

	/// <summary>Playback speed of actions; delays in action time are divided by it.</summary>
	public float AnimationSpeed
	{
		get { return animationSpeed; }
		set
		{
			animationSpeed = value;
			if (Animator)
			{
				Animator.speed = value;
			}
		}
	}

	/// <summary>False from death until resurrection.</summary>
	public bool Alive { get; set; } = true;

	/// <summary>True while a shield effect protects the combatant.</summary>
	public bool HasShieldEffect { get; private set; }

	private float animationSpeed = 1f;

	private ActionBase CurrentAction;

	private List<Performer> CurrentTargets = new List<Performer>();

	/// <summary>Who the current action is aimed at now (it may have changed since it began).</summary>
	private List<Performer> Targets
	{
		get { return CurrentAction && CurrentAction.TargetList != null ? CurrentAction.TargetList : CurrentTargets; }
	}

	private bool attackStarted;

	private ActionBase transformAction;

	private Dictionary<WeaponClass, List<WeaponAttacher>> Weapons = new Dictionary<WeaponClass, List<WeaponAttacher>>();

	private readonly List<GameCamera> customCameras = new List<GameCamera>();

	private readonly Dictionary<Renderer, Material> originalMaterials = new Dictionary<Renderer, Material>();

	public override void Awake()
	{
		base.Awake();
		PerformerAnims.InitHashes();
	}

	#region Sound

	/// <summary>
	/// Plays a clip at a point in the battle on an object of its own, so sounds never cut each other
	/// off. The pitch offset is the variation asked for (e.g. 0.2 higher for a flurry miss).
	/// </summary>
	public static void PlaySound(AudioClip clip, Vector3 position, float pitch_offset)
	{
		if (clip == null)
		{
			return;
		}

		GameObject sound_object = new GameObject("SFX: " + clip.name);
		sound_object.transform.position = position;
		AudioSource source = sound_object.AddComponent<AudioSource>();
		source.clip = clip;
		source.pitch = 1f + pitch_offset;
		source.Play();
		Destroy(sound_object, clip.length + 0.2f);
	}

	#endregion

	#region Attachments

	public Transform GetAttachment(AttachmentPoint point)
	{
		if (point == AttachmentPoint.Invalid)
		{
			return null;
		}

		// The arena centre is a point of the battle, not of the body.
		if (point == AttachmentPoint.ArenaCentre)
		{
			return Game.Instance ? Game.Instance.CentreMarker : null;
		}

		// A drawn weapon is where weapon props go.
		if (point == AttachmentPoint.Weapon && ActiveWeapon && !ActiveWeapon.IsSheathed())
		{
			return ActiveWeapon.transform;
		}

		foreach (Attachment a in Attachments)
		{
			if (a.Point == point && a.Transform)
			{
				return a.Transform;
			}
		}

		// Missing points fall back: the projectile target and text go to the head, then the hip,
		// then the root, which is the performer itself.
		switch (point)
		{
			case AttachmentPoint.TextRoot:
			case AttachmentPoint.ProjectileTarget:
				return GetAttachment(AttachmentPoint.Head) ?? GetAttachment(AttachmentPoint.Hip);
			case AttachmentPoint.Head:
			case AttachmentPoint.Hip:
			case AttachmentPoint.Weapon:
				return GetAttachment(AttachmentPoint.Root);
			case AttachmentPoint.Root:
				return transform;
		}

		return null;
	}

	/// <summary>The hand weapons are held in: the weapon attachment bone.</summary>
	public Transform GetWeaponHand()
	{
		foreach (Attachment a in Attachments)
		{
			if (a.Point == AttachmentPoint.Weapon && a.Transform)
			{
				return a.Transform;
			}
		}
		return GetAttachment(AttachmentPoint.Root);
	}

	#endregion

	#region Weapons

	/// <summary>Takes the combatant's weapons, grouped by class, and sheathes them all.</summary>
	public void AttachWeapons(Dictionary<WeaponClass, List<WeaponAttacher>> attachers)
	{
		foreach (List<WeaponAttacher> list in Weapons.Values)
		{
			foreach (WeaponAttacher old in list)
			{
				if (old && !attachers.ContainsKey(old.WeaponType))
				{
					Destroy(old.gameObject);
				}
			}
		}

		Weapons = new Dictionary<WeaponClass, List<WeaponAttacher>>(attachers);
		ActiveWeapon = null;
		ActiveShield = null;

		foreach (List<WeaponAttacher> list in Weapons.Values)
		{
			foreach (WeaponAttacher attacher in list)
			{
				if (attacher)
				{
					attacher.AttachTo(this);
				}
			}
		}
	}

	public void SheatheAllWeapons(WeaponClass weapon_class)
	{
		List<WeaponAttacher> list;
		if (Weapons.TryGetValue(weapon_class, out list))
		{
			foreach (WeaponAttacher attacher in list)
			{
				if (attacher && !attacher.IsSheathed())
				{
					attacher.Sheathe();
				}
			}
		}
	}

	/// <summary>Called by a weapon when it goes back to its holster.</summary>
	public void OnWeaponSheathed(WeaponAttacher weapon)
	{
		if (ActiveWeapon == weapon)
		{
			ActiveWeapon = null;
		}
		if (ActiveShield == weapon)
		{
			ActiveShield = null;
		}
	}

	/// <summary>Whether the performer carries a shield it can draw.</summary>
	public bool IsPlayingPhysicalShield()
	{
		List<WeaponAttacher> shields;
		return Weapons.TryGetValue(WeaponClass.Shield, out shields) && shields.Exists(x => x != null);
	}

	public bool HasPhysicalShield()
	{
		return ActiveShield != null;
	}

	/// <summary>Puts the shield away after delay seconds.</summary>
	public void DestroyPhysicalShield(float delay)
	{
		WeaponAttacher shield = ActiveShield;
		ActiveShield = null;
		if (shield)
		{
			StartCoroutine(SheatheAfter(shield, delay));
		}
		SetTrigger(PerformerAnims.NAME_PARAM_SHIELD_BREAK);
	}

	private IEnumerator SheatheAfter(WeaponAttacher weapon, float delay)
	{
		yield return new WaitForSeconds(delay);
		if (weapon)
		{
			weapon.Sheathe();
		}
	}

	/// <summary>Draws the weapon the card's action uses, and a shield when the card casts a shield.</summary>
	private void DrawWeaponsFor(ActionBase action)
	{
		ActiveWeapon = null;
		Card card = action ? action.Card : null;
		if (card == null || Combatant == null)
		{
			return;
		}

		GameObject weapon_object = Combatant.GetWeapon(card.onDemandWeaponPrefab.GetReference());
		WeaponAttacher weapon = weapon_object ? weapon_object.GetComponent<WeaponAttacher>() : null;
		if (weapon == null)
		{
			return;
		}

		if (weapon.WeaponType == WeaponClass.Shield)
		{
			weapon.Draw();
			ActiveShield = weapon;
		}
		else
		{
			weapon.Draw();
			ActiveWeapon = weapon;
		}
	}

	#endregion

	#region Actions

	/// <summary>
	/// Starts the card's action: the performer draws its weapon and begins the charge animation.
	/// Any action still running is ended first.
	/// </summary>
	public void BeginChargingAction(ActionBase action, List<Performer> targets)
	{
		if (CurrentAction && CurrentAction != action && CurrentAction.CurrentState != ActionBase.State.Finished)
		{
			CurrentAction.Terminate();
		}

		CurrentAction = action;
		CurrentTargets = targets != null ? new List<Performer>(targets) : new List<Performer>();
		attackStarted = false;

		DrawWeaponsFor(action);
		action.Init(this, CurrentTargets);

		if (Animator)
		{
			Animator.SetFloat(PerformerAnims.NAME_PARAM_EQUIPPED_WEAPON, ActiveWeapon ? (int)ActiveWeapon.WeaponType : -1);
			Animator.SetFloat(PerformerAnims.NAME_PARAM_EQUIPPED_SHIELD, ActiveShield ? 1f : 0f);
		}
		SetTrigger(PerformerAnims.NAME_PARAM_CHARGE);
	}

	/// <summary>True from the moment the action starts its performance until it has cleaned up.</summary>
	public bool IsPerformingAction()
	{
		if (CurrentAction == null)
		{
			return false;
		}

		ActionBase.State state = CurrentAction.CurrentState;
		return state == ActionBase.State.PerformingAction || state == ActionBase.State.ShutingDown || state == ActionBase.State.CleaningUp;
	}

	public bool HasFinishedCurrentAction()
	{
		return CurrentAction == null || CurrentAction.CurrentState == ActionBase.State.Finished;
	}

	/// <summary>Ends the current action and blends back to idle over the given time.</summary>
	public void TerminateAction(float blend_time)
	{
		if (CurrentAction)
		{
			ActionBase action = CurrentAction;
			CurrentAction = null;
			action.Terminate();
		}

		CurrentTargets.Clear();
		attackStarted = false;
		ReturnToIdle(blend_time);
	}

	/// <summary>Animation events and action commands. Prop commands are handled here; every event also goes to the action.</summary>
	public void DoEvent(string name)
	{
		if (string.IsNullOrEmpty(name))
		{
			return;
		}

		if (name.StartsWith("EnableProp "))
		{
			DoEnableProp(name.Substring("EnableProp ".Length));
			return;
		}
		if (name.StartsWith("DisableProp "))
		{
			if (CurrentAction)
			{
				CurrentAction.SetPropEnabled(name.Substring("DisableProp ".Length), false);
			}
			return;
		}
		if (name.StartsWith("ShutdownParticles "))
		{
			DoShutdownParticles(name.Substring("ShutdownParticles ".Length));
			return;
		}
		if (name.StartsWith("PlayPropAnimation "))
		{
			if (CurrentAction)
			{
				CurrentAction.PlayPropAnimation(name.Substring("PlayPropAnimation ".Length));
			}
			return;
		}
		if (name.StartsWith("PlayWeaponAnimation "))
		{
			if (CurrentAction)
			{
				CurrentAction.PlayWeaponAnimation(name.Substring("PlayWeaponAnimation ".Length));
			}
			return;
		}
		if (name == "HitReact")
		{
			// The attack landed: its targets react, unless they dodged.
			foreach (Performer target in Targets)
			{
				if (target && target != this && !(target.Combatant && target.Combatant.Dodging))
				{
					target.SetTrigger(PerformerAnims.NAME_PARAM_HIT_REACT);
				}
			}
		}

		if (CurrentAction)
		{
			CurrentAction.ActionEvent(name);
		}
	}

	public void DoEnableProp(string name)
	{
		if (CurrentAction)
		{
			CurrentAction.SetPropEnabled(name, true);
		}
	}

	public void DoShutdownParticles(string name)
	{
		if (CurrentAction)
		{
			CurrentAction.ShutdownParticles(name);
		}
	}

	/// <summary>A taunt started or ended: the running action may have to pick another target.</summary>
	public void OnTauntStateChange()
	{
		if (CurrentAction)
		{
			CurrentAction.OnTauntStateChanged();
		}
	}

	/// <summary>Plays the intro: the performer's own intro action if it has one, else the intro state.</summary>
	public void DoIntro()
	{
		IntroAction intro = GetComponentInChildren<IntroAction>();
		if (intro)
		{
			attackStarted = false;
			CurrentAction = intro;
			CurrentTargets = new List<Performer>();
			intro.Init(this, CurrentTargets);
		}
		else
		{
			ForceState("Intro");
		}
	}

	/// <summary>Starts the "from" performer's change into this one with the tween prefab's transform action.</summary>
	public void TransformUsing(GameObject tween_prefab, Performer from)
	{
		if (tween_prefab == null)
		{
			ForceState("Appear", 0.0f);
			return;
		}

		GameObject tween = Instantiate(tween_prefab);
		tween.transform.SetParent(transform.parent, false);
		if (from)
		{
			tween.transform.position = from.transform.position;
			tween.transform.rotation = from.transform.rotation;
		}

		transformAction = tween.GetComponent<ActionBase>();
		if (transformAction)
		{
			transformAction.Init(this, from ? new List<Performer> { from } : new List<Performer>());
		}
	}

	public bool IsTransforming()
	{
		return transformAction != null && transformAction.CurrentState != ActionBase.State.Finished;
	}

	#endregion

	#region Animation

	/// <summary>Jumps straight to a state of the combat layer, e.g. "Intro".</summary>
	public void ForceState(string state)
	{
		ForceState(state, 0f);
	}

	public void ForceState(string state, float normalized_time)
	{
		if (Animator)
		{
			Animator.Play(state, DefaultLayer, normalized_time);
		}
	}

	public bool IsHitReacting()
	{
		if (Animator == null)
		{
			return false;
		}
		int hit_state = Animator.GetCurrentAnimatorStateInfo(PerformerHitReactLayer).fullPathHash;
		return hit_state == PerformerAnims.HASH_STATE_HIT_REACT || hit_state == PerformerAnims.HASH_STATE_HIT_BREAK_SHIELD;
	}

	/// <summary>Dead and done dying: the death animation has played out (without an animator, dead).</summary>
	public bool IsFullyDead()
	{
		HealthComponent health = Combatant ? Combatant.GetComponent<HealthComponent>() : null;
		bool dead = !Alive || (health != null && !health.IsAlive());

		if (Animator)
		{
			AnimatorStateInfo info = Animator.GetCurrentAnimatorStateInfo(PerformerHitReactLayer);
			return dead && info.fullPathHash == PerformerAnims.HASH_STATE_HIT_DEATH && info.normalizedTime >= 1f;
		}

		return dead;
	}

	/// <summary>Plays the death animation.</summary>
	public void Die()
	{
		Alive = false;
		SetTriggerDeath(true);
		if (Animator)
		{
			Animator.Play(PerformerAnims.HASH_STATE_HIT_DEATH, PerformerHitReactLayer, 0f);
		}
	}

	/// <summary>Sets or clears the death trigger; clearing it (a resurrection) brings the hit layer back to its idle.</summary>
	public void SetTriggerDeath(bool dead)
	{
		if (Animator == null)
		{
			return;
		}

		if (dead)
		{
			Animator.SetTrigger(PerformerAnims.NAME_PARAM_DEATH);
		}
		else
		{
			Animator.ResetTrigger(PerformerAnims.NAME_PARAM_DEATH);
			Animator.Play(PerformerAnims.HASH_STATE_HIT_IDLE, PerformerHitReactLayer, 0f);
		}
	}

	public void SetFloat(string parameter, float value)
	{
		if (Animator)
		{
			Animator.SetFloat(parameter, value);
		}
	}

	/// <summary>Animation event: plays one of the character's own sounds, named by ECharacterSounds.</summary>
	public void PlayCharacterSound(string sound)
	{
		ECharacterSounds which;
		if (!Enum.TryParse(sound, out which))
		{
			Debug.LogWarning("Unknown character sound " + sound + " on " + name);
			return;
		}

		int index = (int)which;
		if (CharacterSounds != null && index < CharacterSounds.Length && CharacterSounds[index])
		{
			PlaySound(CharacterSounds[index], transform.position, 0f);
		}
	}

	/// <summary>
	/// When this performer's side has nobody left standing, the other side celebrates.
	/// </summary>
	public void TriggerDeathCelebrationIfAppropriate()
	{
		if (Combatant == null || Game.Instance == null)
		{
			return;
		}

		foreach (Combatant ally in Game.Instance.GetAllies(Combatant.Faction))
		{
			if (ally && ally != Combatant && ally.GetHealthDecimal() > 0f)
			{
				return;
			}
		}

		foreach (Combatant enemy in Game.Instance.GetEnemies(Combatant.Faction))
		{
			if (enemy && enemy.Performer && enemy.GetHealthDecimal() > 0f)
			{
				enemy.Performer.Celebrate();
			}
		}
	}

	public void Celebrate()
	{
		if (Animator)
		{
			Animator.Play(PerformerAnims.HASH_STATE_HIT_CELEBRATE_INTRO, PerformerHitReactLayer, 0f);
		}
	}

	private void ReturnToIdle(float blend_time)
	{
		if (Animator)
		{
			if (blend_time > 0f)
			{
				Animator.CrossFade(PerformerAnims.NAME_STATE_COMBAT_IDLE, blend_time, DefaultLayer);
			}
			Animator.Play(DefaultStateID, DefaultLayer, 0f);
		}
	}

	protected override void OnAnimationStateChanged(int prev_state, int new_state)
	{
		if (CurrentAction)
		{
			CurrentAction.OnAnimationStateChanged(prev_state, new_state);
		}
		if (transformAction)
		{
			transformAction.OnAnimationStateChanged(prev_state, new_state);
		}
	}

	public override void Update()
	{
		if (Animator)
		{
			base.Update();
		}

		UpdateAction();
	}

	private void UpdateAction()
	{
		if (CurrentAction == null)
		{
			return;
		}

		switch (CurrentAction.CurrentState)
		{
			case ActionBase.State.WaitForParticipants:
				// The panels over everyone taking part get out of the way first; the action's
				// targets may change while it waits (a taunt draws it to another target).
				HideUI(this);
				foreach (Performer target in Targets)
				{
					HideUI(target);
				}
				break;
			case ActionBase.State.PerformingAction:
				if (!attackStarted)
				{
					attackStarted = true;
					// Only a card's action is an attack; an intro or a transformation plays itself.
					if (CurrentAction.Card)
					{
						StartAttack();
					}
				}
				break;
			case ActionBase.State.CleaningUp:
				// Actions that do not clean up on their own are cleaned up here.
				CurrentAction.CleanUp();
				break;
			case ActionBase.State.Finished:
				if (attackStarted)
				{
					FinishAction();
				}
				break;
		}
	}

	/// <summary>Plays the attack (or the blocked attack when every target is shielded).</summary>
	private void StartAttack()
	{
		bool blocked = CurrentAction.CanBeBlocked && Targets.Count > 0 && Targets.TrueForAll(x => x == null || x.HasShieldEffect);
		SetTrigger(blocked ? PerformerAnims.NAME_PARAM_BLOCKED_ATTACK : PerformerAnims.NAME_PARAM_ATTACK);
	}

	private static void HideUI(Performer performer)
	{
		if (performer && performer.Combatant && performer.Combatant.UI && !performer.Combatant.UI.IsHidden())
		{
			performer.Combatant.UI.SetTrigger("Hide");
		}
	}

	/// <summary>Idle when the animator is in its resting state; a performer without an animator is always idle.</summary>
	public override bool IsIdle()
	{
		return Animator == null || base.IsIdle();
	}

	private void FinishAction()
	{
		attackStarted = false;
		if (ActiveWeapon && ActiveWeapon.WeaponType != WeaponClass.ThrowLight)
		{
			ActiveWeapon.Sheathe();
		}
		ActiveWeapon = null;
		CurrentAction = null;
		CurrentTargets.Clear();
		CustomCameraBlendOut();
	}

	/// <summary>Runs from where it stands back into its slot.</summary>
	public void RunIntoPlace()
	{
		runIntoPlaceCount++;
		StartCoroutine(DoRunIntoPlace(runIntoPlaceCount));
	}

	private int runIntoPlaceCount;

	private IEnumerator DoRunIntoPlace(int run)
	{
		Transform root = transform.parent ? transform.parent : transform;
		Vector3 start = root.localPosition;
		float time = 0f;
		while (time < RunIntoPlaceTime)
		{
			// A later run takes over from this one.
			if (run != runIntoPlaceCount)
			{
				yield break;
			}
			time += Time.deltaTime;
			root.localPosition = Vector3.Lerp(start, Vector3.zero, Mathf.Clamp01(time / RunIntoPlaceTime));
			yield return null;
		}
		root.localPosition = Vector3.zero;
		if (Game.Instance && Game.Instance.CentreMarker && Slot)
		{
			Vector3 look = Game.Instance.CentreMarker.position;
			look.y = root.position.y;
			root.LookAt(look);
		}
	}

	#endregion

	#region Status

	public void Set_HasShieldEffect(bool has_shield)
	{
		HasShieldEffect = has_shield;
	}

	/// <summary>A shield broke: the performer stays shielded only while another shield remains.</summary>
	public void UpdateShieldStatus()
	{
		int shields = Combatant ? Combatant.GetActiveEffectsOfType<Shield>(false).Count : 0;
		if (shields <= 1)
		{
			HasShieldEffect = false;
			if (Animator)
			{
				Animator.Play(PerformerAnims.HASH_STATE_HIT_BREAK_SHIELD, PerformerHitReactLayer, 0f);
			}
		}
	}

	/// <summary>Shuts down the particles of every status effect on the combatant.</summary>
	public void ShutdownStatusEffects()
	{
		if (Combatant == null)
		{
			return;
		}

		foreach (CardEffectBase effect in Combatant.GetActiveEffectsOfType<CardEffectBase>(false))
		{
			if (effect)
			{
				effect.ShutdownParticles();
			}
		}
	}

	/// <summary>
	/// Switches the custom idle on while an effect on the combatant asks for it (e.g. a stun).
	/// </summary>
	public void RefreshCustomIdle()
	{
		bool custom_idle = false;
		if (Combatant)
		{
			foreach (CardEffectBase effect in Combatant.GetActiveEffectsOfType<CardEffectBase>(false))
			{
				if (effect && (effect.UseCustomIdle || effect is PreventCharging))
				{
					custom_idle = true;
				}
			}
		}

		if (Animator)
		{
			Animator.SetFloat("CustomIdle", custom_idle ? 1f : 0f);
		}
	}

	/// <summary>
	/// Shows the material of the latest effect that has one (e.g. frozen), or the model's own
	/// materials when none has.
	/// </summary>
	public void RefreshCustomMaterial()
	{
		Material custom = null;
		if (Combatant)
		{
			foreach (CardEffectBase effect in Combatant.GetActiveEffectsOfType<CardEffectBase>(false))
			{
				if (effect && effect.CustomMaterial)
				{
					custom = CustomMaterialOverride ? CustomMaterialOverride : effect.CustomMaterial;
				}
			}
		}

		foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
		{
			if (r.GetComponentInParent<WeaponAttacher>())
			{
				continue;
			}

			if (custom)
			{
				if (!originalMaterials.ContainsKey(r))
				{
					originalMaterials[r] = r.material;
				}
				r.material = custom;
			}
			else if (originalMaterials.ContainsKey(r))
			{
				r.material = originalMaterials[r];
			}
		}

		if (custom == null)
		{
			originalMaterials.Clear();
		}
	}

	#endregion

	#region Cameras

	/// <summary>Blends the battle camera to one of the action's camera shots, placed at this performer's slot.</summary>
	public void CustomCameraBlendIn(CustomCameraBundle bundle)
	{
		if (bundle == null)
		{
			return;
		}

		GameObject root = Instantiate(bundle.gameObject);
		Transform anchor = Slot ? Slot.transform : transform;
		root.transform.position = anchor.position;
		root.transform.rotation = anchor.rotation;

		GameCamera camera = root.GetComponentInChildren<GameCamera>();
		if (camera == null)
		{
			Destroy(root);
			return;
		}

		camera.Root = root;
		camera.SetBlendValues(camera.BlendInTime, camera.BlendOutTime, Combatant);

		if (bundle.HideTeam && Combatant && Game.Instance)
		{
			List<Performer> team = new List<Performer>();
			foreach (Combatant ally in Game.Instance.GetAllies(Combatant.Faction))
			{
				if (ally && ally.Performer && ally.Performer != this)
				{
					team.Add(ally.Performer);
				}
			}
			camera.SetPerformersToHide(team);
		}

		customCameras.Add(camera);
	}

	public void CustomCameraBlendOut()
	{
		foreach (GameCamera camera in customCameras)
		{
			if (camera)
			{
				camera.BlendOut();
			}
		}
		customCameras.Clear();
	}

	#endregion
}
