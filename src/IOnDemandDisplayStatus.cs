/// <summary>
/// Contract that exposes one read-only flag telling whether the object is ready to display.
/// </summary>
public interface IOnDemandDisplayStatus
{
	bool isReadyToDisplay { get; }
}
