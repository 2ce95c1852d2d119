/*
 * A weighted drop reward for feeder cards. For each card picked by the base class, it adds that
 * count to the player, records it under the giver and reports it to analytics.
 */
using System.Collections.Generic;

public class FeederCardReward : DropRateBasedReward<FeederCard>
{
    //-----
    // Private
    //-----

    protected override void GiveReward(string giver, Dictionary<FeederCard, int> rewards) {
        foreach (FeederCard card in rewards.Keys) {
            Singleton<Session>.Instance.Player.AddFeederCard(card, true, rewards[card],false);
            Singleton<ReceivedRewardsManager>.Instance.AddFeederCardReward(giver, card, rewards[card]);
            Analytics.OnGiveFeederCardReward(card, rewards[card], giver);
        }
    }
}
