/*
 * Contract supplying replacement decks as GameObject lists, player decks chosen by Archetype and
 * enemy decks by integer index.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Onboarding
{
	public interface IOverrideDeck
	{
		List<GameObject> GetPlayerDeck(Archetype a);

		List<GameObject> GetEnemyDeck(int i);
	}
}
