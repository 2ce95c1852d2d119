/// <summary>
/// Marks the component that decides when each combatant may pick a card, charge and act (the
/// battle's SynchronizedGame).
/// </summary>
public interface ICombatantActivityManager
{
}
