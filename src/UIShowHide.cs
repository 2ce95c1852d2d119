/*
 * Slides, scales and optionally fades a UI panel between a shown and a hidden pose with iTween,
 * tracking progress in a four-state machine. Each pose is the anchored position captured on first
 * use plus fractions of the rect size, so a 400x200 rect with HiddenPosNormalized (0,-1) hides 200
 * units below its base. Show and Hide each start a timer tween whose completion callback moves the
 * state to Showing or Hidden, alongside separate position, scale and alpha tweens that iTween
 * drives through the named update methods. SetState either snaps to a pose at once or snaps to the
 * opposite pose and then animates. The Set and Tween position helpers move position only and leave
 * State unchanged.
 */
using UnityEngine;
using UnityEngine.UI;
using AdvancedInspector;

public partial class UIShowHide : MonoBehaviour
{
	/// <summary>
	/// Appearing and Disappearing last while the timer tween runs; Show acts only from Hidden and
	/// Hide only from Showing, so calls made mid-transition are ignored.
	/// </summary>
	public enum EState
	{
		Hidden,
		Appearing,
		Showing,
		Disappearing
	}

	/// <summary>
	/// Applied once by Initialise; Appearing or Disappearing first snap to the opposite pose and
	/// then animate from it.
	/// </summary>
	public EState InitialState = EState.Hidden;

	// Position offsets are fractions of the panel size, from its anchored position.
	[SerializeField] private bool usePosition = true;
	public Vector2 ShowingPosNormalized = Vector2.zero;
	public Vector2 HiddenPosNormalized = new Vector2(0f, -1f);
	public iTween.EaseType ShowPositionEaseType = iTween.EaseType.easeOutBack;
	public iTween.EaseType HidePositionEaseType = iTween.EaseType.easeInCubic;

	[SerializeField] private bool useScale;
	public Vector3 ShowingScale = Vector3.one;
	public Vector3 HiddenScale = Vector3.zero;
	public iTween.EaseType ShowScaleEaseType = iTween.EaseType.easeOutBack;
	public iTween.EaseType HideScaleEaseType = iTween.EaseType.easeInCubic;

	public float TransitionTime = 0.3f;
	public float ShowDelay;
	// Fades the CanvasGroup, if there is one, along with the transition.
	public bool FadeWhenHidden = true;

	private bool Initialised;
	private EState State = EState.Hidden;
	private RectTransform rt;
	/// <summary>
	/// Base for every offset; captured by Initialise or by whichever method first finds rt unset.
	/// </summary>
	private Vector2 AnchorPos;
	private CanvasGroup Fader;

	private bool UsePosition()
	{
		return usePosition;
	}
	
	private bool UseScale()
	{
		return useScale;
	}
	
	private void Start()
	{
		Initialise();
	}
	
	public void Initialise()
	{
		// Guards repeated calls, so AnchorPos and the initial state are applied only once.
		if (Initialised) 
			return;
			
		rt = transform as RectTransform;
		AnchorPos = rt.anchoredPosition;
		Fader = GetComponent<CanvasGroup>();
		
		SetState(InitialState);
		
		Initialised = true;
	}
	
	public EState GetState()
	{
		return State;
	}
	
	public void SetState(EState new_state)
	{
		if (rt == null)
		{
			rt = transform as RectTransform;
			AnchorPos = rt.anchoredPosition;
		}
		
		// Uses rect size, as Show, Hide and the position helpers do, so snapped and tweened
		// offsets match.
		var width = rt.rect.width;
		var height = rt.rect.height;
		var show_pos = AnchorPos + new Vector2(width*ShowingPosNormalized.x, height*ShowingPosNormalized.y);
		var hide_pos = AnchorPos + new Vector2(width*HiddenPosNormalized.x, height*HiddenPosNormalized.y);

		switch (new_state)
		{
			case EState.Hidden:
			{
				if (usePosition) rt.anchoredPosition = hide_pos;
				if (useScale) transform.localScale = HiddenScale;
				State = new_state;
				UpdateFade(0);
				break;
			}
			
			case EState.Appearing:
			{
				if (usePosition) rt.anchoredPosition = hide_pos;
				if (useScale) transform.localScale = HiddenScale;
				// Set to Hidden rather than Appearing so that Show's guard passes and the tweens
				// start from the hidden pose.
				State = EState.Hidden;
				UpdateFade(0);
				Show();
				break;
			}
			
			case EState.Showing:
			{
				if (usePosition) rt.anchoredPosition = show_pos;	
				if (useScale) transform.localScale = ShowingScale;
				State = new_state;
				UpdateFade(1);
				break;
			}
			
			case EState.Disappearing:
			{
				if (usePosition) rt.anchoredPosition = show_pos;	
				if (useScale) transform.localScale = ShowingScale;
				// Set to Showing rather than Disappearing so that Hide's guard passes.
				State = EState.Showing;
				UpdateFade(1);
				Hide();
				break;
			}
		}
	}
	
