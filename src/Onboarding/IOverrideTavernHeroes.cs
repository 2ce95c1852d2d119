/*
 * Contract keyed on a hiring flag that says whether tavern heroes are restricted and which single
 * Archetype is allowed.
 */
namespace Onboarding
{
	public interface IOverrideTavernHeroes
	{
		Archetype GetAllowedArchetype(bool hiring);

		bool RestrictTavernHeroes(bool hiring);
	}
}
