using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The heroes a side takes into a dungeon (DungeonFlow.PlayerTeam, and OpponentTeam in player
/// versus player battles), in the order they take their turns. The player can change which of
/// their heroes picks a card first; ResetQueue goes back to the order they were chosen in.
/// </summary>
public class CombatTeam
{
	public List<CombatTeamMember> Members = new List<CombatTeamMember>();

	/// <summary>The player the team belongs to, for an opponent's team; null for the local player.</summary>
	public Player player;

	/// <summary>How many heroes the team may hold.</summary>
	public int PartySize { get; private set; }

	// The members in the order they play; Members keeps the order they were chosen in.
	private List<CombatTeamMember> activeOrder = new List<CombatTeamMember>();

	public void Initialise(int party_size)
	{
		PartySize = party_size;
		Members.Clear();
		activeOrder.Clear();
		player = null;
	}

	public CombatTeamMember AddTeamMember(Archetype archetype, bool auto_play)
	{
		return AddTeamMember(archetype, auto_play, false);
	}

	/// <summary>
	/// Adds a hero; a full team refuses more of the player's own (and logs it). A guild mate's hero
	/// joins a full party (the boss lair's ally).
	/// </summary>
	public CombatTeamMember AddTeamMember(Archetype archetype, bool auto_play, bool is_guild_hero)
	{
		if (!is_guild_hero && PartySize > 0 && Members.FindAll(x => !x.IsGuildHero).Count >= PartySize)
		{
			Debug.LogError("Team is full, can't add " + archetype);
			return null;
		}

		CombatTeamMember member = new CombatTeamMember(archetype, auto_play, is_guild_hero);
		Members.Add(member);
		activeOrder.Add(member);
		return member;
	}

	public CombatTeamMember GetMember(Combatant combatant)
	{
		if (combatant == null)
		{
			return null;
		}
		return Members.Find(x => x.Combatant == combatant);
	}

	public bool IsMember(Combatant combatant)
	{
		return GetMember(combatant) != null;
	}

	public bool IsPlayerControlled(Combatant combatant)
	{
		CombatTeamMember member = GetMember(combatant);
		return member != null && !member.AutoPlay;
	}

	/// <summary>Where the member stands in the playing order; members not in the team come last.</summary>
	public int GetActiveOrder(CombatTeamMember member)
	{
		int index = activeOrder.IndexOf(member);
		return index >= 0 ? index : activeOrder.Count;
	}

	/// <summary>The first hero in playing order who is still standing.</summary>
	public CombatTeamMember GetFirstActiveMember()
	{
		foreach (CombatTeamMember member in activeOrder)
		{
			if (member.IsAlive())
			{
				return member;
			}
		}
		return activeOrder.Count > 0 ? activeOrder[0] : null;
	}

	/// <summary>The living heroes the player plays, in playing order.</summary>
	public List<CombatTeamMember> GetPlayerControlledHeroes()
	{
		return activeOrder.FindAll(x => !x.AutoPlay && x.IsAlive());
	}

	public int GetNumberPlayerControlledHeroes()
	{
		return GetPlayerControlledHeroes().Count;
	}

	public List<CombatTeamMember> GetAutoPlayHeroes()
	{
		return activeOrder.FindAll(x => x.AutoPlay);
	}

	public bool HasAutoPlayHeroes()
	{
		return GetAutoPlayHeroes().Count > 0;
	}

	public List<CombatTeamMember> GetDeadMembers()
	{
		return Members.FindAll(x => x.Combatant != null && !x.IsAlive());
	}

	/// <summary>The team's health as a percentage (0-100): the average of its heroes, the fallen counting as 0.</summary>
	public float GetTeamHealthPercent()
	{
		if (Members.Count == 0)
		{
			return 0f;
		}

		float total = 0f;
		foreach (CombatTeamMember member in Members)
		{
			if (member.Combatant)
			{
				total += member.Combatant.GetHealthDecimal();
			}
		}
		return total / Members.Count * 100f;
	}

	/// <summary>
	/// Moves the first player-played hero to the back of the playing order, so the next one picks
	/// its card first, and updates the turn order of the battle.
	/// </summary>
	public void CycleActiveMemberOrder()
	{
		List<CombatTeamMember> players = GetPlayerControlledHeroes();
		if (players.Count < 2)
		{
			return;
		}

		CombatTeamMember first = players[0];
		activeOrder.Remove(first);
		activeOrder.Add(first);

		if (Game.Instance)
		{
			Game.Instance.GameManager.CalculateTurnOrder();
		}
	}

	/// <summary>Back to the order the heroes were chosen in.</summary>
	public void ResetQueue()
	{
		activeOrder = new List<CombatTeamMember>(Members);
	}

	/// <summary>Gives the combatant's place in the team to another hero (used by the action debugger).</summary>
	public void SwapArchetypeForCombatant(Combatant combatant, Archetype archetype)
	{
		CombatTeamMember member = GetMember(combatant);
		if (member != null)
		{
			member.Archetype = archetype;
		}
	}
}
