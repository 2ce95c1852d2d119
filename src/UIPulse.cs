/*
 * Pulses the object's scale between its starting scale and MaxScale times that scale, on scaled
 * time. Remove eases the scale back over FadeOutTime seconds, then destroys this component.
 */
using System;
using UnityEngine;

public partial class UIPulse : MonoBehaviour
{
	private void Awake()
	{
		DefaultScale = base.transform.localScale;
		ToBeRemoved = false;
		timeCounter = 0f;
	}

	private void LateUpdate()
	{
		timeCounter += Time.deltaTime;
		// The -π/2 phase makes the pulse start at DefaultScale. One cycle takes 2π/PulseSpeed
		// seconds, for example 2 s when PulseSpeed is π.
		float t = 0.5f + 0.5f * Mathf.Sin(-(float)Math.PI / 2f + timeCounter * PulseSpeed);
		base.transform.localScale = Vector3.Lerp(DefaultScale, DefaultScale * MaxScale, t);
		if (!ToBeRemoved)
		{
			return;
		}
		FadeOut += Time.deltaTime / FadeOutTime;
		if (FadeOut > 1f)
		{
			base.transform.localScale = DefaultScale;
			UnityEngine.Object.Destroy(this);
			return;
		}
		Vector3 localScale = base.transform.localScale;
		base.transform.localScale = Vector3.Lerp(localScale, DefaultScale, FadeOut);
	}

	public void Remove()
	{
		ToBeRemoved = true;
	}

	public float PulseSpeed;

	public float MaxScale;

	public float FadeOutTime;

	private Vector3 DefaultScale;

	private bool ToBeRemoved;

	private float timeCounter;

	private float FadeOut;
}
