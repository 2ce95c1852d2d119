using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shows its GameObject only at a graphics quality level within its range; every activator
/// checks again when the quality level changes.
/// </summary>
public class QualityLevelActivator : MonoBehaviour
{
	private static List<QualityLevelActivator> activators = new List<QualityLevelActivator>();

	public int minimumQualityLevel;

	public int maximumQualityLevel = int.MaxValue;

	public static void OnUpdateQualityLevel()
	{
		activators.RemoveAll(x => x == null);
		foreach (QualityLevelActivator activator in activators)
		{
			activator.Refresh();
		}
	}

	private void Awake()
	{
		activators.Add(this);
		Refresh();
	}

	private void OnDestroy()
	{
		activators.Remove(this);
	}

	private void Refresh()
	{
		int level = QualitySettings.GetQualityLevel();
		gameObject.SetActive(level >= minimumQualityLevel && level <= maximumQualityLevel);
	}
}
