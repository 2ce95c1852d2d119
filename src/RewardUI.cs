/*
 * Displays one reward and, for flippable rewards, turns it like a card. RotateTo tweens the local
 * Y rotation over half a second, and LateUpdate shows the front or the back each frame from the
 * current angle. The view counts as ready once any sprite streamer on the icon is ready.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class RewardUI : MonoBehaviour, IOnDemandDisplayStatus
{
  public Image BG;
  public Image icon;
  public Text quantity;
  public GameObject quantityContainer;
  /// <summary>For flippable rewards: the face's canvas group and the card back.</summary>
  public CanvasGroup FrontCanvas;
  public GameObject Back;

  public bool isReadyToDisplay
  {
    get
    {
      // With no icon, or no streamer on it, nothing is pending, so the view reports ready.
      if (icon)
      {
        SpriteStreamer iconStreamer = icon.GetComponent<SpriteStreamer>();
        if (iconStreamer)
        {
          return iconStreamer.isReadyToDisplay;
        }
      }

      return true;
    }
  }
  
  public void SetQuantityActive(bool visible)
  {
    if (quantity)
      quantity.gameObject.SetActive(visible);
    if (quantityContainer)
      quantityContainer.SetActive(visible);
  }
  
  void LateUpdate()
  {
    if (FrontCanvas && Back)
    {
      float currentAngle = transform.eulerAngles.y;
      // eulerAngles.y lies in 0–360, so the front shows within 90° of facing forward: 300 shows
      // the front, 180 the back.
      if (Mathf.Abs(currentAngle) < 90 || Mathf.Abs(currentAngle) > 270)
      {
        FrontCanvas.alpha = 1;
        Back.SetActive(false);
      }
      else
      {
        FrontCanvas.alpha = 0;
        Back.SetActive(true);
      }
    }
  }

  public void RotateTo(float angle)
  {
    if (FrontCanvas && Back)
    {
      // Only the rotation is tweened; the face swaps in LateUpdate as the angle passes 90 or 270.
      iTween.RotateTo(gameObject, iTween.Hash("rotation", new Vector3(0, angle, 0), "islocal", true, "time", 0.5f));
    }
  }
}
