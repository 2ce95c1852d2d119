using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

public partial class RewardsReceivedUI : MonoBehaviour
{
  /// <summary>
  /// Wraps a single client in a list so both overloads share one path.
  /// </summary>
  public virtual void GenerateUI(string client)
  {
    GenerateUI(new List<string>
    {
      client
    });
  }
  
  public virtual void GenerateUI(List<string> clients)
  {
    if (rewards && rewards.transform)
    {
      // Destroy is deferred to the end of the frame, so removing children while enumerating the
      // transform does not disturb the loop.
      foreach (Transform reward in rewards.transform)
      {
        Destroy(reward.gameObject);
      }
    }

    Dictionary<Reward.RewardType, int> rewardsByType = ReceivedRewardsManager.Instance.GetRewards(clients);
    Dictionary<Card, int> cardRewards = ReceivedRewardsManager.Instance.GetCardRewards(clients);
    Dictionary<FeederCard, int> feederCardRewards = ReceivedRewardsManager.Instance.GetFeederCardRewards(clients);
    Dictionary<Wildcard, int> wildcardRewards = ReceivedRewardsManager.Instance.GetWildcardRewards(clients);
    Dictionary<CraftingMaterial, int> craftingMaterialRewards = ReceivedRewardsManager.Instance.GetCraftingMaterialRewards(clients);
    Dictionary<PremiumTimeItem, int> premiumRewards = ReceivedRewardsManager.Instance.GetPremiumTimeRewards(clients);
    
    if (ownRewardCollection)
    {
      ownRewardCollection.Clear();
      ownRewardCollection.Initialise(rewardsByType, null, feederCardRewards, wildcardRewards, null, craftingMaterialRewards, cardRewards, null, null, premiumRewards, addBG, true, large);
      // Layout and the animated reveal run only when large is set.
      if (large)
      {
        ownRewardCollection.Layout();
        ownRewardCollection.Reveal(ownRewardCollection.RewardAppearTime, ownRewardCollection.PerRewardDelay, ownRewardCollection.rewardAudio, null, () => {}, 0f);
      }
    }
  }
  
  public void SetupDismissButtons(System.Action action)
  {
    // The dimmer takes priority; this object's own Button is wired only when there is no dimmer.
    if (dimmer != null)
    {
      // Clearing listeners first leaves exactly one dismiss action per button on repeated calls.
      dimmer.onClick.RemoveAllListeners();
      dimmer.onClick.AddListener(() =>
      {
        action();
      });
    }

    else if (GetComponent<Button>() != null)
    {
      GetComponent<Button>().onClick.RemoveAllListeners();
      GetComponent<Button>().onClick.AddListener(() =>
      {
        action();
      });
    }

    // Wired whether or not a dimmer exists.
    if (tapToContinue != null)
    {
      tapToContinue.onClick.RemoveAllListeners();
      tapToContinue.onClick.AddListener(() =>
      {
        action();
      });
    }
  }
}
