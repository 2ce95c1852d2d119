/// <summary>
/// Why a card cannot be evolved now, or NoError when it can.
/// </summary>
public enum EvolveErrorCode
{
	NoError,
	ArtisanNeedsTraining,
	NotEnoughDupes,
	NotEnoughMaterials
}
