/// <summary>
/// Three statuses for a daily login item, numbered 0 to 2: Past, Current, then Future.
/// </summary>
public enum DailyLoginItemStatus
{
	Past,
	Current,
	Future
}
