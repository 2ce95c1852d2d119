using UnityEngine;

/// <summary>
/// A chapter of the story quests. The quest screen shows its name, and its intro plays when the
/// chapter begins.
/// </summary>
public class Chapter : MonoBehaviour, IConfigResource
{
	[SerializeField]
	private ConfigId configId;

	// Localisation key of the chapter's name.
	public string chapterName;

	private class ChapterConfig : ConfigBase
	{
		public string chapterName;
	}

	public string Id
	{
		get { return configId != null ? configId.Value : null; }
	}

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	private void Reset()
	{
		ResetId();
	}

	public void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new ChapterConfig();
		}
		ChapterConfig c = o as ChapterConfig;
		c.chapterName = chapterName;
	}

	public void LoadConfig(object o)
	{
		ChapterConfig c = o as ChapterConfig;
		chapterName = c.chapterName;
	}

	public void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ChapterConfig>(this, false);
		}
	}

	private void Awake()
	{
		ApplyConfigPatches();
	}

	/// <summary>
	/// Plays the chapter's intro on the quest screen.
	/// </summary>
	public void ShowIntro()
	{
		if (Singleton<QuestUI>.Instance != null)
		{
			Singleton<QuestUI>.Instance.GetComponent<StateMachine>().SendEvent("ChapterIntro");
		}
	}
}
