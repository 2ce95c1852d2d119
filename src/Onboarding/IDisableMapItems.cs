/*
 * Contract that says, for each FrontEnd.MapLocation passed in, whether that location counts as
 * disabled.
 */
using static FrontEnd;

namespace Onboarding
{
	public interface IDisableMapItems
	{
		bool IsDisabled(FrontEnd.MapLocation location);
	}
}
