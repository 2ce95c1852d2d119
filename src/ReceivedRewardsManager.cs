using UnityEngine;

public class ReceivedRewardsManager : Singleton<ReceivedRewardsManager>
{
}
