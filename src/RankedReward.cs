using UnityEngine;

public class RankedReward : MilestoneReward
{
}
