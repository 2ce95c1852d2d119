/*
 * Contract that pairs a yes/no entry check for each DungeonBase with a parameterless ShowMessage
 * method.
 */
using static FrontEnd;

namespace Onboarding
{
	public interface IPreventDungeonEntry
	{
		bool CanEnterDungeon(DungeonBase d);

		void ShowMessage();
	}
}
