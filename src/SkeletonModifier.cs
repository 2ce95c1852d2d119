/*
 * Applies per-bone scale and position changes to a transform hierarchy after each frame's
 * animation. Each item names a bone, and LateUpdate finds that bone by a case-insensitive
 * depth-first search. When a bone is found, its local scale and position are recorded. Each frame
 * then writes those recorded values multiplied by the item's factors, so repeated frames do not
 * compound. Awake must run before LateUpdate so that the lookup dictionary exists.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

// This is a class to allow us to attach a list of transformations and scalings to an object for example a creature
// so we can play with those without disturbing the animator attached..
public partial class SkeletonModifier : MonoBehaviour
{
	public enum EScaleMode
	{
		None,
		Relative
	}

	public enum ETranslateMode
	{
		None,
		Relative
	}

	[Serializable]
	public partial class SkeletonModifierItem
	{
		/// <summary>
		/// The defaults give a factor of one on every axis, so an item switched to Relative mode
		/// leaves its bone unchanged until Scale or Translation is edited.
		/// </summary>
		public SkeletonModifierItem()
		{
			ParentCounterScale = Vector3.one;
			Scale = 1f;
			Translation = Vector3.one;
		}
		public Transform Bone { get; set; }

		public string BoneName;

		public EScaleMode ScaleMode;

		public float Scale;

		public ETranslateMode TranslateMode;

		public Vector3 Translation;

		public Vector3 ParentCounterScale;

		public Vector3 DefaultScale;

		public Vector3 DefaultTranslation;

		public bool HasScale()
		{
			return this.ScaleMode != EScaleMode.None;
		}

		public bool HasTranslation()
		{
			return this.TranslateMode != ETranslateMode.None;
		}
		public override string ToString()
		{
			string text = string.Format("{0} ", this.BoneName);
			if (this.HasScale())
			{
				text += string.Format(": Scale ({0}) ", this.Scale);
			}
			if (this.HasTranslation())
			{
				text += string.Format(": Translation ({0}, {1}, {2}) ", this.Translation.x, this.Translation.y, this.Translation.z);
			}
			return text;
		}
	}

	private void Start()
	{
	}

	private void Update()
	{
	}

	private void Awake()
	{
		this.ModifierLookup = new Dictionary<string, SkeletonModifier.SkeletonModifierItem>();
	}

	public Transform FindBone(string bone_name, Transform current)
	{
		// Matching ignores case and checks the node before its children, so the first match in
		// depth-first order is returned, and this can be the root itself.
		if (current.name.ToLower() == bone_name.ToLower())
		{
			return current;
		}
		for (int i = 0; i < current.childCount; i++)
		{
			Transform transform = this.FindBone(bone_name, current.GetChild(i));
			if (transform)
			{
				return transform;
			}
		}
		return null;
	}

	private SkeletonModifier.SkeletonModifierItem GetModifier(string bone_name)
	{
		foreach (SkeletonModifier.SkeletonModifierItem current in this.Modifiers)
		{
			if (current.BoneName == bone_name)
			{
				return current;
			}
		}
		return null;
	}

	private void MakeLookup()
	{
		for (int i = 0; i < this.Modifiers.Count; i++)
		{
			// Entries are never removed or replaced, so when two items resolve to bones with the
			// same name, the first one stays in the lookup.
			if (this.Modifiers[i].Bone != null && !this.ModifierLookup.ContainsKey(this.Modifiers[i].Bone.name))
			{
				this.ModifierLookup[this.Modifiers[i].Bone.name] = this.Modifiers[i];
			}
		}
	}

	private void FindBones()
	{
		for (int i = 0; i < this.Modifiers.Count; i++)
		{
			// An item is searched again only when it has a name and its bone is missing or no
			// longer matches that name, so a name that never resolves is searched every frame.
			if (this.Modifiers[i].BoneName != null && this.Modifiers[i].BoneName != string.Empty && (this.Modifiers[i].Bone == null || this.Modifiers[i].Bone.name.ToLower() != this.Modifiers[i].BoneName.ToLower()))
			{
				this.Modifiers[i].Bone = this.FindBone(this.Modifiers[i].BoneName, base.transform);
				if (this.Modifiers[i].Bone != null)
				{
					// These defaults are taken once, when the bone is found, and every later frame
					// scales from them.
					this.Modifiers[i].DefaultScale = this.Modifiers[i].Bone.localScale;
					this.Modifiers[i].DefaultTranslation = this.Modifiers[i].Bone.localPosition;
				}
			}
		}
		this.MakeLookup();
	}

	private void AddChildren()
	{
	}

	private void LateUpdate()
	{
		if (this.Modifiers != null && this != null)
		{
			this.FindBones();
			this.AddChildren();
			for (int i = 0; i < this.Modifiers.Count; i++)
			{
				if (this.Modifiers[i].Bone != null)
				{
					float scale = this.Modifiers[i].Scale;
					switch (this.Modifiers[i].ScaleMode)
					{
					case EScaleMode.None:
						break;
					case EScaleMode.Relative:
						// A uniform factor on the recorded scale: DefaultScale (1, 2, 1) with
						// Scale 1.5 gives (1.5, 3, 1.5).
						this.Modifiers[i].Bone.localScale = new Vector3(this.Modifiers[i].DefaultScale.x * scale, this.Modifiers[i].DefaultScale.y * scale, this.Modifiers[i].DefaultScale.z * scale);
						break;
					}
					switch (this.Modifiers[i].TranslateMode)
					{
					case ETranslateMode.None:
						break;
					case ETranslateMode.Relative:
						// Each axis is multiplied separately, so a zero default component stays
						// zero: DefaultTranslation (0, 0.5, 0) with Translation (1, 2, 1) gives
						// (0, 1, 0).
						this.Modifiers[i].Bone.localPosition = new Vector3(this.Modifiers[i].DefaultTranslation.x * this.Modifiers[i].Translation.x, this.Modifiers[i].DefaultTranslation.y * this.Modifiers[i].Translation.y, this.Modifiers[i].DefaultTranslation.z * this.Modifiers[i].Translation.z);
						break;
					}
				}
			}
		}
	}

	public List<SkeletonModifier.SkeletonModifierItem> Modifiers;

	private Dictionary<string, SkeletonModifier.SkeletonModifierItem> ModifierLookup;
}
