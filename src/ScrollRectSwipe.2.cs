using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public partial class ScrollRectSwipe : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
void Awake() { 
  sr = GetComponent<ScrollRect>();
}

int TouchCount 
{ 
  get 
  { 
#if UNITY_EDITOR
return (Input.GetMouseButton(0)) ? 1 : 0;
#else
    return Input.touchCount;
#endif
  } 
}

Vector2 GetTouchPosition()
{
#if UNITY_EDITOR
return Input.mousePosition;
#else
  return Input.GetTouch(0).position;
#endif
}

// Checks and adjusts velocity
void DetectSwipe()
{
  float fingerDuration = Time.time - fingerStartTime;
  float fingerDist = (GetTouchPosition() - fingerStartPos).magnitude;
  if (isSwiping && fingerDuration < maxSwipeTime && fingerDist > minSwipeDist)
  {
    Vector2 swipeVelocity = GetTouchPosition() - fingerStartPos;

    // Only give horizontal
    if (Mathf.Abs(swipeVelocity.x) > Mathf.Abs(swipeVelocity.y))
    {
      swipeVelocity.y = 0;
    }
    else // Only give vertical
    {
      swipeVelocity.x = 0;
    }

    // Give a small velocity so it scrolls a little extra upon release
    if (sr)
    {
      var finalVelocity = swipeVelocity / fingerDuration * swipeSensitivity;
      sr.velocity += finalVelocity;
      // Can break if it was precisely zero
      if (sr.content.anchoredPosition == Vector2.zero)
      {
        sr.content.anchoredPosition = new Vector2(1e-5f, 10e-7f);
      }
    }
  }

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
  if (isSwiping)
  {
    DetectSwipe();
  }
}
}
