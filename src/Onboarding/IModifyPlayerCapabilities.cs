/*
 * Contract with one parameterless yes/no query on whether perking is allowed.
 */
namespace Onboarding
{
	public interface IModifyPlayerCapabilities
	{
		bool CanPerk();
	}
}
