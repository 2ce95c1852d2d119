/// <summary>
/// Guild positions numbered 0 to 3, with Leader first and Member last.
/// </summary>
public enum EGuildPosition
{
	Leader,
	CoLeader,
	Elder,
	Member
}
