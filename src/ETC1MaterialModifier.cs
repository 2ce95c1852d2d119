using UnityEngine;

/// <summary>
/// Empty component; it adds no behaviour when attached to a GameObject.
/// </summary>
public class ETC1MaterialModifier : MonoBehaviour
{
}
