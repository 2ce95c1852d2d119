using AdvancedInspector;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
	
// Fetches the strings in a package, so we can cache and not make use of lots of backend requests
public partial class LocalisationPackage : MonoBehaviour
{
	[Serializable] 
	public class SSDictionary : UDictionary<string, string> {}

	// The language's key, e.g. "French", and its name in its own tongue, e.g. "Français".
	public string language;

	public string languageString;

	public SSDictionary lookUp = new SSDictionary();

	public OnDemandReference<TMP_FontAsset, TMP_FontAsset> font = new OnDemandReference<TMP_FontAsset, TMP_FontAsset>();

	public List<OnDemandReference<Material, Material>> materials = new List<OnDemandReference<Material, Material>>();
	
	/// <summary>
	/// Coroutine that loads the font and materials; Font and Materials are only usable once it has
	/// finished. On a failed load it sends "DownloadFailed" to the session state machine and ends
	/// without retrying.
	/// </summary>
	public System.Collections.IEnumerator LoadResources()
	{
		OnDemandReferenceLoader loader = new OnDemandReferenceLoader();
		materials.ForEach(x => loader.AddReference(x));
		loader.AddReference(font);

		// Just wait on download to finish
		loader.Load(LocalisationManager.Instance);
		while(!loader.HasLoaded)
		{
			// Update returning false means the load failed. Once loaded, the loop exits without
			// waiting another frame.
			if(loader.Update())
			{
				if(loader.HasLoaded)
				{
					break;
				}

				yield return new WaitForEndOfFrame();
			}
			else
			{
				Session.Instance.GetComponent<StateMachine>().SendEvent("DownloadFailed");
				yield break;
			}
		}
	}
	
	/// <summary>
	/// Resolved on every read. Materials builds a new list each time.
	/// </summary>
	public TMP_FontAsset Font { get { return font.GetReference() as TMP_FontAsset; } }
	public List<Material> Materials 
	{
		get 
		{ 
			List<Material> result = new List<Material>();
			materials.ForEach(x => result.Add((Material)x.GetReference()));
			return result;
		}
	}
	
	// Fetch a cached string, returns the tag itself if it isn't in the package
	public string GetLocalisedText(string tag)
	{
		// Doesn't make any sense to localise empty or null tags. this allows us to call Localise on all text
		// without having to check for things that don't need localisation
		if(tag == null || tag == string.Empty)
		{
			return string.Empty;
		}
		
		// An unknown tag is returned as is, so untranslated text still shows something.
		string result = string.Empty;
		if(lookUp.TryGetValue(tag, out result))
		{
			return result;
		}
		
		return tag;
	}
}
