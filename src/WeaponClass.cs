/// <summary>
/// The kind of weapon a WeaponAttacher holds. ThrowLight weapons are thrown as projectiles; a
/// Shield is sheathed while its bearer shields.
/// </summary>
public enum WeaponClass
{
	Melee,
	ThrowLight,
	Shield
}
