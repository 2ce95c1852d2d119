using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

public partial class RewardsReceivedUI : MonoBehaviour
{
  public Text title;
  /// <summary>Parent of loose reward views; its children are cleared before each GenerateUI.</summary>
  public GameObject rewards;
  /// <summary>When set, GenerateUI fills this collection with every reward of the clients.</summary>
  public RewardCollection ownRewardCollection;
  public bool addBG = true;
  /// <summary>Large panels lay the rewards out and reveal them one by one.</summary>
  public bool large;
  public Button dimmer;
  public Button tapToContinue;

  // Used by panels that reveal their rewards into rewardCollection themselves (quest rewards)
  public RewardCollection rewardCollection;
  public float RewardAppearTime = 0.3f;
  public float PerRewardDelay = 0.2f;
  public AudioClip RewardAudio;

  // Fame bar of the quest reward panel
  public Text FameLevel;
  public Image FameLevlBar;
  /// <summary>Fame, as a fractional level, before and after the rewards were given.</summary>
  public float previousFame;
  public float newFame;
  protected int PreviousLevelI;

  // Rewards read in GenerateUI and shown on the next Update while AddRewards is set
  protected bool AddRewards;
  protected Dictionary<Reward.RewardType, int> GenericRewards;
  protected Dictionary<Card, int> CardRewards;
  protected Dictionary<FeederCard, int> FeederCardRewards;
  protected Dictionary<CraftingMaterial, int> CraftingMaterialRewards;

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
