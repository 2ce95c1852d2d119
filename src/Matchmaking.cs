using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using BestHTTP;

public partial class Matchmaking : Singleton<Matchmaking>
{
    public partial class Opponent
    {
    }

    public Matchmaking()
    {
        cardLevelPercent = 0.5f;
    }

    public void FindMatches(Action on_match)
    {
        // Clears previous opponents and their child objects before requesting new ones.
        Opponents = null;

        foreach(Transform child in transform)
        {
            Destroy(child.gameObject);
        }

        // No request is made without the Pit, so on_match never fires.
        if(!Singleton<Pit>.Instance)
           return;

        var request = string.Format("v1/matchmaking/getmatches?player={0}&sessionKey={1}",
            Singleton<Session>.Instance.PlayerId, Singleton<Session>.Instance.SessionKey);

    	var req = new HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri(request)), HTTPMethods.Get, (r,s) =>
        {
            if(s != null)
            {
				Debug.Log(s.DataAsText);
                // The callback runs in a coroutine so on_match fires a frame after the response
                // arrives.
                StartCoroutine(OnFoundMatches(s, on_match));
            }
            else
			{
                // On a failed response only the connecting indicator is popped and on_match is not
                // called.
                Singleton<ConnectingUI>.Instance.Pop();
			}
       	});

        Singleton<HTTPRequestManager>.Instance.AddRequest(req, true);
        Singleton<ConnectingUI>.Instance.Push();
    }

    IEnumerator OnFoundMatches(HTTPResponse response, Action on_match)
    {
        yield return null;

        if(on_match != null)
            on_match();
    }

    public void ValidateDecks(List<Opponent> opponents)
    {
        foreach(var opponent in opponents)
        {
            if(opponent.player)
            {
                foreach(var archetype in opponent.player.Archetypes)
                {
                    // Iterates backwards so removing a card does not skip the next one.
                    for(int i = archetype.Deck.Count - 1; i >= 0 ; --i)
                    {
                        var card = archetype.Deck[i];
                        if(!archetype.CanEquip(card))
                        {
                            archetype.Deck.RemoveAt(i);
                        }
                    }

                    // Each pruned deck is refilled with starting cards by a coroutine on the
                    // opponent's player.
                    opponent.player.StartCoroutine(opponent.player.FillMissingDeckSlotsWithStartingCards());
                }
            }
        }
    }
}
