/// <summary>
/// Banner placement values that start at 1, so zero has no name.
/// </summary>
public enum IronSourceBannerPosition
{
	TOP = 1,
	BOTTOM = 2
}
