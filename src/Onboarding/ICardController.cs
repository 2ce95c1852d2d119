/*
 * Contract with two yes/no queries: whether cards may show at all, and whether card i may.
 */
using Onboarding;

namespace Onboarding
{
	public interface ICardController
	{
		bool CanShowCards();

		bool CanShowCard(int i);
	}
}
