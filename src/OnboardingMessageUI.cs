using UnityEngine;

public partial class OnboardingMessageUI : MonoBehaviour 
{
	public RectTransform Container;
	public RectTransform MessageBox;
	// The narrator portrait, kept on top of the message box.
	public RectTransform Character;
	public UnityEngine.UI.Image Dimmer;
	public UnityEngine.UI.Text MessageBody;
	public UnityEngine.UI.Text NarratorName;
	public UnityEngine.UI.Image NarratorIcon;
	public UnityEngine.UI.Image NarratorBanner;
	public UnityEngine.UI.Button OkButton;
	public GameObject TapAnywhere;

	// Extra elements the onboarding step added to this message.
	public System.Collections.Generic.List<GameObject> ExtraUIElementInstances { get; set; }

	void Start () 
	{
	
	}

	/// <summary>
	/// Runs after Update, so the character follows the box's final height this frame.
	/// </summary>
	void LateUpdate()
	{
		if(MessageBox && Character)
		{
			Vector3 pos = MessageBox.localPosition;
			pos += new Vector3(0, MessageBox.rect.height, 0);
			Character.localPosition = pos;
		}	
	}

}
