/*
 * Shows a reward's preview when clicked: plays a button sound, then queues a message box with one
 * OK button. Its text comes from Title and Body, and if CreateCustomContent is set, that delegate
 * builds the box's extra content at click time.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;

public class PreviewableRewardUI : RewardUI
{
	/// <summary>
	/// Called on every click, so each box gets newly built content; null means a text-only box.
	/// </summary>
	public System.Func<GameObject> CreateCustomContent { get; set; }

	/// <summary>The heading and text of the box opened by a click; empty shows none.</summary>
	public string Title = string.Empty;
	public string Body = string.Empty;

	void Start()
	{

	}

	void Update()
	{

	}

	public void OnPointerClick()
	{
		Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC);
		if (CreateCustomContent != null)
		{
			// With both set, the text is the Title, a colon, a blank line and then the Body. With
			// only Title, it is the Title alone. A Body without a Title is never shown.
			if (Title != string.Empty && Body != string.Empty)
			{
				Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("{0}:\n\n{1}", Title, Body), true, new List<MessageBox.ButtonData>()
			{
				new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic),
			}, null, null, CreateCustomContent());
			}
			else if (Title != string.Empty)
			{
				Singleton<MessageBoxManager>.Instance.Enqueue(Title, true, new List<MessageBox.ButtonData>()
			{
				new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic),
			}, null, null, CreateCustomContent());
			}
			else
			{
				Singleton<MessageBoxManager>.Instance.Enqueue(string.Empty, true, new List<MessageBox.ButtonData>()
			{
				new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic),
			}, null, null, CreateCustomContent());
			}
		}
		else if (Title != string.Empty && Body != string.Empty)
		{
			// Without custom content and with an empty Title, nothing is queued, so a click only
			// plays the sound.
			Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("{0}:\n\n{1}", Title, Body), true, new List<MessageBox.ButtonData>()
			{
				new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic),
			});
		}
		else if (Title != string.Empty)
		{
			Singleton<MessageBoxManager>.Instance.Enqueue(Title, true, new List<MessageBox.ButtonData>()
			{
				new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic),
			});
		}
	}

	void OnDestroy()
	{

	}
}
