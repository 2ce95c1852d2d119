using System;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Helpers on GameObject.
/// </summary>
public static class GameObjectExtensions
{
	/// <summary>
	/// Adds a component of type T whose fields are copied from another instance (typically a
	/// prefab's), as if that component had been duplicated onto this object.
	/// </summary>
	public static T AddComponent<T>(this GameObject go, T toCopy) where T : Component
	{
		T copy = go.AddComponent<T>();
		if (toCopy == null)
		{
			return copy;
		}

		// Only the game's own fields are copied; the engine's base classes keep this object's
		// identity.
		for (Type type = typeof(T); type != null && type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType)
		{
			foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
			{
				field.SetValue(copy, field.GetValue(toCopy));
			}
		}
		return copy;
	}
}
