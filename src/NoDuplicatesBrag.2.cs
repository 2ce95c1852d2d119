/// <summary>
/// At battle start, clears Failed and then fails the brag if any player team member's deck holds
/// two or more cards with the same Id. It stops at the first duplicate it finds, and checks nothing
/// when DungeonFlow or the team is missing.
/// </summary>
public class NoDuplicatesBrag : BragBase
{
    public NoDuplicatesBrag()
        : base()
    {
    }

    public override string TextTag
    {
        get
        {
            return "BRAG_NO_DUPLICATES";
        }
    }

    public override string Description
    {
        get
        {
            return "BRAG_OBJECTIVE_NO_DUPLICATES".Localise();
        }
    }

    public override void OnBattleBegin()
    {
        Failed = false;
        
        if (DungeonFlow.Instance != null && DungeonFlow.Instance.PlayerTeam != null && DungeonFlow.Instance.PlayerTeam.Members != null)
        {
            foreach (CombatTeamMember member in DungeonFlow.Instance.PlayerTeam.Members)
            {
                foreach (Card card in member.Archetype.Deck)
                {
                    if (member.Archetype.Deck.FindAll(x => x.Id == card.Id).Count > 1)
                    {
                        Failed = true;
                        return;
                    }
                }
            }
        }
    }
}
