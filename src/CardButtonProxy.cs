/*
 * Shows a pooled button under a UI element only while the element lies horizontally near its
 * parent's rect, checked every LateUpdate. IsVisible decides from world corners, Visible reads
 * whether the first child is active, and any mismatch calls OnVisibilityChanged, which either
 * places a button via Acquire or deactivates, pools and unparents the current one. The static pool
 * is shared by every proxy with the same T. Disabling defers the hide to end of frame through a
 * coroutine on Session.Instance; re-enabling cancels it.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public abstract partial class UIVisibilityProxy<T> : MonoBehaviour where T : class
{
	/// <summary>
	/// The button made under this proxy while it is on screen.
	/// </summary>
	public GameObject prefab;

	/// <summary>
	/// Buttons of proxies that went off screen, kept for reuse by any proxy of this kind.
	/// </summary>
	static List<GameObject> pool = new List<GameObject>();

	RectTransform rectTransform;
	bool destroyed;
	bool hideNextFrame;
	
	public RectTransform ParentRectTransform { get; set; }
	public System.Action ExecuteOnVisible { get; set; }
	
	public T Content { get; set; }
	
	public static void ClearPool()
	{
		foreach(var p in pool)
		{
			Destroy(p);
		}
		
		pool.Clear();
	}
	
	void Acquire()
	{
		GameObject result = null;
		// Pooled buttons destroyed elsewhere compare equal to null through Unity's object
		// equality, so they are dropped before one is taken.
		pool.RemoveAll(x => x == null);
		
		if(transform.childCount > 0)
		{
			result = transform.GetChild(0).gameObject;
		}
		else
		{
			if(pool.Count > 0)
			{
				result = pool[0];
				pool.RemoveAt(0);
			}
			
			if(result == null)
			{
				result = (GameObject)Instantiate(prefab);
			}
		}
		
		result.SetActive(true);
		
		if(result.transform.parent != transform)
		{
			result.transform.SetParent(transform, false);
		}
	}
	
	bool Visible
	{
		get
		{
			if(transform.childCount == 0)
				return false;
			
			return transform.GetChild(0).gameObject.activeInHierarchy;
		}
	}
	
	void Awake()
	{
		rectTransform = GetComponent<RectTransform>(); 
	}
	
	void OnVisibilityChanged(bool visible)
	{
		if(visible)
		{
			Acquire();
			// Runs after the button is parented, so the callback can reach it; the delegate must
			// be set before the proxy first becomes visible.
			ExecuteOnVisible();
		}
		else if(transform.childCount > 0)
		{
			transform.GetChild(0).gameObject.SetActive(false);
			pool.Add(transform.GetChild(0).gameObject);
			transform.GetChild(0).SetParent(null, false);
		}
	}
	
	public void Destroy()
	{
		Content = null;
		destroyed = true;
		
		OnVisibilityChanged(false);
		Destroy(gameObject);
	}
	
	void OnDisable()
	{
		if(!destroyed && Session.Instance != null)
		{
			hideNextFrame = true;
			Session.Instance.StartCoroutine(TurnOffNextFrame());
		}
	}
	
	void OnEnable()
	{
		hideNextFrame = false;
	}
	
	IEnumerator TurnOffNextFrame() 
	{
		yield return new WaitForEndOfFrame(); 
		
		// The proxy may be destroyed or re-enabled during the wait; OnEnable clears hideNextFrame,
		// which cancels the hide.
		if(this != null && gameObject != null && hideNextFrame && !destroyed)
		{
			hideNextFrame = false;
			OnVisibilityChanged(false);
		}
	}
	
	bool IsVisible()
	{
		if(ParentRectTransform == null)
			return false;
		
		if(Content == null)
			return false;
		
		var corners = new Vector3[4];
		rectTransform.GetWorldCorners(corners);
		
		var right = Mathf.Max(corners[0].x, corners[1].x, corners[2].x, corners[3].x);
		var left = Mathf.Min(corners[0].x, corners[1].x, corners[2].x, corners[3].x);
		
		ParentRectTransform.GetWorldCorners(corners);
		var parentRight = Mathf.Max(corners[0].x, corners[1].x, corners[2].x, corners[3].x);
		var parentLeft = Mathf.Min(corners[0].x, corners[1].x, corners[2].x, corners[3].x);
		
		// Counts as visible within one own width of the parent's edges: left 100, right 150 and
		// parent 200 to 400 give 150 >= 150, so visible.
		return right >= parentLeft - (right - left) && left <= parentRight + (right - left);
	}
	
	public void UpdateVisibility()
	{
		if(Visible != IsVisible())
		{
			// Visible still reads the old state here, so the argument is the new one.
			OnVisibilityChanged(!Visible);
		}
	}
	
	void LateUpdate()
	{
		UpdateVisibility();
	}
}

public class CardButtonProxy : UIVisibilityProxy<Card>, ICardFeederButton
{
	public ICardFeeder Feeder { get { return Content; } }

}
