/// <summary>
/// Four banner size values numbered 1 to 4, so zero has no name.
/// </summary>
public enum IronSourceBannerSize
{
	BANNER = 1,
	LARGE_BANNER = 2,
	RECTANGLE_BANNER = 3,
	TABLET_BANNER = 4
}
