/*
 * Provides methods that set the colour or alpha of this object's Image, doing nothing when there
 * is no Image, and an OnComplete that raises the onComplete event.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class iTweenHelper : MonoBehaviour
{
	#region MonoBehaviour Functions

	void Start ()
	{
	}
	
	void Update ()
	{
	}
	#endregion

	#region public Functions
	
		public void SetColor (Color c)
		{
			Image i = GetComponent<Image>();
			if (i)
			{
				i.color = c;
			}
		}
		
		public void SetAlpha (float a)
		{
			Image i = GetComponent<Image>();
			if (i)
			{
				// Color is a struct, so the copy is changed and then written back.
				Color c = i.color;
				c.a = a;
				i.color = c;
			}
		}
		
		public void OnComplete ()
		{
			if (onComplete != null)
				onComplete.Invoke();
		}
		
	#endregion

	public UnityEngine.Events.UnityEvent onComplete;
}
