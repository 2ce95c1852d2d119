using UnityEngine;

public class AchievementButton : MonoBehaviour
{
}
