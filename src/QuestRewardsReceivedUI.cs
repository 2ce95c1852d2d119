using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class QuestRewardsReceivedUI : RewardsReceivedUI {
	
	/// <summary>
	/// Only rewards for this client are shown. The collection is filled on the next Update through
	/// the AddRewards flag.
	/// </summary>
	public override void GenerateUI(string client)
	{
		rewardCollection.Clear();
		AddRewards = true;

		GenericRewards = Singleton<ReceivedRewardsManager>.Instance.GetRewards(new List<string> { client });
		CardRewards = Singleton<ReceivedRewardsManager>.Instance.GetCardRewards(new List<string> { client });
		FeederCardRewards = Singleton<ReceivedRewardsManager>.Instance.GetFeederCardRewards(new List<string> { client });
		CraftingMaterialRewards = Singleton<ReceivedRewardsManager>.Instance.GetCraftingMaterialRewards(new List<string> { client });

		//Fame level animation
		PreviousLevelI = Mathf.Min((int)Mathf.Floor(previousFame), Singleton<Session>.Instance.Player.fameLevelCap + 1);
		// PreviousLevelI was just set to the floor of the start value, capped as in UpdateLevel, so the first UpdateLevel
		// does not fire a level-up event. The tween lasts 1 second after a 0.3 second delay.
		AnimateLevelUp(previousFame, newFame, 1, 0.3f);
	}

	void Update()
	{
		if (AddRewards)
		{
			rewardCollection.Initialise(GenericRewards, null, FeederCardRewards, null, null, CraftingMaterialRewards, CardRewards, null, null, null, true, true, true);
			rewardCollection.Layout();
			rewardCollection.Reveal(RewardAppearTime, PerRewardDelay, RewardAudio, rewardCollection.transform, delegate()
			{
			});
			
			AddRewards = false;
		}
	}

	//Level up animation
	//Visual Level Up effect
	public void AnimateLevelUp(float from, float to, float time, float delay)
	{
		UpdateLevel(from);
		// iTween calls UpdateLevel by name through onupdate, so renaming that method stops the
		// animation.
		iTween.ValueTo(gameObject, iTween.Hash(
			"from", from,
			"to", to,
			"easetype", iTween.EaseType.easeOutQuad,
			"time", time,
			"delay", delay,
			"onupdate", "UpdateLevel"));
	}
	
	private void UpdateLevel(float new_level)
	{
		// Fame 4.75 shows level 4 with the bar at 0.75. Above fameLevelCap + 1 the text reads as
		// maxed, and the fill is measured from cap + 1.
		int new_level_i = (int)Mathf.Floor(new_level);
		FameLevel.text = new_level_i.ToString();
		if (new_level_i > Singleton<Session>.Instance.Player.fameLevelCap + 1)
		{
			//Show Fame Level as Max in UI
			new_level_i = Singleton<Session>.Instance.Player.fameLevelCap + 1;
			FameLevel.text = "CM_MAXED".Localise();
		}
		//Animates the filling of the Fame Level Bar
		float new_percent = new_level - new_level_i;
		FameLevlBar.fillAmount = new_percent;
		//If Lvled Up - Show Progress Event because Fame has Droped from above 100% to ~1%
		if (new_level_i != PreviousLevelI)
		{
			Singleton<ProgressEvents>.Instance.Show(ProgressEvents.EventType.FameLevel);
		}
		PreviousLevelI = new_level_i;
	}
}
