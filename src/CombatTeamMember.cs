/// <summary>
/// One hero of a team taken into a dungeon: which hero, whether the AI plays it, and the combatant
/// it became once the battle started.
/// </summary>
public class CombatTeamMember
{
	public Archetype Archetype;

	/// <summary>The AI plays this hero's cards for the player.</summary>
	public bool AutoPlay;

	/// <summary>A hero lent by a guild mate rather than one of the player's own.</summary>
	public bool IsGuildHero;

	/// <summary>The hero in the current battle; null until the battle has set it up.</summary>
	public Combatant Combatant;

	public CombatTeamMember(Archetype archetype, bool auto_play, bool is_guild_hero)
	{
		Archetype = archetype;
		AutoPlay = auto_play;
		IsGuildHero = is_guild_hero;
	}

	public bool IsAlive()
	{
		return Combatant != null && Combatant.GetHealthDecimal() > 0f;
	}
}
