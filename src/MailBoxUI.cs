using System;
using System.Collections.Generic;
using BestHTTP;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The mailbox: messages the server holds for the player, and the messages of the player's guild.
/// Its state machine runs Inactive and Active; the map's mail side button shows while there is
/// mail.
/// </summary>
public class MailBoxUI : Singleton<MailBoxUI>
{
	private const string STATE_INACTIVE = "Inactive";
	private const string STATE_ACTIVE = "Active";

	/// <summary>
	/// One message, as v1/player/mail sends it.
	/// </summary>
	public class MailItem
	{
		public string id;
		// Localisation keys, or plain text for guild messages.
		public string title;
		public string text;
		public long timestamp;
	}

	private class MailPersistence
	{
		public List<MailItem> messages = new List<MailItem>();
	}

	public GameObject ui;
	public Transform messageList;
	// A message row: its first Text takes the title, the second the text.
	public GameObject messagePrefab;
	public Button backButton;

	private readonly List<MailItem> mail = new List<MailItem>();
	private readonly List<MailItem> guildMail = new List<MailItem>();
	private StateMachine SM;
	private ActivationController activation = new ActivationController();

	protected override bool Persistent
	{
		get { return false; }
	}

	protected override void Awake()
	{
		base.Awake();
		SM = GetComponent<StateMachine>();
		if (SM != null && SM.transitions.Count == 0)
		{
			SM.transitions.Add(new StateMachine.Transition(STATE_INACTIVE, "Activate", STATE_ACTIVE));
			SM.transitions.Add(new StateMachine.Transition(STATE_ACTIVE, "Back", STATE_INACTIVE));
			SM.transitions.Add(new StateMachine.Transition("*", "Deactivate", STATE_INACTIVE));
		}
		if (backButton != null)
		{
			backButton.onClick.AddListener(() => SM.SendEvent("Back"));
		}
	}

	private void Start()
	{
		activation.Add(ui, () => SM != null && SM.CurrentState != STATE_INACTIVE, false);

		if (Singleton<FrontEnd>.Instance != null && Singleton<FrontEnd>.Instance.mailBoxSideButton != null)
		{
			Button[] buttons = Singleton<FrontEnd>.Instance.mailBoxSideButton.GetComponentsInChildren<Button>(true);
			if (buttons.Length > 0)
			{
				buttons[0].onClick.AddListener(Open);
			}
		}
	}

	private void Update()
	{
		activation.Update();
	}

	/// <summary>
	/// There is mail to read.
	/// </summary>
	public bool IsValidToShow()
	{
		return mail.Count > 0 || guildMail.Count > 0;
	}

	public void Open()
	{
		if (SM != null)
		{
			SM.SendEvent("Activate");
		}
	}

	/// <summary>
	/// Reads the player's mail from the server.
	/// </summary>
	public void Pull()
	{
		string uri = string.Format("v1/player/mail?player={0}&sessionKey={1}", Session.Instance.PlayerId, Session.Instance.SessionKey);
		HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri(uri)), HTTPMethods.Get, (req, response) =>
		{
			if (response == null)
			{
				return;
			}
			MailPersistence persistence = JsonConvert.DeserializeObject<MailPersistence>(response.DataAsText);
			mail.Clear();
			if (persistence != null && persistence.messages != null)
			{
				mail.AddRange(persistence.messages);
			}
			if (SM != null && SM.CurrentState == STATE_ACTIVE)
			{
				BuildList();
			}
		});
		HTTPRequestManager.Instance.AddRequest(request);
	}

	/// <summary>
	/// Adds the guild's messages that are not in the mailbox yet.
	/// </summary>
	public void AddGuildMessages(List<string> messages)
	{
		if (messages == null)
		{
			return;
		}
		foreach (string message in messages)
		{
			if (!string.IsNullOrEmpty(message) && !guildMail.Exists(x => x.text == message))
			{
				MailItem item = new MailItem();
				item.id = "guild_" + guildMail.Count;
				item.title = "MAIL_GUILD_MESSAGE".Localise();
				item.text = message;
				guildMail.Add(item);
			}
		}
		if (SM != null && SM.CurrentState == STATE_ACTIVE)
		{
			BuildList();
		}
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		activation.Update();
		if (change.To == STATE_ACTIVE)
		{
			BuildList();
		}
		else if (change.To == STATE_INACTIVE)
		{
			ClearList();
		}
	}

	private void ClearList()
	{
		if (messageList == null)
		{
			return;
		}
		foreach (Transform child in messageList)
		{
			Destroy(child.gameObject);
		}
	}

	/// <summary>
	/// Newest first.
	/// </summary>
	private void BuildList()
	{
		ClearList();
		if (messageList == null || messagePrefab == null)
		{
			return;
		}

		List<MailItem> all = new List<MailItem>(mail);
		all.Sort((a, b) => b.timestamp.CompareTo(a.timestamp));
		all.AddRange(guildMail);

		foreach (MailItem item in all)
		{
			GameObject go = Instantiate(messagePrefab);
			go.transform.SetParent(messageList, false);
			Text[] texts = go.GetComponentsInChildren<Text>(true);
			if (texts.Length > 0)
			{
				texts[0].text = item.title.Localise();
			}
			if (texts.Length > 1)
			{
				texts[1].text = item.text.Localise();
			}
		}
	}
}
