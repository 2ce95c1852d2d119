using UnityEngine;

public class MissionManager : Singleton<MissionManager>
{
}
