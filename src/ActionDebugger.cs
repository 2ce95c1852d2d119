using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A test bench for card actions: when present in the battle scene, each combatant gets a panel
/// (ActionDebuggerCharacter) to pick a card and play it on demand, swap heroes and monsters, and
/// cheat (keep alive, always perk, hold other combatants' charge). The battle's normal flow checks
/// IsActive and steps aside.
/// </summary>
public class ActionDebugger : MonoBehaviour
{
	public static ActionDebugger Instance { get; private set; }

	/// <summary>The combatant whose cards are being played.</summary>
	public static Combatant SelectedCombatant { get; set; }

	/// <summary>Every monster the debugger can put into the battle.</summary>
	public static List<Combatant> AllEnemies
	{
		get { return Instance ? Instance.allEnemies : new List<Combatant>(); }
	}

	/// <summary>The monsters of the debugger's room, one entry per enemy slot.</summary>
	public static List<DungeonBase.CombatantData> Enemies
	{
		get { return Instance ? Instance.enemies : new List<DungeonBase.CombatantData>(); }
	}

	public List<Combatant> allEnemies = new List<Combatant>();

	public List<DungeonBase.CombatantData> enemies = new List<DungeonBase.CombatantData>();

	/// <summary>The panel made for each combatant, and where the panels go.</summary>
	public GameObject CharacterPanelPrefab;

	public Transform CharacterPanelContainer;

	/// <summary>Time scales to step through with ToggleSpeed.</summary>
	public float[] SlowDownSpeeds = new float[] { 1f, 0.5f, 0.25f, 0.1f };

	public int SlowDown;

	private static Card selectedCard;

	private readonly Dictionary<Combatant, ActionDebuggerCharacter> characters = new Dictionary<Combatant, ActionDebuggerCharacter>();

	public static bool IsActive()
	{
		return Instance != null && Instance.isActiveAndEnabled;
	}

	/// <summary>The card picked in the selected combatant's panel.</summary>
	public static void SetCard(Card card)
	{
		selectedCard = card;
	}

	/// <summary>Shows the picked card in the (newly) selected combatant's panel.</summary>
	public static void UpdateSelectedCard()
	{
		ActionDebuggerCharacter panel = Instance ? Instance.GetPanel(SelectedCombatant) : null;
		if (panel && selectedCard)
		{
			panel.SetSelectedCard(selectedCard);
		}
	}

	/// <summary>The selected combatant's faction and place among its allies; -1 and -1 when none is selected.</summary>
	public static void GetCurrCombatantFactionAndIndex(out int faction, out int index)
	{
		faction = -1;
		index = -1;
		if (SelectedCombatant && Game.Instance)
		{
			faction = SelectedCombatant.Faction;
			index = Game.Instance.GetAllies(faction).IndexOf(SelectedCombatant);
		}
	}

	/// <summary>Forgets the selection and the panels, before the battle is rebuilt.</summary>
	public static void Reset()
	{
		SelectedCombatant = null;
		if (Instance)
		{
			foreach (ActionDebuggerCharacter panel in Instance.characters.Values)
			{
				if (panel)
				{
					Destroy(panel.gameObject);
				}
			}
			Instance.characters.Clear();
		}
	}

	/// <summary>While a combatant's panel holds its charge, its card does not charge.</summary>
	public bool PreventCharging(Combatant combatant)
	{
		ActionDebuggerCharacter panel = GetPanel(combatant);
		return panel && panel.PreventCharging;
	}

	public bool ShouldAlwaysPerk(Combatant combatant)
	{
		ActionDebuggerCharacter panel = GetPanel(combatant);
		return panel && panel.AlwaysPerk;
	}

	/// <summary>Makes the card a drag will play, from the selected combatant's picked card.</summary>
	public void CreateCardInstance()
	{
		ActionDebuggerCharacter panel = GetPanel(SelectedCombatant);
		if (panel)
		{
			panel.CreateCardInstance();
		}
	}

	public void CastCard()
	{
		ActionDebuggerCharacter panel = GetPanel(SelectedCombatant);
		if (panel)
		{
			panel.DoCardAction();
		}
	}

	public void CancelCast()
	{
		ActionDebuggerCharacter panel = GetPanel(SelectedCombatant);
		if (panel)
		{
			panel.CancelCardAction();
		}
	}

	private ActionDebuggerCharacter GetPanel(Combatant combatant)
	{
		ActionDebuggerCharacter panel;
		if (combatant && characters.TryGetValue(combatant, out panel) && panel)
		{
			return panel;
		}
		return null;
	}

	private void Awake()
	{
		Instance = this;
	}

	private void OnDestroy()
	{
		if (Instance == this)
		{
			Instance = null;
			Time.timeScale = 1f;
		}
	}

	private void Update()
	{
		if (SlowDownSpeeds != null && SlowDownSpeeds.Length > 0)
		{
			Time.timeScale = SlowDownSpeeds[Mathf.Clamp(SlowDown, 0, SlowDownSpeeds.Length - 1)];
		}

		if (Game.Instance == null)
		{
			return;
		}

		// The room being fought: a monster swapped in its entry stands there once the enemies are rebuilt.
		DungeonFlow flow = DungeonFlow.Instance;
		if (flow.Dungeon && flow.CurrentRoomNumber < flow.Dungeon.GetRoomCount())
		{
			enemies = flow.Dungeon.GetRoom(flow.CurrentRoomNumber).combatants;
		}

		// Every combatant in the battle gets a panel.
		foreach (Combatant combatant in Game.Instance.Combatants)
		{
			if (combatant && !characters.ContainsKey(combatant) && CharacterPanelPrefab)
			{
				GameObject go = Instantiate(CharacterPanelPrefab);
				if (CharacterPanelContainer)
				{
					go.transform.SetParent(CharacterPanelContainer, false);
				}
				ActionDebuggerCharacter panel = go.GetComponent<ActionDebuggerCharacter>();
				if (panel)
				{
					panel.Init(this, combatant, true);
					characters[combatant] = panel;
				}
			}
		}

		if (SelectedCombatant == null)
		{
			List<Combatant> heroes = Game.Instance.GetAllies(Faction.Player);
			if (heroes.Count > 0)
			{
				SelectedCombatant = heroes[0];
				UpdateSelectedCard();
			}
		}
	}
}
