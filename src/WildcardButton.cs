/*
 * Shows a Wildcard's localised title and streamed sprite on a card that can flip. Assigning Card
 * attaches a SpriteStreamer. LateUpdate hides the canvas until that streamer is ready, and picks
 * the front or back face from the Y rotation that RotateTo animates.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class WildcardButton : MonoBehaviour, IOnDemandDisplayStatus
{
    public Text title;
    public Image image;
    public CanvasGroup canvas;
    public CanvasGroup FrontCanvas;
    public GameObject Back;
    public GameObject amountLeft;
    public GameObject selected;
    public Button removeButton;

    private Wildcard card;
    private SpriteStreamer streamer;

    /// <summary>
    /// Stays false until Card is first assigned, because only the setter fetches the streamer.
    /// </summary>
    public bool isReadyToDisplay { get { return streamer != null && streamer.isReadyToDisplay; } }
    
    public Wildcard Card {
        get {
            return card;
        }
        set {
            // Reassigning the same card returns early without resetting the title or sprite.
            if (card == value) {
                return;
            }

            card = value;
            title.text = card.title.Localise();
            streamer = image.GetComponent<SpriteStreamer>();
            if (streamer == null) {
                streamer = image.gameObject.AddComponent<SpriteStreamer>();
            }
            streamer.Sprite = card.sprite;
        }
    }

    void LateUpdate()
    {
        if(canvas != null)
            canvas.alpha = isReadyToDisplay ? 1 : 0;
        if (FrontCanvas && Back)
        {
            float yAngle = transform.eulerAngles.y;
            var offset = Mathf.Abs(yAngle);
            // At 45 degrees the front shows; at 180 the back shows.
            if (offset < 90f || offset > 270f) {
                FrontCanvas.alpha = 1;
                Back.SetActive(false);
            } else {
                FrontCanvas.alpha = 0;
                Back.SetActive(true);
            }
        }
    }
    
    public void RotateTo(float angle)
    {
        if (FrontCanvas && Back)
        {
            iTween.RotateTo(this.gameObject, iTween.Hash("rotation", new Vector3(0, angle, 0), "islocal", true, "time", 0.5f));
        }
    }
}
