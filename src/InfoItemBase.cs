using UnityEngine;

/// <summary>
/// One line of an InfoPanel. The panel creates, shows, hides and removes items through this base.
/// </summary>
public abstract class InfoItemBase : MonoBehaviour
{
}
