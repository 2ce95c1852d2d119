using UnityEngine;

public class ObjectiveButton : MonoBehaviour
{
}
