/// <summary>
/// Guild access modes where Open is zero, so an unset value reads as Open.
/// </summary>
public enum EGuildAccess
{
	Open,
	Closed,
	InviteOnly
}
