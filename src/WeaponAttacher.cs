using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A weapon a performer holds. It waits sheathed at its holster and is drawn into the performer's
/// weapon hand for an action; a thrown weapon flies off as a projectile and comes back when
/// sheathed. Melee weapons can leave a trail while they swing or fly.
/// </summary>
public class WeaponAttacher : MonoBehaviour
{
	/// <summary>
	/// The streak a weapon leaves behind: the points it passed through in the last TrailTime
	/// seconds. A detached trail stops following its weapon and fades out.
	/// </summary>
	public class WeaponTrail : MonoBehaviour
	{
		public float TrailTime = 0.25f;

		public Transform Follow;

		private readonly List<KeyValuePair<float, Vector3>> points = new List<KeyValuePair<float, Vector3>>();

		public bool Emitting { get; set; }

		public int PointCount
		{
			get { return points.Count; }
		}

		/// <summary>Adds a point now, e.g. where the weapon struck, so the trail reaches it.</summary>
		public void HackAddPoint(Vector3 position)
		{
			points.Add(new KeyValuePair<float, Vector3>(Time.time, position));
		}

		private void LateUpdate()
		{
			if (Emitting && Follow)
			{
				HackAddPoint(Follow.position);
			}

			points.RemoveAll(x => Time.time - x.Key > TrailTime);

			// A detached trail goes once its last point has faded.
			if (!Emitting && Follow == null && points.Count == 0)
			{
				Destroy(gameObject);
			}
		}
	}

	public WeaponClass WeaponType = WeaponClass.Melee;

	/// <summary>Where particles on this weapon attach, e.g. the blade tip.</summary>
	public Transform ParticleAttachPoint;

	/// <summary>Where the weapon waits while sheathed; without one it hides in the weapon hand.</summary>
	public AttachmentPoint SheathePoint = AttachmentPoint.Hip;

	public bool ShowWhenSheathed;

	/// <summary>Trail streak made while the weapon swings or flies; none without a prefab.</summary>
	public GameObject WeaponTrailPrefab;

	/// <summary>Effect spawned when a physical shield breaks.</summary>
	public GameObject ExplodeEffectPrefab;

	/// <summary>Scale from the hero's weapon family, applied on top of the weapon's own scale.</summary>
	public Vector3 ScaleModifier = Vector3.one;

	public Performer Owner { get; private set; }

	public WeaponTrail MeleeWeaponTrail { get; private set; }

	private bool sheathed = true;

	private bool destroyOnSheathe;

	private Vector3 baseScale = Vector3.one;

	private Animator weaponAnimator;

	private void Awake()
	{
		baseScale = transform.localScale;
		weaponAnimator = GetComponentInChildren<Animator>();
	}

	private void Start()
	{
		transform.localScale = Vector3.Scale(baseScale, ScaleModifier);
	}

	/// <summary>Hands the weapon to its performer and sheathes it.</summary>
	public void AttachTo(Performer owner)
	{
		Owner = owner;
		Sheathe();
	}

	/// <summary>Puts the weapon in the performer's weapon hand.</summary>
	public void Draw()
	{
		sheathed = false;
		if (Owner)
		{
			Transform hand = Owner.GetWeaponHand();
			if (hand)
			{
				Place(hand);
			}
		}
		HideWeapon(false);
	}

	/// <summary>
	/// Returns the weapon to its holster (a thrown weapon comes back). A copy made only for one throw
	/// is destroyed instead.
	/// </summary>
	public void Sheathe()
	{
		sheathed = true;
		DetatchWeaponTrail();

		if (destroyOnSheathe)
		{
			Destroy(gameObject);
			return;
		}

		if (Owner)
		{
			Transform holster = Owner.GetAttachment(SheathePoint);
			if (holster == null)
			{
				holster = Owner.GetWeaponHand();
			}
			if (holster)
			{
				Place(holster);
			}
			Owner.OnWeaponSheathed(this);
		}

		HideWeapon(!ShowWhenSheathed);
	}

	public bool IsSheathed()
	{
		return sheathed;
	}

	/// <summary>Makes this copy go away when it would be sheathed, e.g. a cloned thrown weapon.</summary>
	public void DestroyOnSheathe()
	{
		destroyOnSheathe = true;
	}

	public void HideWeapon(bool hide)
	{
		foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
		{
			r.enabled = !hide;
		}
	}

	public void SetAnimationState(string state)
	{
		if (weaponAnimator)
		{
			weaponAnimator.Play(state);
		}
	}

	/// <summary>Breaks a physical shield: plays its break effect and hides it.</summary>
	public void Explode()
	{
		if (ExplodeEffectPrefab)
		{
			GameObject effect = Instantiate(ExplodeEffectPrefab);
			effect.transform.position = transform.position;
			effect.transform.rotation = transform.rotation;
			if (effect.GetComponent<ParticleSystemAutoDestroy>() == null)
			{
				effect.AddComponent<ParticleSystemAutoDestroy>();
			}
		}
		HideWeapon(true);
	}

	public void CreateWeaponTrail()
	{
		if (MeleeWeaponTrail == null && WeaponTrailPrefab)
		{
			GameObject trail = Instantiate(WeaponTrailPrefab);
			MeleeWeaponTrail = trail.GetComponent<WeaponTrail>();
			if (MeleeWeaponTrail == null)
			{
				MeleeWeaponTrail = trail.AddComponent<WeaponTrail>();
			}
		}

		if (MeleeWeaponTrail)
		{
			MeleeWeaponTrail.Follow = ParticleAttachPoint ? ParticleAttachPoint : transform;
			MeleeWeaponTrail.Emitting = true;
		}
	}

	/// <summary>Adds the weapon's current position to its trail while it flies as a projectile.</summary>
	public void UpdateWeaponProjectileTrail()
	{
		if (MeleeWeaponTrail)
		{
			Transform tip = ParticleAttachPoint ? ParticleAttachPoint : transform;
			MeleeWeaponTrail.HackAddPoint(tip.position);
		}
	}

	/// <summary>Lets the trail go: it stays where it is and fades out on its own.</summary>
	public void DetatchWeaponTrail()
	{
		if (MeleeWeaponTrail)
		{
			MeleeWeaponTrail.Emitting = false;
			MeleeWeaponTrail.Follow = null;
			MeleeWeaponTrail = null;
		}
	}

	private void Place(Transform parent)
	{
		transform.SetParent(parent, false);
		transform.localPosition = Vector3.zero;
		transform.localRotation = Quaternion.identity;
	}
}
