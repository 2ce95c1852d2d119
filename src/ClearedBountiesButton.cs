using UnityEngine;

public class ClearedBountiesButton : MonoBehaviour
{
}
