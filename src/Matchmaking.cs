using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using BestHTTP;
using Newtonsoft.Json;

public partial class Matchmaking : Singleton<Matchmaking>
{
    /// <summary>
    /// A matched arena opponent: who it is, its loaded player (heroes and decks) and its
    /// difficulty tier, which indexes Pit's win and loss points.
    /// </summary>
    public partial class Opponent
    {
        public string playerId;
        public int difficulty;
        public Player player;
    }

    // Player prefab that opponents' data is loaded into
    public Player playerPrefab;
    // Fraction of card levels used when building opponent decks
    public float cardLevelPercent;

    // The last matchmaking result; null while a search runs
    public List<Opponent> Opponents { get; private set; }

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

        // Each match carries the opponent's id, difficulty tier and player data; the player is
        // loaded under this object, so the next search destroys it.
        List<Opponent> opponents = new List<Opponent>();
        List<Dictionary<string, object>> matches = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response.DataAsText);
        if (matches != null)
        {
            foreach (Dictionary<string, object> match in matches)
            {
                Opponent opponent = new Opponent();
                opponent.playerId = Convert.ToString(match["playerId"]);
                opponent.difficulty = match.ContainsKey("difficulty") ? Convert.ToInt32(match["difficulty"]) : 0;

                GameObject go = Instantiate(playerPrefab.gameObject);
                go.transform.SetParent(transform);
                yield return StartCoroutine(go.GetComponent<Player>().Deserialize(JsonConvert.SerializeObject(match["player"])));
                opponent.player = go.GetComponent<Player>();

                opponents.Add(opponent);
            }
        }

        ValidateDecks(opponents);
        Opponents = opponents;
        Singleton<ConnectingUI>.Instance.Pop();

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
