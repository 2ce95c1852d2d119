/// <summary>
/// What a star objective counts stars of: a whole location, or dungeons of one difficulty.
/// </summary>
public enum EType
{
	Location,
	NormalDungeon,
	EliteDungeon,
	EpicDungeon
}
