/*
 * Base for boss lair widgets that refresh themselves whenever enabled.
 */
using UnityEngine;

public class BossLairUIElement : MonoBehaviour
{
    protected virtual void OnEnable()
    {
        Refresh();
    }

    public virtual void Refresh()
    {
    }
}
