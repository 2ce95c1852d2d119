using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// An arena or duel opponent card: the player's name and fame level, the two heroes they will
/// field, and the points a win against them is worth. Either hero can be cycled through the
/// opponent's other heroes, or both re-picked at random.
/// </summary>
public class PitOpponentUI : MonoBehaviour
{
    public Text playerName;
    public Text fameLevel;
    public GameObject pointsContainer;
    public Text points;

    // Each holds a HeroCollectionItem, made from heroCardPrefab when the prefab has none
    public Transform Hero1Parent;
    public Transform Hero2Parent;
    public HeroCollectionItem heroCardPrefab;

    public Button battleButton;
    public GameObject selectButton;
    public GameObject refreshButton;

    private Matchmaking.Opponent opponent;

    public Archetype Archetype1 { get; private set; }
    public Archetype Archetype2 { get; private set; }

    public Matchmaking.Opponent Opponent
    {
        get { return opponent; }
        set
        {
            opponent = value;

            // The opponent defends with the first two heroes of their roster.
            List<Archetype> roster = Roster();
            Archetype1 = roster.Count > 0 ? roster[0] : null;
            Archetype2 = roster.Count > 1 ? roster[1] : null;

            RefreshUI();
        }
    }

    private List<Archetype> Roster()
    {
        if (opponent == null || !opponent.player || opponent.player.Archetypes == null)
        {
            return new List<Archetype>();
        }
        return opponent.player.Archetypes;
    }

    public void CopyInfo(PitOpponentUI other)
    {
        opponent = other.opponent;
        Archetype1 = other.Archetype1;
        Archetype2 = other.Archetype2;
        RefreshUI();
    }

    public void CycleArchetype1()
    {
        Archetype1 = NextArchetype(Archetype1, Archetype2);
        ShowHero(Hero1Parent, Archetype1);
    }

    public void CycleArchetype2()
    {
        Archetype2 = NextArchetype(Archetype2, Archetype1);
        ShowHero(Hero2Parent, Archetype2);
    }

    /// <summary>
    /// Picks two different heroes of the opponent at random.
    /// </summary>
    public void RefreshArchetypes()
    {
        List<Archetype> roster = new List<Archetype>(Roster());
        if (roster.Count >= 2)
        {
            int first = Random.Range(0, roster.Count);
            Archetype1 = roster[first];
            roster.RemoveAt(first);
            Archetype2 = roster[Random.Range(0, roster.Count)];
        }
        RefreshUI();
    }

    /// <summary>
    /// The hero after current in the roster, wrapping round and skipping the other slot's hero;
    /// current itself when there is no other choice.
    /// </summary>
    private Archetype NextArchetype(Archetype current, Archetype other)
    {
        List<Archetype> roster = Roster();
        if (roster.Count == 0)
        {
            return current;
        }

        int start = roster.IndexOf(current);
        for (int step = 1; step <= roster.Count; step++)
        {
            Archetype candidate = roster[(start + step + roster.Count) % roster.Count];
            if (candidate != other)
            {
                return candidate;
            }
        }
        return current;
    }

    private void RefreshUI()
    {
        if (opponent != null && opponent.player)
        {
            playerName.text = opponent.player.PlayerName;
            if (fameLevel)
            {
                // Stored zero-based, shown one-based
                fameLevel.text = (opponent.player.FameLevel + 1).ToString();
            }
        }

        if (points && opponent != null && Singleton<Pit>.Instance &&
            opponent.difficulty >= 0 && opponent.difficulty < Singleton<Pit>.Instance.winPoints.Count)
        {
            points.text = string.Format("+{0}", Singleton<Pit>.Instance.winPoints[opponent.difficulty]);
        }

        ShowHero(Hero1Parent, Archetype1);
        ShowHero(Hero2Parent, Archetype2);
    }

    private void ShowHero(Transform parent, Archetype archetype)
    {
        if (parent == null)
        {
            return;
        }

        // The card is reused, so click handlers added to it survive a cycle.
        HeroCollectionItem card = parent.GetComponentInChildren<HeroCollectionItem>(true);
        if (card == null)
        {
            card = Instantiate(heroCardPrefab);
            card.transform.SetParent(parent, false);
        }

        card.gameObject.SetActive(archetype != null);
        if (archetype != null)
        {
            card.Archetype = archetype;
        }
    }
}
