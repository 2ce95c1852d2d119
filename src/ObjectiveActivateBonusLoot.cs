/*
 * Quest objective that counts bonus loot activations and takes the player to where that happens.
 * Description chooses a localised text from quantity, and Go moves the world map to the tavern,
 * then either quits the quest UI during the bounty onboarding step or opens the tavern's bounty
 * location.
 */
using UnityEngine;

#region Objectives
/******************************************************************************************/
public class ObjectiveActivateBonusLoot : ObjectiveBase
{
    public int OnBonusLootActivated() { return AddProgress(); }

    public override string Description
    {
        get
        {
            // Any quantity of 1 or less, including 0, gets the single-activation text.
            if (quantity > 1)
            {
                return string.Format("Activate bonus loot {0} times (bounties)".Localise("DM_ACTIVATE_BONUS_LOOT"), quantity);
            }
            return "Activate bonus loot once (bounties)".Localise("DM_ACTIVATE_BONUS_LOOT_ONCE");
        }
    }

    public override void Go()
    {
        StartCoroutine(WorldMap.Instance.GoToTavern());

        if (Onboarding.OnboardingManager.Instance.GetStep<Onboarding.BountyIntro>() != null)
        {
            QuestUI.Instance.SM.SendEvent("Quit");
        } else
        {
            // Find returns null when no sub-location is the bounty one, and the check below then
            // skips the click.
            PathedMapLocation ml = WorldMap.Instance.tavernSubLocations.Find(x => x.location == FrontEnd.MapLocation.Bounty);
            if (ml)
            {
                ml.OnClickFromCode();
            }
        }
    }
}
/******************************************************************************************/
#endregion
