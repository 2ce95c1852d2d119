/*
 * Drives the object's scale from its CanvasGroup's alpha through a back-out ease, so it overshoots
 * the scale captured in Awake before settling. It also provides static back-easing helpers.
 */
using UnityEngine;

public partial class UIPop : MonoBehaviour
{
	private void Awake()
	{
		DefaultScale = base.transform.localScale;
		CG = GetComponent<CanvasGroup>();
	}

	public void Reset()
	{
		base.transform.localScale = DefaultScale;
	}

	/// <summary>
	/// At t=0 the result is b, and at t=d it is b+c. Midway it overshoots: t=0.5 with d=1 gives
	/// about 1.088.
	/// </summary>
	public static float BackEaseOut(float t, float b, float c, float d)
	{
		float change = c;
		float shiftedTime = (t = t / d - 1f);
		return change * (shiftedTime * t * (2.70158f * t + 1.70158f) + 1f) + b;
	}

	public static float BackEaseOut(float t)
	{
		return BackEaseOut(t, 0f, 1f, 1f);
	}

	public static float BackEaseIn(float t, float b, float c, float d)
	{
		float change = c;
		float scaledTime = (t = t / d);
		// The value dips below b early on, for example about -0.064 at t=0.25, before reaching b+c
		// at t=d.
		return change * scaledTime * t * (2.70158f * t - 1.70158f) + b;
	}

	public static float BackEaseIn(float t)
	{
		return BackEaseIn(t, 0f, 1f, 1f);
	}

	public static float BackEaseInOut(float t, float b, float c, float d)
	{
		float overshoot = 1.70158f;
		// The first half of d eases in and the second eases out, each covering c/2 and meeting at
		// b+c/2.
		if ((t = t / (d / 2f)) < 1f)
		{
			float firstHalfChange = c / 2f;
			float timeSquared = t * t;
			// Overshoot constant 1.70158 × 1.525 ≈ 2.5949, stored back into overshoot and used in the
			// same expression.
			float firstScaledOvershoot = (overshoot = overshoot * 1.525f);
			return firstHalfChange * (timeSquared * ((firstScaledOvershoot + 1f) * t - overshoot)) + b;
		}
		float secondHalfChange = c / 2f;
		float shiftedTimeSquared = (t = t - 2f) * t;
		float secondScaledOvershoot = (overshoot = (overshoot *= 1.525f));
		return secondHalfChange * (shiftedTimeSquared * ((secondScaledOvershoot + 1f) * t + overshoot) + 2f) + b;
	}

	public static float BackEaseInOut(float t)
	{
		return BackEaseInOut(t, 0f, 1f, 1f);
	}

	private void Update()
	{
		if (CG)
		{
			float easedAlpha = BackEaseOut(CG.alpha, 0f, 1f, 1f);
			// The lerp is unclamped because the eased value exceeds 1, so at alpha 0.5 the scale
			// is about 1.088 times DefaultScale.
			base.transform.localScale = LerpWithoutClamp(Vector3.zero, DefaultScale, easedAlpha);
		}
	}

	public static Vector3 LerpWithoutClamp(Vector3 A, Vector3 B, float t)
	{
		return A + (B - A) * t;
	}

	private Vector3 DefaultScale;

	private CanvasGroup CG;
}
