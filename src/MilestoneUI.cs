using UnityEngine;
public class MilestoneUI : MonoBehaviour
{
}
