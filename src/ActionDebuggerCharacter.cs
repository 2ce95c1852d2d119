/*
 * Drives one combatant's panel in the action debugger. Init gathers the cards that combatant may
 * play, fills the card list and the swap list, and selects the first card. After that, the arrow
 * keys and SetSelectedCard change SelectedCard, and UpdateCardName passes each change on to the
 * ActionDebugger. Player and Pit combatants take their cards from their archetype and swap between
 * archetypes; any other combatant keeps its own card prefabs and swaps among
 * ActionDebugger.AllEnemies. A swap runs a coroutine that loads assets, rebuilds the game, resets
 * the debugger, reselects the previously chosen performer by faction and index, and begins a new
 * round. CreateCardInstance stores the CardInstance that DoCardAction plays and CancelCardAction
 * destroys.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public partial class ActionDebuggerCharacter : MonoBehaviour
{
	/// <summary>
	/// These debug switches are only stored here, apart from KeepAlive, which Update acts on. Init
	/// with reset true turns KeepAlive on, turns the other three flags off and sets both modifiers
	/// to 0, copying each value into its toggle or slider.
	/// </summary>
	public bool MaxCard { get; set; }
	public bool KeepAlive { get; set; }
	public bool PreventCharging { get; set; }
	public bool AlwaysPerk { get; set; }
	public float AccuracyModifier { get; set; }
	public float AgilityModifier { get; set; }

	/// <summary>
	/// Going through UpdateCardName keeps the name label and the debugger's current card in step
	/// with the selection.
	/// </summary>
	public void SetSelectedCard(Card c)
	{
		SelectedCard = c;
		UpdateCardName();
	}

	// @assumes: performer is not fully setup
	private GameObject LimitBreakCardPrefab
	{
		get
		{
			// With an archetype, the first non-null ArchetypeAbilityLimitBreak under the combatant
			// supplies the card; inactive children are searched too. Without an archetype, or when
			// none is found, the combatant's own LimitBreakCardPrefab is returned.
			if (MyCombatant.Archetype)
			{
				foreach (var limitBreak in
							MyCombatant.GetComponentsInChildren<ArchetypeAbilityLimitBreak>(true))
				{
					if (limitBreak)
					{
						return limitBreak.Card.gameObject;
					}
				}
			}
			return MyCombatant.LimitBreakCardPrefab;
		}
	}

	/// <summary>
	/// Collects, in ability order, the Card of each ability whose performer prefab is an
	/// ArchetypeAbilityPlayCard. Other abilities add nothing, so an archetype with no such ability
	/// yields an empty list.
	/// </summary>
	private List<Card> GetCards(Archetype a)
	{
		List<Card> cards = new List<Card>();

		cards = cards.Distinct().ToList();

		//get ability cards
		foreach (var ability in a.abilities)
		{
			var playCard = ability.performerPrefab as ArchetypeAbilityPlayCard;
			if (playCard)
			{
				cards.Add(playCard.Card);
			}
		}

		return cards;
	}

	/// <summary>
	/// Binds this panel to a combatant and rebuilds both UI lists from scratch. Passing reset as
	/// true also restores the debug switches; with false they keep their current values.
	/// </summary>
	public void Init(ActionDebugger debugger, Combatant combatant, bool reset)
	{
		ActionDebugger = debugger;
		MyCombatant = combatant;

		// Grab all card components
		// combatant.CardPrefabs should be a list of all primary and active default cards
		CardPrefabs = new List<Card>();

		// Set combatant name
		CharacterName.text = combatant.name.Replace("(clone)", string.Empty).Trim();

		// Set available cards for this character
		if(combatant.Faction == Faction.Player || DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Pit)
		{
			// Player or Pit character, grab cards from the archetype and swap combatant prefab cards
			if (combatant.Archetype)
			{
				// The combatant's own card prefabs are replaced with the archetype's play cards
				// before ResetCards, so the combatant works from the same cards this panel lists.
				CardPrefabs = GetCards(combatant.Archetype);
				combatant.CardPrefabs.Clear();
				foreach(Card card in CardPrefabs)
				{
					combatant.CardPrefabs.Add(card.gameObject);
				}

				combatant.ResetCards();

				// Remove any immunities/instakills
				HealthModificationScaler[] hms = combatant.GetComponentsInChildren<HealthModificationScaler>();
				foreach(HealthModificationScaler hm in hms)
				{
					Destroy(hm.gameObject);
				}
			}
		}
		else
		{
			// AI/Monster, grab cards directly from the combatant
			foreach(GameObject c in combatant.CardPrefabs)
			{
				// Null entries are logged and skipped, and entries without a Card component are
				// dropped without a message. CardPrefabs can therefore be shorter than
				// combatant.CardPrefabs.
				if(c)
				{
					Card card = c.GetComponent<Card>();
					if(card)
					{
						CardPrefabs.Add(card);
					}
				}
				else
				{
					Debug.LogError(combatant.name + " has a null card - please fix");
				}
			}
		}

		// Add limit break card to the end of the list
		if(LimitBreakCardPrefab)
		{
			CardPrefabs.Add(LimitBreakCardPrefab.GetComponent<Card>());
		}

		// Destroy any existing instantiated prefabs in the list,
		// this happens when you reset your character because it's the same Combatant object
		foreach(Transform t in CardList)
		{
			Destroy(t.gameObject);
		}
		foreach(Transform t in CombatantList)
		{
			Destroy(t.gameObject);
		}

		// Instantiate and populate all cards we just built above
		foreach(Card card in CardPrefabs)
		{
			// Passing false to SetParent lets each row take the list's layout instead of keeping
			// its prefab position. A row without an ActionDebuggerCard is left unbound.
			GameObject go = Instantiate(CardListItemPrefab);
			go.transform.SetParent(CardList.transform, false);

			ActionDebuggerCard adCard = go.GetComponent<ActionDebuggerCard>();
			if(adCard)
			{
				adCard.SetCard(card, this);
			}
		}

		// Grab available combatants
		if(MyCombatant.Faction == Faction.Player || DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Pit)
		{
			// Player or Pit character, use all archetypes
			for(int i = 0; i < ArchetypeManager.Instance.archetypes.Count; i++)
			{
				// SetCombatant receives the archetype index i, and SelectCharacter treats its
				// argument as an index into this same ArchetypeManager list.
				GameObject go = Instantiate(CombatantListItemPrefab);
				go.transform.SetParent(CombatantList.transform, false);

				ActionDebuggerCharacterListItem adCharacter = go.GetComponent<ActionDebuggerCharacterListItem>();
				if(adCharacter)
				{
					adCharacter.SetCombatant(i, ArchetypeManager.Instance.archetypes[i].combatantPrefab, this);
				}
			}
		}
		else
		{
			// AI/Monster, use all allies/enemies
			for(int i = 0; i < ActionDebugger.AllEnemies.Count; ++i)
			{
				GameObject go = Instantiate(CombatantListItemPrefab);
				go.transform.SetParent(CombatantList.transform, false);

				ActionDebuggerCharacterListItem adCharacter = go.GetComponent<ActionDebuggerCharacterListItem>();
				if(adCharacter)
				{
					// Here i indexes ActionDebugger.AllEnemies, the same list CreateMonster reads
					// its monster_i from.
					adCharacter.SetCombatant(i, ActionDebugger.AllEnemies[i], this);
				}
			}
		}

		// The first entry is the default selection. For an archetype with no play cards and a
		// limit break, that entry is the limit break card.
		SelectedCard = CardPrefabs[0];
		UpdateCardName();

		if(reset)
		{
			// KeepAlive starts on, so Update heals the combatant fully every frame until the
			// toggle turns it off.
			KeepAlive = true;
			KeepAliveToggle.isOn = KeepAlive;

			PreventCharging = false;
			PreventChargingToggle.isOn = PreventCharging;

			AlwaysPerk = false;
			AlwaysPerkToggle.isOn = AlwaysPerk;

			MaxCard = false;
			MaxCardToggle.isOn = MaxCard;

			AccuracyModifier = 0f;
			AccuracyModifierSlider.value = 0f;

			AgilityModifier = 0f;
			AgilityModifierSlider.value = 0f;
		}
	}

	private void Update()
	{
		// With KeepAlive on, health is restored at the start of every frame.
		if(MyCombatant && KeepAlive)
		{
			HealthComponent health = MyCombatant.GetComponent<HealthComponent>();
			if(health)
			{
				health.DebugFullyHeal();
			}
		}

		// The selection is found by reference and the step wraps around: with 4 cards, Left or Up
		// from index 0 goes to 3. A card listed twice is found at its first position. If the
		// selection is not in the list, c stays -1 and nothing changes.
		if(Input.GetKeyUp(KeyCode.LeftArrow) || Input.GetKeyUp(KeyCode.UpArrow))
		{
			int c = -1;
			for(int i = 0; i < CardPrefabs.Count; i++)
			{
				if(SelectedCard == CardPrefabs[i])
				{
					c = i;
					break;
				}
			}

			if(c != -1)
			{
				c -= 1;
				if(c < 0)
				{
					c = CardPrefabs.Count - 1;
				}
				SelectedCard = CardPrefabs[c];
				UpdateCardName();
			}
		}
		// This is the same search, stepping forward: with 4 cards, Right or Down from index 3
		// gives 4, which is past Count - 1, so the index wraps to 0.
		if(Input.GetKeyUp(KeyCode.RightArrow) || Input.GetKeyUp(KeyCode.DownArrow))
		{
			int c = -1;
			for(int i = 0; i < CardPrefabs.Count; i++)
			{
				if(SelectedCard == CardPrefabs[i])
				{
					c = i;
					break;
				}
			}

			if(c != -1)
			{
				c += 1;
				if(c > CardPrefabs.Count - 1)
				{
					c = 0;
				}
				SelectedCard = CardPrefabs[c];
				UpdateCardName();
			}
		}
	}


	/// <summary>
	/// A null selection leaves both the label and the debugger's card unchanged.
	/// </summary>
	private void UpdateCardName()
	{
		if(SelectedCard)
		{
			CardName.text = SelectedCard.Title.Localise();
			ActionDebugger.SetCard(SelectedCard);
		}
	}

	/// <summary>
	/// This uses the same branch as Init. Player or Pit panels treat i as an archetype index; all
	/// other panels treat it as an index into ActionDebugger.AllEnemies.
	/// </summary>
	public void SelectCharacter(int i)
	{

		if (MyCombatant.Faction == Faction.Player || DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Pit)
        {
			StartCoroutine(CreatePlayerArchetype(i));
		}
		else
        {
			StartCoroutine(CreateMonster(i));
		}
		
	}

	IEnumerator CreatePlayerArchetype(int curr_archetype_i)
    {
		// get rid of any linegering wiggles and spraks
		ParticleSystem[] particles = GameObject.FindObjectsOfType<ParticleSystem>();
		foreach(ParticleSystem p in particles)
		{
			Destroy(p.gameObject);
		}

		int previous_perform_i = -1;
		int previous_perform_faction = -1;
		// The debugger's selected combatant is recorded by faction and index before the rebuild,
		// so that GetAllies can find its recreated counterpart afterwards.
		ActionDebugger.GetCurrCombatantFactionAndIndex(out previous_perform_faction, out previous_perform_i);

		Archetype new_archetype = ArchetypeManager.Instance.archetypes[curr_archetype_i];
		if (new_archetype)
		{
			OnDemandReferenceLoader loader = new OnDemandReferenceLoader();
			// Performer references are queued only when the reference has both a name and a bundle
			// name; otherwise nothing is added before Load.
			if (new_archetype.combatantPrefab.performerParent.Name != null && new_archetype.combatantPrefab.performerParent.AssetBundleName != null)
			{
				loader.AddReference(new_archetype.combatantPrefab.performerParent);

				// default perk cards needs to be added so performer prefab loads on spot
				var spawnedCombatants = new List<Combatant>();
				DungeonBase.AddPrefabsFromCards(ref spawnedCombatants, new_archetype.combatantPrefab);
				foreach (var combatant in spawnedCombatants)
				{
					loader.AddReference(combatant.performerParent);
				}
			}
			loader.Load();

			// wait till cards have all loaded
			while (loader.HasLoaded == false)
			{
				// The loop yields one frame per pass. A false return from loader.Update logs an
				// error and ends the wait, and the swap then continues anyway.
				if (loader.Update() == false)
				{
					Debug.LogError(@"Error loading character");
					break;
				}
				else if (loader.HasLoaded)
				{
					break; // loaded, so no wait
				}
				yield return 0;
			}

			if (MyCombatant)
			{
				// The faction recorded from the debugger, not MyCombatant's own faction, decides
				// which team performs the swap. Any value other than Player, including -1, goes to
				// the opponent team.
				if (previous_perform_faction == (int)Faction.Player)
				{
					DungeonFlow.Instance.PlayerTeam.SwapArchetypeForCombatant(MyCombatant, new_archetype);
				}
				else
				{
					DungeonFlow.Instance.OpponentTeam.SwapArchetypeForCombatant(MyCombatant, new_archetype);
				}
			}

			if (previous_perform_faction == (int)Faction.Player)
			{
				DungeonFlow.Instance.PlayerTeam.ResetQueue();
			}
			else
			{
				DungeonFlow.Instance.OpponentTeam.ResetQueue();
			}

			Game.Instance.DestroyStuff();
			Game.Instance.CreateStuff();
			Game.Instance.CreateEnemies();
			ActionDebugger.Reset();

			// re-select same performer
			if (previous_perform_faction != -1 && previous_perform_i != -1)
			{
				ActionDebugger.SelectedCombatant = Game.Instance.GetAllies((int)previous_perform_faction)[previous_perform_i];
				ActionDebugger.UpdateSelectedCard();
			}

			Game.Instance.InitialiseRound();
			Game.Instance.GameManager.BeginRound();

			// update player positions
			foreach (Combatant c in Game.Instance.Combatants)
			{
				if (c.Performer)
				{
					c.Performer.RunIntoPlace();
				}
			}
		}
	}

	/// <summary>
	/// Replaces this panel's combatant slot with AllEnemies[monster_i], loads its assets, and then
	/// runs the same teardown and restart as CreatePlayerArchetype.
	/// </summary>
	IEnumerator CreateMonster(int monster_i)
	{
		// find notch index to replace with new combatant
		List<Combatant> combatants = Game.Instance.GetEnemies((int)Faction.Player);
		// enemy_i is MyCombatant's position among the player's enemies, found by reference. For
		// example, if it is third in that list, enemy_i is 2, and slot 2 of ActionDebugger.Enemies
		// is replaced.
		int enemy_i = 0;
		foreach (Combatant c in combatants)
		{
			if (c == this.MyCombatant)
			{
				break;
			}
			enemy_i++;
		}

		
		ActionDebugger.Enemies[enemy_i].combatant = ActionDebugger.AllEnemies[monster_i];

		// Each yield return StartCoroutine waits for its load to finish before the next one
		// starts. The performer, each spawned combatant's performer and card weapons, the
		// combatant's own card weapons and its limit break weapon therefore load one after
		// another.
		if (ActionDebugger.Enemies[enemy_i].combatant.performerParent.Name != null && ActionDebugger.Enemies[enemy_i].combatant.performerParent.AssetBundleName != null)
		{
			// load performer prefab
			yield return StartCoroutine(ActionDebugger.Enemies[enemy_i].combatant.performerParent.Load(this));

			List<Combatant> spawned_combatants = new List<Combatant>();
			DungeonBase.AddPrefabsFromCards(ref spawned_combatants, ActionDebugger.Enemies[enemy_i].combatant);

			foreach (Combatant c in spawned_combatants)
			{
				// load performer
				yield return StartCoroutine(c.performerParent.Load(this));

				// load weapon
				foreach (GameObject card in c.CardPrefabs)
				{
					if (card)
					{
						Card card_component = card.GetComponent<Card>();
						if (card_component)
						{
							yield return StartCoroutine(card_component.onDemandWeaponPrefab.Load(this));
						}
					}
				}
			}

			// new game treats all performers as having equal sprite status to primary combatant, so all equipped cards must get their wep load loaded
			// load weapon
			foreach (GameObject card in ActionDebugger.Enemies[enemy_i].combatant.CardPrefabs)
			{
				if (card)
				{
					Card card_component = card.GetComponent<Card>();
					if (card_component)
					{
						yield return StartCoroutine(card_component.onDemandWeaponPrefab.Load(this));
					}
				}
			}

			if (ActionDebugger.Enemies[enemy_i].combatant.LimitBreakCardPrefab)
			{
				Card card_component = ActionDebugger.Enemies[enemy_i].combatant.LimitBreakCardPrefab.GetComponent<Card>();
				if (card_component)
				{
					yield return StartCoroutine(card_component.onDemandWeaponPrefab.Load(this));
				}
			}
		}

		// get rid of any linegering wiggles and spraks
		ParticleSystem[] particles = GameObject.FindObjectsOfType<ParticleSystem>();
		foreach (ParticleSystem p in particles)
		{
			Destroy(p.gameObject);
		}

		int previous_perform_i = -1;
		int previous_perform_faction = -1;
		ActionDebugger.GetCurrCombatantFactionAndIndex(out previous_perform_faction, out previous_perform_i);
		// Unlike CreatePlayerArchetype, this resets only the player team's queue, whatever faction
		// was recorded.
		DungeonFlow.Instance.PlayerTeam.ResetQueue();
		Game.Instance.DestroyStuff();
		Game.Instance.CreateStuff();
		Game.Instance.CreateEnemies();
		ActionDebugger.Reset();

		// re-select same performer
		if (previous_perform_faction != -1 && previous_perform_i != -1)
		{
			ActionDebugger.SelectedCombatant = Game.Instance.GetAllies((int)previous_perform_faction)[previous_perform_i];
			ActionDebugger.UpdateSelectedCard();
		}

		Game.Instance.InitialiseRound();
		Game.Instance.GameManager.BeginRound();

		// update player positions
		foreach (Combatant c in Game.Instance.Combatants)
		{
			if(c.Performer)
			{
				c.Performer.RunIntoPlace();
			}
		}
	}

	/// <summary>
	/// Builds a playable copy of the selected card through the combatant and keeps that object in
	/// CardInstance for DoCardAction or CancelCardAction. With nothing selected it returns null and
	/// leaves CardInstance unchanged.
	/// </summary>
	public Card CreateCardInstance()
	{
		if(SelectedCard)
		{
			CardInstance = MyCombatant.CreateAndSetUpCard(SelectedCard.gameObject);
			return CardInstance.GetComponent<Card>();
		}

		return null;
	}

	public void DoCardAction()
	{
		// The card is played only when a card is selected and the performer has finished its
		// current action; the debugger's card is set back to the selection either way.
		if(SelectedCard && MyCombatant.Performer.HasFinishedCurrentAction())
		{
			Game.Instance.GameManager.DebugPlayCard(MyCombatant, CardInstance.GetComponent<Card>());
		}

		ActionDebugger.SetCard(SelectedCard);
	}

	public void CancelCardAction()
	{
		// CardInstance is cleared so that later calls do not reuse the destroyed object.
		if(CardInstance)
		{
			Destroy(CardInstance);
			CardInstance = null;
		}

		ActionDebugger.SetCard(SelectedCard);
	}

	public void AdvanceTurn()
	{
		// Each combatant receives OnActionComplete with this panel's combatant as the argument,
		// and its active effects receive AdvanceNotches. DontRequireReceiver stops objects without
		// a handler from raising an error.
		foreach(Combatant c in Game.Instance.Combatants)
		{
			c.BroadcastMessage("OnActionComplete", MyCombatant, SendMessageOptions.DontRequireReceiver);
			c.SendMessageToActiveEffects("AdvanceNotches");
		}
	}

	public void DoIntro()
	{
		if(MyCombatant && MyCombatant.Performer)
		{
			MyCombatant.Performer.DoIntro();
		}
	}

	public void JumpToCard()
	{
	}

	public void SetAlmostDead()
	{
		if (MyCombatant)
		{
			HealthComponent health = MyCombatant.GetComponent<HealthComponent>();
			if (health)
			{
				health.DebugSetAlmostDead();
			}
		}
	}

	public void ToggleSpeed()
	{
		// SlowDown indexes SlowDownSpeeds and cycles through it: with three speeds it goes 0, 1,
		// 2, then back to 0. The label shows the chosen speed followed by x, such as 2x.
		ActionDebugger.Instance.SlowDown += 1;

		//roll round
		if (ActionDebugger.Instance.SlowDown >= ActionDebugger.Instance.SlowDownSpeeds.Length)
		{
			ActionDebugger.Instance.SlowDown = 0;
		}

		SlowDownText.text = string.Format("{0}x",ActionDebugger.Instance.SlowDownSpeeds[ActionDebugger.Instance.SlowDown]);
	}

	public Text CharacterName;

	public Text CardName;

	public Text SlowDownText;

	/// <summary>Filters the combatant list by name.</summary>
	public InputField CombatantFilterText;

	/// <summary>Holds a row per card of the combatant, made from CardListItemPrefab.</summary>
	public Transform CardList;

	public GameObject CardListItemPrefab;

	/// <summary>Holds a row per archetype or monster to swap in, made from CombatantListItemPrefab.</summary>
	public Transform CombatantList;

	public GameObject CombatantListItemPrefab;

	public Toggle KeepAliveToggle;

	public Toggle PreventChargingToggle;

	public Toggle AlwaysPerkToggle;

	public Toggle MaxCardToggle;

	public Slider AccuracyModifierSlider;

	public Slider AgilityModifierSlider;

	/// <summary>
	/// This is set by Init; UpdateCardName, DoCardAction and the swap coroutines all rely on it.
	/// </summary>
	private ActionDebugger ActionDebugger;

	public Combatant MyCombatant { get; private set; }

	/// <summary>The cards this combatant can play here, the limit break card last.</summary>
	private List<Card> CardPrefabs = new List<Card>();

	private Card SelectedCard;

	/// <summary>The card made by CreateCardInstance, waiting to be played or cancelled.</summary>
	private GameObject CardInstance;
}
