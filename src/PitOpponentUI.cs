using UnityEngine;
public class PitOpponentUI : MonoBehaviour
{
}