	[Inspect]
	public void Show()
	{
		if (rt == null)
		{
			rt = transform as RectTransform;
			AnchorPos = rt.anchoredPosition;
		}
		
		var show_pos = AnchorPos + new Vector2(rt.rect.width*ShowingPosNormalized.x, rt.rect.height*ShowingPosNormalized.y);
	
		if (State == EState.Hidden)
		{
			State = EState.Appearing;
			// Timer only: its length covers the delay plus the visible tweens, so OnShow fires
			// once they have all finished; Dummy receives and ignores its per-frame value.
			iTween.ValueTo(gameObject, iTween.Hash("from", 0, "to", 1, "time", (TransitionTime + ShowDelay), 
				"onupdate", "Dummy", "oncomplete", "OnShow"));
				
			if (usePosition) iTween.ValueTo(gameObject, iTween.Hash("from", rt.anchoredPosition, "to", show_pos,
				"easetype", ShowPositionEaseType, "time", TransitionTime, "delay", ShowDelay, 
				"onupdate", "UpdatePos"));
				
			if (useScale) iTween.ScaleTo(gameObject, iTween.Hash("scale", ShowingScale,
				"easetype", ShowScaleEaseType, "time", TransitionTime, "delay", ShowDelay));
				
			// Starts from the current alpha; UpdateFade applies the values only when
			// FadeWhenHidden is set.
			if (Fader) iTween.ValueTo(gameObject, iTween.Hash("from", Fader.alpha, "to", 1f, "time", TransitionTime, "delay", ShowDelay, "onupdate", "UpdateFade"));
		}
	}
	
	private void OnShow()
	{
		State = EState.Showing;
	}
	
	[Inspect]
	public void Hide()
	{
		if (rt == null)
		{
			rt = transform as RectTransform;
			AnchorPos = rt.anchoredPosition;
		}
	
		var hide_pos = AnchorPos + new Vector2(rt.rect.width*HiddenPosNormalized.x, rt.rect.height*HiddenPosNormalized.y);
		
		if (State == EState.Showing)
		{
			State = EState.Disappearing;
			// Hide uses no delay, so this timer matches TransitionTime alone.
			iTween.ValueTo(gameObject, iTween.Hash("from", 0, "to", 1, "time", TransitionTime, 
				"onupdate", "Dummy", "oncomplete", "OnHidden"));

			if (usePosition) iTween.ValueTo(gameObject, iTween.Hash("from", rt.anchoredPosition, "to", hide_pos,
				"easetype", HidePositionEaseType, "time", TransitionTime, 
				"onupdate", "UpdatePos"));
				
			if (useScale) iTween.ScaleTo(gameObject, iTween.Hash("scale", HiddenScale,
				"easetype", HideScaleEaseType, "time", TransitionTime));
				
			if (Fader) iTween.ValueTo(gameObject, iTween.Hash("from", Fader.alpha, "to", 0f, "time", TransitionTime, "onupdate", "UpdateFade"));
		}
	}
	
	private void OnHidden()
	{
		State = EState.Hidden;
	}
	
	private void UpdatePos(Vector2 pos)
	{
		rt.anchoredPosition = pos;
	}
	
	private void UpdateFade(float fade)
	{
		// With no CanvasGroup, or with FadeWhenHidden off, alpha is left untouched for both snaps
		// and tweens.
		if (Fader && FadeWhenHidden)
			Fader.alpha = fade;
	}
	
	private void Dummy(float f)
	{
	}
	
	public void SetInHiddenPos()
	{
		if (rt == null)
		{
			rt = transform as RectTransform;
			AnchorPos = rt.anchoredPosition;
		}
		
		var hide_pos = AnchorPos + new Vector2(rt.rect.width*HiddenPosNormalized.x, rt.rect.height*HiddenPosNormalized.y);
		rt.anchoredPosition = hide_pos;
	}
	
	public void TweenToHiddenPos(float f)
	{
		if (rt == null)
		{
			rt = transform as RectTransform;
			AnchorPos = rt.anchoredPosition;
		}
		
		var hide_pos = AnchorPos + new Vector2(rt.rect.width*HiddenPosNormalized.x, rt.rect.height*HiddenPosNormalized.y);
		// Meant to be called each frame: it moves a fraction f*deltaTime of the remaining
		// distance, e.g. f=10 at 0.016 s covers 16%, and Lerp clamps that fraction at 1, snapping
		// once f*deltaTime reaches 1. The Vector3 result drops z when stored back as a Vector2.
		rt.anchoredPosition = Vector3.Lerp(rt.anchoredPosition, hide_pos, f*Time.deltaTime);
	}
	
	public void SetInShowingPos()
	{
		if (rt == null)
		{
			rt = transform as RectTransform;
			AnchorPos = rt.anchoredPosition;
		}
		
		var show_pos = AnchorPos + new Vector2(rt.rect.width*ShowingPosNormalized.x, rt.rect.height*ShowingPosNormalized.y);
		rt.anchoredPosition = show_pos;
	}
	
	public void TweenToShowingPos(float f)
	{
		if (rt == null)
		{
			rt = transform as RectTransform;
			AnchorPos = rt.anchoredPosition;
		}
		
		var show_pos = AnchorPos + new Vector2(rt.rect.width*ShowingPosNormalized.x, rt.rect.height*ShowingPosNormalized.y);
		// Same per-frame approach as TweenToHiddenPos, but toward the showing pose.
		rt.anchoredPosition = Vector3.Lerp(rt.anchoredPosition, show_pos, f * Time.deltaTime);
	}
}
