/*
 * Shows a guild's crest by choosing a border, background, background colour and icon from the
 * lists held by the GuildUI singleton. The Guild setter clamps each stored index into its list
 * before calling Set; for example, a crestBG of 7 with 5 backgrounds becomes 4. Set indexes the
 * lists as given.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class GuildCrest : MonoBehaviour
{
	public Image bg;
	public Image bgBorder;
	public Image icon;

	public Guild Guild
	{
		set
		{
			int i = Mathf.Clamp(value.crestBG, 0, Singleton<GuildUI>.Instance.crestBackgrounds.Count - 1);
			int j = Mathf.Clamp(value.crestBGColor, 0, Singleton<GuildUI>.Instance.crestBackgroundColours.Count - 1);
			int k = Mathf.Clamp(value.crestIcon, 0, Singleton<GuildUI>.Instance.crestIcons.Count - 1);
			Set(i, j, k);
		}
	}

	public void Set(int bg_i, int bg_color_i, int icon_i)
	{
		bgBorder.sprite = Singleton<GuildUI>.Instance.crestBackgroundBorders[bg_i];
		bg.sprite = Singleton<GuildUI>.Instance.crestBackgrounds[bg_i];
		bg.color = Singleton<GuildUI>.Instance.crestBackgroundColours[bg_color_i];

		// The icon sprite changes only if its reference is loaded; otherwise the previous icon
		// stays and an error is logged.
		if (Singleton<GuildUI>.Instance.crestIcons[icon_i].IsLoaded) {
			icon.sprite = Singleton<GuildUI>.Instance.crestIcons [icon_i].GetReference ();
		} else {
			Debug.LogError ("OnDemandReference is not loaded for guid crest");
		}

	}
}
