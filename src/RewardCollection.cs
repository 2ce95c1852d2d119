using UnityEngine;

public class RewardCollection : MonoBehaviour
{
}
