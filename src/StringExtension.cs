/// <summary>
/// "TAG".Localise() gives the tag's text in the active language, or the tag itself before the
/// localisation is loaded or when the tag is unknown. "Default text".Localise("TAG") gives the
/// tag's text, or the default text when the tag has none.
/// </summary>
public static class StringExtension
{
	public static string Localise(this string tag)
	{
		if (LocalisationManager.Instance == null)
		{
			return tag;
		}
		return LocalisationManager.Instance.GetLocalisedText(tag);
	}

	public static string Localise(this string defaultText, string tag)
	{
		string text = Localise(tag);
		return (string.IsNullOrEmpty(tag) || text == tag) ? defaultText : text;
	}
}
