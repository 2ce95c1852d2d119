using UnityEngine;

public class QuestManager : Singleton<QuestManager>
{
}
