/*
 * Base panel that calls its overridable Refresh every time it is enabled.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class BossLairUIElement : MonoBehaviour
{
	protected virtual void OnEnable()
	{
		Refresh();
	}

	public virtual void Refresh()
	{
	}
}
