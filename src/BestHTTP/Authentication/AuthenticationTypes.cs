/*
 * Authentication scheme labels, where Unknown is zero and so is the default.
 */
namespace BestHTTP.Authentication
{
	public enum AuthenticationTypes
	{
		Unknown,
		Basic,
		Digest
	}
}
