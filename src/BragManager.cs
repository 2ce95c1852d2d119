/*
 * Holds the brags in play and passes every battle event on to them. Regular brags and daily quest
 * brags are kept in separate lists. Each On method copies ActiveBrags, adds the daily quest brags
 * and calls the same hook on each one, so a brag that is in both lists gets the event twice.
 * Completion queries look only at ActiveBrags.
 */
using System.Collections.Generic;
using System.Linq;

public class BragManager : Singleton<BragManager>
{
    protected override bool Persistent { get => true; }

    public List<BragBase> ActiveBrags;
    public List<BragBase> ActiveDailyQuestBrags;

    /// <summary>
    /// Battle keys the guild-war server has awarded for the current brag, as last reported.
    /// </summary>
    public int TotalBattleKeysAwarded { get; set; }

    /// <summary>
    /// Whether the last guild-war battle raised TotalBattleKeysAwarded.
    /// </summary>
    public bool WasAwardedBattleKey { get; set; }

    public BragManager()
        : base()
    {
        ActiveBrags = new List<BragBase>();
        ActiveDailyQuestBrags = new List<BragBase>();
    }

    /// <summary>
    /// This is also true when no brag with this id is registered, because IsBragCompleted then
    /// returns false.
    /// </summary>
    public bool IsBragFailed(string bragId)
    {
        return !IsBragCompleted(bragId);
    }

    /// <summary>
    /// True if any registered brag with this id has not failed; daily quest brags are not checked.
    /// If two brags share an id and one has failed but the other has not, the result is still true.
    /// </summary>
    public bool IsBragCompleted(string bragId)
    {
        return ActiveBrags.Where(x => x.Id == bragId).Any(x => x.Completed);
    }

    /// <summary>
    /// A brag already in the list is ignored, so ActiveBrags notifies each brag once per event.
    /// </summary>
    public void RegisterBrag(BragBase brag)
    {
        if (!ActiveBrags.Contains(brag))
        {
            ActiveBrags.Add(brag);
        }
    }

    /// <summary>
    /// Unlike RegisterBrag, this does not check for duplicates. A brag added twice gets each event
    /// twice, and DeregisterDailyQuestBrag removes only one of its entries.
    /// </summary>
    public void RegisterDailyQuestBrag(BragBase brag)
    {
        ActiveDailyQuestBrags.Add(brag);
    }

    public void DeregisterDailyQuestBrag(BragBase brag)
    {
        if (ActiveDailyQuestBrags.Contains(brag))
        {
            ActiveDailyQuestBrags.Remove(brag);
        }
    }

    public void OnCardUsed(Card card)
    {
        // The loop runs over a copy, so a handler can register or deregister brags without
        // breaking the loop. Such changes take effect from the next event.
        List<BragBase> brags = new List<BragBase>(ActiveBrags);
        brags.AddRange(ActiveDailyQuestBrags);

        foreach (BragBase brag in brags)
        {
            brag.OnCardUsed(card);
        }
    }

    public void OnArchetypeChosen(Archetype archetype)
    {
        List<BragBase> brags = new List<BragBase>(ActiveBrags);
        brags.AddRange(ActiveDailyQuestBrags);

        foreach (BragBase brag in brags)
        {
            brag.OnArchetypeChosen(archetype);
        }
    }

    public void OnCheckArchetypeHealth()
    {
        List<BragBase> brags = new List<BragBase>(ActiveBrags);
        brags.AddRange(ActiveDailyQuestBrags);

        foreach (BragBase brag in brags)
        {
            brag.OnCheckArchetypeHealth();
        }
    }

    public void OnArchetypeKilledByEffect(Combatant combatant, List<Card.ECardEffect> effects)
    {
        List<BragBase> brags = new List<BragBase>(ActiveBrags);
        brags.AddRange(ActiveDailyQuestBrags);

        foreach (BragBase brag in brags)
        {
            brag.OnArchetypeKilledByEffect(combatant, effects);
        }
    }

    public void OnArchetypeResurrected(Combatant combatant)
    {
        List<BragBase> brags = new List<BragBase>(ActiveBrags);
        brags.AddRange(ActiveDailyQuestBrags);

        foreach (BragBase brag in brags)
        {
            brag.OnArchetypeResurrected(combatant);
        }
    }

    public void OnTurnsElapsed(int turns)
    {
        List<BragBase> brags = new List<BragBase>(ActiveBrags);
        brags.AddRange(ActiveDailyQuestBrags);

        foreach (BragBase brag in brags)
        {
            brag.OnTurnsElapsed(turns);
        }
    }

    public void OnBattleResolved()
    {
        List<BragBase> brags = new List<BragBase>(ActiveBrags);
        brags.AddRange(ActiveDailyQuestBrags);

        foreach (BragBase brag in brags)
        {
            brag.OnBattleResolved();
        }
    }

    public void OnBattleBegin()
    {
        List<BragBase> brags = new List<BragBase>(ActiveBrags);
        brags.AddRange(ActiveDailyQuestBrags);

        foreach (BragBase brag in brags)
        {
            brag.OnBattleBegin();
        }
    }

    public void OnBattleEnd(DungeonFlow.EGameMode gameMode, bool victory)
    {
        List<BragBase> brags = new List<BragBase>(ActiveBrags);
        brags.AddRange(ActiveDailyQuestBrags);

        foreach (BragBase brag in brags)
        {
            brag.OnBattleEnd(gameMode, victory);
        }
    }
}
