/*
 * Fades a CanvasGroup's alpha in and out on unscaled time, so fades still run when the time scale
 * is zero. FadeIn and FadeOut only set a state and a duration, and Update moves the alpha and
 * settles the state. Show adds a timed hold between the fade-in and the fade-out.
 */
using UnityEngine;

public partial class UIFader : MonoBehaviour
{
	private void Awake()
	{
		FadeTime = 0f;
		DisplayTime = -1f;
		CG = GetComponent<CanvasGroup>();
		if (CG)
		{
			// Any starting alpha above zero snaps to 1.
			if (CG.alpha <= 0f)
			{
				CurrentState = State.FadedOut;
			}
			else
			{
				CG.alpha = 1f;
				CurrentState = State.FadedIn;
			}
		}
	}

	public bool IsFadedOut()
	{
		return CurrentState == State.FadedOut;
	}

	public bool IsFadedIn()
	{
		return CurrentState == State.FadedIn;
	}

	public void FadeIn(float time)
	{
		if (CurrentState != State.FadedIn)
		{
			FadeTime = time;
			CurrentState = State.FadingIn;
			DisplayTime = -1f;
		}
	}

	public void FadeOut(float time)
	{
		if (CurrentState != State.FadedOut)
		{
			FadeTime = time;
			CurrentState = State.FadingOut;
			DisplayTime = -1f;
		}
	}

	public void Show(float fade_in_time, float display_time, float fade_out_time)
	{
		FadeIn(fade_in_time);
		// This must follow FadeIn, which resets DisplayTime to -1 (no hold). If the fader is
		// already faded in, the hold simply restarts.
		DisplayTime = display_time;
		FadeOutTime = fade_out_time;
	}

	private void Update()
	{
		if (!CG)
		{
			return;
		}
		switch (CurrentState)
		{
		case State.FadingIn:
			if (FadeTime > 0f)
			{
				// The alpha changes by 1/FadeTime per second, so 0.5 s gives 2 per second, and
				// zero or less jumps straight to the end.
				CG.alpha += Time.unscaledDeltaTime / FadeTime;
			}
			else
			{
				CG.alpha = 1f;
			}
			if (CG.alpha >= 1f)
			{
				CG.alpha = 1f;
				CurrentState = State.FadedIn;
			}
			break;
		case State.FadingOut:
			if (FadeTime > 0f)
			{
				CG.alpha -= Time.unscaledDeltaTime / FadeTime;
			}
			else
			{
				CG.alpha = 0f;
			}
			if (CG.alpha <= 0f)
			{
				CurrentState = State.FadedOut;
				CG.alpha = 0f;
			}
			break;
		case State.FadedIn:
			if (DisplayTime >= 0f)
			{
				DisplayTime -= Time.unscaledDeltaTime;
				if (DisplayTime <= 0f)
				{
					FadeOut(FadeOutTime);
				}
			}
			break;
		}
	}

	public enum State
	{
		FadedOut,
		FadingIn,
		FadedIn,
		FadingOut
	}

	private State CurrentState;

	private CanvasGroup CG;

	private float FadeTime;

	private float DisplayTime;

	private float FadeOutTime;
}
