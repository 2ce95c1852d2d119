/*
 * Plays the chosen SoundManager sound on each pointer click, unless a Button on the same object
 * exists and is not interactable.
 */
using UnityEngine;
using UnityEngine.EventSystems;
	
public partial class ButtonSound : MonoBehaviour, IPointerClickHandler
{
    public SoundManager.ESound Sound;

    private UnityEngine.UI.Button button;

    private void Start()
    {
        button = GetComponent<UnityEngine.UI.Button>();
    }

    private void Update()
    {
         
    }

	public void OnPointerClick( PointerEventData data )
	{
        bool caughtEvent = true;
		// With no Button component on this object, every click plays the sound.
		if ( button && !button.interactable )
		{
			caughtEvent = false;
		}
		if ( caughtEvent )
		{
        	Singleton<SoundManager>.Instance.PlaySound( Sound );
		}
	}
}
