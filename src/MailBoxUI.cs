using System;
using System.Collections.Generic;
using BestHTTP;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The mailbox: the messages of MailMan whose prerequisites the player meets and that the player
/// has not read yet (v1/player/mail names the read ones), and the messages of the player's guild.
/// Tapping a message reads it: what it carries (the rewards on its object) is collected and shown
/// in the rewards popup, and the server is told (read_mail). Its state machine runs Inactive and
/// Active; the map's mail side button shows while there is mail.
/// </summary>
public class MailBoxUI : Singleton<MailBoxUI>
{
	private const string STATE_INACTIVE = "Inactive";
	private const string STATE_ACTIVE = "Active";

	/// <summary>The rewards category the messages' rewards are filed under.</summary>
	public const string RewardCategory = "mail";

	/// <summary>
	/// One message of the list: one of MailMan's, or a guild message (no message, plain text).
	/// </summary>
	public class MailItem
	{
		public MailMessage message;
		// Localisation keys, or plain text for guild messages.
		public string title;
		public string text;
	}

	/// <summary>The mail state as v1/player/mail sends it: the ids of the messages read.</summary>
	private class MailPersistence
	{
		public List<string> read = new List<string>();
	}

	public GameObject ui;
	public Transform messageList;
	// A message row, tapped to read it: its first Text takes the title, the second the text.
	public GameObject messagePrefab;
	public Button backButton;

	private readonly List<string> read = new List<string>();
	private readonly List<MailItem> guildMail = new List<MailItem>();
	// Nothing of MailMan's is listed until the server has said which messages were read.
	private bool pulled;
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
		return GetMail().Count > 0;
	}

	public void Open()
	{
		if (SM != null)
		{
			SM.SendEvent("Activate");
		}
	}

	/// <summary>
	/// MailMan's messages that the player may read now and has not read, in MailMan's order, then
	/// the guild's.
	/// </summary>
	public List<MailItem> GetMail()
	{
		List<MailItem> all = new List<MailItem>();
		if (pulled && Singleton<MailMan>.Instance != null)
		{
			foreach (MailMessage message in Singleton<MailMan>.Instance.messages)
			{
				if (message != null && !read.Contains(message.Id) && message.ArePrerequisitesMet())
				{
					all.Add(new MailItem { message = message, title = message.titleTag, text = message.textTag });
				}
			}
		}
		all.AddRange(guildMail);
		return all;
	}

	/// <summary>
	/// Reads which messages the player has read from the server.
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
			read.Clear();
			if (persistence != null && persistence.read != null)
			{
				read.AddRange(persistence.read);
			}
			pulled = true;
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

	/// <summary>
	/// Reads one of MailMan's messages: its rewards are given under the mail's category and shown,
	/// and the server keeps it read. A guild message carries nothing.
	/// </summary>
	public void Read(MailItem item)
	{
		if (item.message == null || read.Contains(item.message.Id))
		{
			return;
		}
		read.Add(item.message.Id);

		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "read_mail";
		command.args.Add("message", item.message.Id);
		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		CommandManager.Instance.AddPacket(packet);

		foreach (Reward reward in Reward.GetSortedRewards(item.message.gameObject))
		{
			reward.GiveReward(RewardCategory, false);
		}
		foreach (CraftingMaterialReward reward in item.message.GetComponents<CraftingMaterialReward>())
		{
			reward.GiveReward(RewardCategory);
		}
		if (Singleton<ReceivedRewardsManager>.Instance.HasRewards(RewardCategory))
		{
			ShowRewards();
		}
		BuildList();
	}

	/// <summary>The rewards popup over the front end; dismissing it forgets the rewards shown.</summary>
	private void ShowRewards()
	{
		GameObject go = Instantiate(Singleton<Globals>.Instance.specialOfferRewardsUIPrefab);
		go.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
		Singleton<FrontEnd>.Instance.activeRewardsReceivedUI = go;
		RewardsReceivedUI rewards_ui = go.GetComponent<RewardsReceivedUI>();
		rewards_ui.GenerateUI(RewardCategory);
		rewards_ui.SetupDismissButtons(() =>
		{
			Destroy(go);
			Singleton<FrontEnd>.Instance.activeRewardsReceivedUI = null;
		});
		Singleton<ReceivedRewardsManager>.Instance.Clear(RewardCategory);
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
		messageList.DetachChildren();
	}

	private void BuildList()
	{
		ClearList();
		if (messageList == null || messagePrefab == null)
		{
			return;
		}

		foreach (MailItem item in GetMail())
		{
			GameObject go = Instantiate(messagePrefab);
			go.transform.SetParent(messageList, false);
			go.SetActive(true);
			Text[] texts = go.GetComponentsInChildren<Text>(true);
			if (texts.Length > 0)
			{
				texts[0].text = item.title.Localise();
			}
			if (texts.Length > 1)
			{
				texts[1].text = item.text.Localise();
			}
			MailItem tapped = item;
			Button button = go.GetComponent<Button>();
			if (button != null)
			{
				button.onClick.AddListener(() => Read(tapped));
			}
		}
	}
}
