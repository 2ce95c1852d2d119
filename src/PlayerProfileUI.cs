/*
 * Lets the player see their fame level and change their nickname. Awake wires the state machine
 * and buttons, and the activation controller shows the ui object whenever the state is not
 * Inactive. Each entry into Active refills the fields from the session's player. SaveName sends
 * set_player_name, and the new name is stored locally only once the response is validated.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The player's profile: their nickname, which can be changed here, and their fame level. Its state
/// machine runs Inactive and Active.
/// </summary>
public class PlayerProfileUI : Singleton<PlayerProfileUI>
{
	private const string STATE_INACTIVE = "Inactive";
	private const string STATE_ACTIVE = "Active";

	public GameObject ui;
	public InputField nameInput;
	public Text fameLevelText;
	public Button saveNameButton;
	public Button backButton;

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
		// Transitions are added only when the component has none, so any already set up on it are
		// kept.
		if (SM != null && SM.transitions.Count == 0)
		{
			SM.transitions.Add(new StateMachine.Transition(STATE_INACTIVE, "Activate", STATE_ACTIVE));
			SM.transitions.Add(new StateMachine.Transition(STATE_ACTIVE, "Deactivate", STATE_INACTIVE));
			SM.transitions.Add(new StateMachine.Transition(STATE_ACTIVE, "Back", STATE_INACTIVE));
		}
		if (saveNameButton != null)
		{
			saveNameButton.onClick.AddListener(SaveName);
		}
		if (backButton != null)
		{
			backButton.onClick.AddListener(() => SM.SendEvent("Deactivate"));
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

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		// Refreshes visibility as the state changes rather than waiting for the next Update.
		activation.Update();
		if (change.To == STATE_ACTIVE)
		{
			Player player = Singleton<Session>.Instance.Player;
			if (nameInput != null)
			{
				nameInput.text = player.PlayerName ?? string.Empty;
			}
			if (fameLevelText != null)
			{
				// Fame levels are kept from 0 and shown from 1.
				fameLevelText.text = (player.FameLevel + 1).ToString();
			}
		}
	}

	/// <summary>
	/// Sends the nickname typed in to the server, which keeps it once it accepts it.
	/// </summary>
	public void SaveName()
	{
		if (nameInput == null)
		{
			return;
		}
		string name = nameInput.text.Trim();
		// Blank or unchanged names send nothing: "  Bob " trims to "Bob", and if the player is
		// already Bob no request is made.
		if (name.Length == 0 || name == Singleton<Session>.Instance.Player.PlayerName)
		{
			return;
		}

		// The connecting overlay pushed here is popped in the validate callback below.
		ConnectingUI.Instance.Push();
		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "set_player_name";
		command.args.Add("name", name);

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = response =>
		{
			ConnectingUI.Instance.Pop();
			Singleton<Session>.Instance.Player.PlayerName = name;
			Singleton<QuestManager>.Instance.OnSetPlayerName();
			return true;
		};
		CommandManager.Instance.SendImmediate(packet);
	}
}
