/// <summary>
/// A card effect or charge whose values grow with the level of the card or ability that casts it.
/// </summary>
public interface ICardLevelUp
{
	/// <summary>Sets the effect's values to those of the given level.</summary>
	void ComputeLevelValues(int level);

	/// <summary>The effect's value at the given level, as shown in level-up descriptions.</summary>
	string GetLevelValueDescription(int level);
}
