using UnityEngine;

public partial class OnboardingMessageUI : MonoBehaviour 
{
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
