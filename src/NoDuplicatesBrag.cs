using UnityEngine;

public class NoDuplicatesBrag : BragBase
{
    // Creates an instance of the NoDuplicatesBrag class.
    public NoDuplicatesBrag()
    {
    }

    // Gets the text tag for this instance of the brag.
    public override string TextTag
    {
        get
        {
            return "BRAG_NO_DUPLICATES";
        }
    }

    // Gets the description for this instance of the brag.
    public override string Description
    {
        get
        {
            return "BRAG_OBJECTIVE_NO_DUPLICATES".Localise();
        }
    }

    // Process the battle beginning.
    public override void OnBattleBegin()
    {
        // Reset at the start of each battle, so a failure from an earlier battle never carries
        // over.
        Failed = false;
        // With no dungeon, team or member list the brag stays passed rather than throwing.
        if (DungeonFlow.Instance != null
            && DungeonFlow.Instance.PlayerTeam != null
            && DungeonFlow.Instance.PlayerTeam.Members != null)
        {
            foreach (CombatTeamMember combatTeamMember in DungeonFlow.Instance.PlayerTeam.Members)
            {
                // Duplicates are only counted within one member's deck; the same card in two
                // members' decks does not fail.
                foreach(Card card in combatTeamMember.Archetype.Deck)
                {
                    //use the id as this is the card ID, not the instance ID
                    if (combatTeamMember.Archetype.Deck.FindAll(x => x.Id == card.Id).Count > 1)
                    {
                        // One duplicate is enough, so the scan stops at the first one found.
                        Failed = true;
                        return;
                    }
                }
            }
        }
    }
}
