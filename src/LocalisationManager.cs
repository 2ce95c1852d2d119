using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds a LocalisationPackage per language and looks strings up in the active one, and a string
/// it lacks (or every string, until Initialise has run) in English's. The language is the one saved
/// in PlayerPrefs ("language"), else English.
/// </summary>
public class LocalisationManager : Singleton<LocalisationManager>
{
	public const string DefaultLanguage = "English";

	public List<LocalisationPackage> packages = new List<LocalisationPackage>();

	public string ActiveLanguage { get; private set; }

	public LocalisationPackage ActivePackage { get; private set; }

	/// <summary>
	/// True while the active package's font and materials load.
	/// </summary>
	public bool SwitchingLanguage { get; private set; }

	public IEnumerator Initialise()
	{
		yield return StartCoroutine(SetLanguage(PlayerPrefs.GetString("language", DefaultLanguage)));
	}

	/// <summary>
	/// The strings switch at once, so a caller can localise text in another language right away;
	/// the returned routine loads the package's font and materials and then tells the text
	/// components. A language with no package stays the active language, with English's package.
	/// </summary>
	public IEnumerator SetLanguage(string language)
	{
		LocalisationPackage package = packages.Find(x => x.language == language) ?? packages.Find(x => x.language == DefaultLanguage);
		if (package == null)
		{
			Debug.LogError("No localisation package for " + language);
			return LoadNothing();
		}
		ActiveLanguage = language;
		ActivePackage = package;
		return LoadResources(package);
	}

	private IEnumerator LoadNothing()
	{
		yield break;
	}

	private IEnumerator LoadResources(LocalisationPackage package)
	{
		SwitchingLanguage = true;
		yield return StartCoroutine(package.LoadResources());
		SwitchingLanguage = false;
		foreach (LocalisationFontSwitcher switcher in FindObjectsOfType<LocalisationFontSwitcher>())
		{
			switcher.OnLanguageChanged();
		}
	}

	public string GetLocalisedText(string tag)
	{
		LocalisationPackage package = ActivePackage != null && tag != null && ActivePackage.lookUp.ContainsKey(tag) ? ActivePackage : packages.Find(x => x.language == DefaultLanguage);
		return package == null ? tag : package.GetLocalisedText(tag);
	}

	/// <summary>
	/// The key of the language whose own name is given, e.g. "Français" gives "French"; a name no
	/// package has is returned as it is.
	/// </summary>
	public string LanguageInLocalToLanguageInEnglish(string localName)
	{
		LocalisationPackage package = packages.Find(x => x.languageString == localName);
		return package == null ? localName : package.language;
	}
}
