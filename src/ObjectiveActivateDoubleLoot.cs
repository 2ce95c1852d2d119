/*
 * Quest objective counting double loot activations in the campaign; Go opens the dungeon picker so
 * the player can reach one.
 */
using UnityEngine;

#region Objectives
/******************************************************************************************/
public class ObjectiveActivateDoubleLoot : ObjectiveBase
{
    public int OnDoubleLootActivated() { return AddProgress(); }

    public override string Description
    {
        get
        {
            if (quantity > 1)
            {
                return string.Format("Activate double loot {0} times (campaign)".Localise("DM_ACTIVATE_DOUBLE_LOOT"), quantity);
            }
            return "Activate double loot once (campaign)".Localise("DM_ACTIVATE_DOUBLE_LOOT_ONCE");
        }
    }

    public override void Go()
    {
        GoToRelevantDungeonUI.Open(
            () => SetUpTeam(),
            (d, diff) => diff == DungeonBase.EDungeonDifficulty.NORMAL
        );
    }
}
/******************************************************************************************/
#endregion
