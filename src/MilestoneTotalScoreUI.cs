using UnityEngine;
public class MilestoneTotalScoreUI : MonoBehaviour
{
}
