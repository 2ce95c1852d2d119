using UnityEngine;

public class DailyQuests : Singleton<DailyQuests>
{
}
