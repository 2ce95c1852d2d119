using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An object an action spawns while it plays (particles, an impact effect, a projectile) and where
/// it goes: on the performer or on each target, at an attachment point. The prefab and sound can be
/// loaded on demand; a perked card uses the perk variants.
/// </summary>
[Serializable]
public class Prop
{
	/// <summary>How one spawned instance turned out: shown as a miss or as a block.</summary>
	public struct InstanceFlagSet
	{
		public bool Miss;
		public bool Blocked;
	}

	public GameObject PropPrefab;

	public GameObject PerkPropPrefab;

	public AudioClip SoundEffect;

	public AudioClip PerkSoundEffect;

	public OnDemandGameObject onDemandPropPrefab = new OnDemandGameObject();

	public OnDemandGameObject onDemandPerkPropPrefab = new OnDemandGameObject();

	public OnDemandAudioClip onDemandSoundEffect = new OnDemandAudioClip();

	public OnDemandAudioClip onDemandPerkSoundEffect = new OnDemandAudioClip();

	public bool PlayBothSoundsWhenPerked;

	public AttachmentPoint AttachTo = AttachmentPoint.Root;

	/// <summary>One instance per target, on the target, instead of one on the performer.</summary>
	public bool AttachToTarget;

	/// <summary>One instance for the whole party, at the middle of the host's allies.</summary>
	public bool Party;

	public bool BeginEnabled = true;

	/// <summary>Keeps the instances on their attachment when enabled; otherwise they are let go.</summary>
	public bool ParentedToAttachment = true;

	public bool DestroyOnActionEnd = true;

	[NonSerialized]
	public List<GameObject> PropInstances = new List<GameObject>();

	[NonSerialized]
	public List<InstanceFlagSet> InstanceFlags = new List<InstanceFlagSet>();

	[NonSerialized]
	public Prop_DrivenTransform[] DrivenComponents;

	/// <summary>Destroys every spawned instance and forgets them.</summary>
	public void DestroyInstances()
	{
		foreach (GameObject instance in PropInstances)
		{
			if (instance)
			{
				UnityEngine.Object.Destroy(instance);
			}
		}
		PropInstances.Clear();
		InstanceFlags.Clear();
	}
}
