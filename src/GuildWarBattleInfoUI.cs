/*
 * Shows one guild war log entry: its text, the guild crest and how long ago it happened. Message
 * sets the entry, and Update refreshes dynamic text and the elapsed time every frame. Start
 * registers visibility rules for the button and timestamp on the activation controller.
 * ActivateUI, DeactivateUI, the Message setter and Update each call activation.Update after
 * changing state, so those rules are checked against the current entry and the active flag.
 */
using System;
using static GuildWarController;
using static GuildWarController.ControllerHelpers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class GuildWarBattleInfoUI : MonoBehaviour
{
	private void Start()
	{
		// The button shows only for a request with no archetype and no donor, made by someone
		// other than the local player.
		if (this.button != null)
		{
			this.activation.Add(this.button.gameObject, () => this.infoMessage.request != null && this.infoMessage.request.archetypeId == null && this.infoMessage.request.donorId == null && this.infoMessage.request.requesterId != Singleton<Session>.Instance.PlayerId, false);
		}
		// The timestamp shows only while active, for a positive timestamp on a Battle, Brag or
		// ArchetypeRequest entry.
		this.activation.Add(this.timestamp.gameObject, () => this.active && this.infoMessage != null && this.infoMessage.timestamp > 0L && (this.infoMessage.messageType == LogItemMessage.MessageType.Battle || this.infoMessage.messageType == LogItemMessage.MessageType.Brag || this.infoMessage.messageType == LogItemMessage.MessageType.ArchetypeRequest), false);
	}

	public void ActivateUI()
	{
		this.ui.SetActive(true);
		this.active = true;
		this.activation.Update();
	}

	public void DeactivateUI()
	{
		this.ui.SetActive(false);
		this.active = false;
		this.activation.Update();
	}

	public LogItemMessage Message
	{
		get
		{
			return this.infoMessage;
		}
		set
		{
			this.infoMessage = value;
			this.message.text = this.infoMessage.message;
			// A crest needs all three parts; if any one is -1, the crest and its dummy are hidden
			// instead.
			if (this.infoMessage.crest_bg != -1 && this.infoMessage.crest_bgBorder != -1 && this.infoMessage.crest_icon != -1)
			{
				this.crest.Set(this.infoMessage.crest_bg, this.infoMessage.crest_bgBorder, this.infoMessage.crest_icon);
			}
			else
			{
				this.crest.gameObject.SetActive(false);
				this.dummy.SetActive(false);
			}
			// A timestamp of zero or less leaves the timestamp text unchanged.
			if (this.infoMessage.timestamp > 0L)
			{
				this.timestamp.text = this.GetTimestampString(this.infoMessage.timestamp);
			}
			this.activation.Update();
		}
	}

	private void Update()
	{
		if (this.infoMessage != null && this.infoMessage.dynamicMessage != null)
		{
			// The text is written back into the entry, so the Message getter returns what is on
			// screen.
			LogItemMessage logItemMessage = this.infoMessage;
			string text = this.infoMessage.dynamicMessage();
			this.message.text = text;
			logItemMessage.message = text;
		}
		if (this.infoMessage != null && this.infoMessage.timestamp > 0L)
		{
			this.timestamp.text = this.GetTimestampString(this.infoMessage.timestamp);
		}
		this.activation.Update();
	}

	private string GetTimestampString(long milliseconds)
	{
		// A timestamp in the future gives a negative span, which falls into the zero-minute case
		// below.
		TimeSpan timeSpan = DateTime.UtcNow - this.FromUnixTime(milliseconds);
		string result = string.Format("GUILD_TIMESTAMP_MINUTES".Localise(), 0);
		if ((int)Mathf.Floor((float)timeSpan.TotalSeconds) <= 0)
		{
			result = string.Format("GUILD_TIMESTAMP_MINUTES".Localise(), 0);
		}
		else if ((int)Mathf.Floor((float)timeSpan.TotalMinutes) <= 0)
		{
			result = string.Format("GUILD_TIMESTAMP_MINUTES".Localise(), 0);
		}
		else if ((int)Mathf.Floor((float)timeSpan.TotalHours) <= 0)
		{
			result = string.Format("GUILD_TIMESTAMP_MINUTES".Localise(), (int)Mathf.Floor((float)timeSpan.TotalMinutes));
		}
		else if ((int)Mathf.Floor((float)timeSpan.TotalDays) <= 0)
		{
			result = string.Format("GUILD_TIMESTAMP_HOURS".Localise(), (int)Mathf.Floor((float)timeSpan.TotalHours));
		}
		else
		{
			result = string.Format("GUILD_TIMESTAMP_DAYS".Localise(), (int)Mathf.Floor((float)timeSpan.TotalDays));
		}
		return result;
	}

	private DateTime FromUnixTime(long milliseconds)
	{
		// The input counts milliseconds since the Unix epoch in UTC.
		DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		return dateTime.AddMilliseconds((double)milliseconds);
	}

	public GameObject ui;

	public GameObject dummy;

	public TextMeshProUGUI message;

	public TextMeshProUGUI timestamp;

	public GuildCrest crest;

	public Button button;

	private LogItemMessage infoMessage;

	private bool active;

	// Built here rather than in Start, which registers its entries on it first thing.
	private ActivationController activation = new ActivationController();
}
