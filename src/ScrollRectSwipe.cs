using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

// This script should be attached to the object
// on which the ScrollRect component is attached.
//
// This script is primarily intended for mobile devices
// users will be able to swipe in the area around the 
// inventory as well.
public class ScrollRectSwipe : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
	private float fingerStartTime = 0.0f;
	private Vector2 fingerStartPos = Vector2.zero;

	private bool isSwiping = false;

	private float minSwipeDist  = 50.0f;
	private float maxSwipeTime = 0.5f;

	// Default set to 1.0f == normal, this variable will allow us to increase/decrease velocity.
	public float swipeSensitivity = 1.0f;

	// Reference to the scroll rect on current object.
	private ScrollRect sr;

	void Awake() 
	{
		sr = this.GetComponent<ScrollRect>();
	}

	private int TouchCount
	{
		get
		{
			return Input.touchCount;
		}
	}

	private Vector2 GetTouchPosition()
	{
		return Input.GetTouch (0).position;
	}

	private void DetectSwipe()
	{
		// Seconds since OnPointerDown; a swipe must finish under maxSwipeTime and travel over
		// minSwipeDist pixels.
		float swipeTime = Time.time - fingerStartTime;
		float swipeDist = (GetTouchPosition() - fingerStartPos).magnitude;

		if (isSwiping && swipeTime < maxSwipeTime && swipeDist > minSwipeDist) 
		{
			Vector2 swipeDirection = GetTouchPosition() - fingerStartPos;

			if (Mathf.Abs (swipeDirection.x) > Mathf.Abs (swipeDirection.y)) 
			{
				// Keep only the dominant axis so the flick moves the list along its main
				// direction; on an exact tie the horizontal part is dropped.
				swipeDirection.y = 0;
			}
			else 
			{
				swipeDirection.x = 0;
			}

			// Current scrollview exists?
			if (sr) 
			{
				// Velocity is scaled by the swipeSensitivity variable set in the inspector.
				Vector2 newVelocity = (swipeDirection / swipeTime) * swipeSensitivity;
				sr.velocity += newVelocity;

				// Velocity has no effect when the content sits exactly at zero, so nudge the position by a negligible amount.
				if (sr.content.anchoredPosition == Vector2.zero) 
				{
					sr.content.anchoredPosition = new Vector2 (0.00001f, 0.000001f);
				}
			}
		}

		// Reset so a stale press is never measured again.
		isSwiping = false;
	}

	public void OnPointerDown(PointerEventData data)
	{
		fingerStartTime = Time.time;
		fingerStartPos = data.position;
		isSwiping = true;
	}

	public void OnPointerUp(PointerEventData data)
	{
		// Input.GetTouch(0) throws with no active touch, so detection only runs while a touch is
		// reported.
		if (isSwiping && TouchCount > 0) 
		{
			DetectSwipe ();
		}
	}
}
