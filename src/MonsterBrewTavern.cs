using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The tavern's hero roster. Heroes that live in asset bundles are loaded on demand; screens that
/// show heroes (special offers) preload them here first.
/// </summary>
public class MonsterBrewTavern : Singleton<MonsterBrewTavern>
{
	/// <summary>
	/// Loads every named hero that is neither loaded nor a built-in resource. Null or empty ids
	/// and unknown heroes are skipped.
	/// </summary>
	public IEnumerator PreloadForArchetypes(List<string> archetype_ids)
	{
		foreach (string id in archetype_ids)
		{
			if (string.IsNullOrEmpty(id) || Singleton<ConfigResourceManager>.Instance.GetResource<Archetype>(id) != null)
			{
				continue;
			}

			OnDemandConfigResource resource = Singleton<ConfigResourceManager>.Instance.GetOnDemandResource<Archetype>(id);
			if (resource == null)
			{
				Debug.LogWarning("No hero with id " + id + " to preload");
				continue;
			}

			if (!resource.IsLoaded)
			{
				yield return resource.Load(this);
			}
		}
	}
}
