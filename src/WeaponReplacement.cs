using System;

/// <summary>
/// A hero's own look for a weapon: wherever the base weapon would be held, the replacement is held
/// instead.
/// </summary>
[Serializable]
public class WeaponReplacement
{
	public OnDemandGameObject onDemandBaseWeapon;

	public OnDemandGameObject onDemandReplacementWeapon;
}
