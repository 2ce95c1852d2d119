/*
 * Tracks the GameObjects of card effects applied to a target and drops destroyed ones before most
 * reads. OnEffectAdded and OnEffectRemoved change the list, and the type queries gather
 * CardEffectBase components from each entry, optionally following the ParentEffectTarget chain.
 */
using UnityEngine;
using System.Collections.Generic;

public abstract partial class EffectTarget : MonoBehaviour {
	protected virtual void Awake() {
	}
	protected virtual void Update() {
		// The loop runs backward so RemoveAt does not skip entries, and Unity's == null is true
		// for destroyed objects.
		for(int i=_Effects.Count-1;i>=0;--i) {
			if (_Effects[i]==null) {
				_Effects.RemoveAt(i);
			}
		}
	}
	public virtual void OnEffectAdded(GameObject g) {
		// Duplicates are not checked, so adding one object twice lists it twice, while Remove
		// takes out only one copy.
		_Effects.Add(g);
		for(int i=_Effects.Count-1;i>=0;--i) {
			if (_Effects[i]==null) {
				_Effects.RemoveAt(i);
			}
		}
	}
	public virtual void OnEffectRemoved(CardEffectBase effect) {
		_Effects.Remove(effect.gameObject);
	}
	public List<GameObject> GetActiveEffects() {
		for(int i=_Effects.Count-1;i>=0;--i) {
			if (_Effects[i]==null) {
				_Effects.RemoveAt(i);
			}
		}
		// This is the live list, not a copy, so callers that change it change this target.
		return _Effects;
	}
	public List<T> GetActiveEffectsOfType<T>(bool include_parent) where T : CardEffectBase {
		for(int i=_Effects.Count-1;i>=0;--i) {
			if (_Effects[i]==null) {
				_Effects.RemoveAt(i);
			}
		}
		List<T> result = new List<T>();
		for(int i=0;i<_Effects.Count;++i) {
			GameObject obj = _Effects[i];
			T[] check = obj.GetComponents<T>();
			if (check.Length>0) {
				result.AddRange(check);
			}
		}
		if (include_parent && ParentEffectTarget) {
			// include_parent is passed on, so each ancestor's effects are appended after this
			// target's own.
			result.AddRange(ParentEffectTarget.GetActiveEffectsOfType<T>(include_parent));
		}
		return result;
	}
	public bool IsActiveEffect(GameObject g) {
		for(int i=_Effects.Count-1;i>=0;--i) {
			if (_Effects[i]==null) {
				_Effects.RemoveAt(i);
			}
		}
		return _Effects.Contains(g);
	}
	/// <summary>The effects on this target only, without those of its parent.</summary>
	public List<T> GetActiveEffectsOfType<T>() where T : CardEffectBase {
		return GetActiveEffectsOfType<T>(false);
	}
	/// <summary>The target whose effects also count for this one, e.g. a card's owner.</summary>
	[System.NonSerialized]
	public EffectTarget ParentEffectTarget;
	private List<GameObject> _Effects = new List<GameObject>();
}
