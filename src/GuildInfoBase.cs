using UnityEngine;

/// <summary>
/// A panel that shows one guild. Assigning Guild redraws the panel through Refresh.
/// </summary>
public abstract class GuildInfoBase : MonoBehaviour
{
    private Guild guild;

    public Guild Guild
    {
        get { return guild; }
        set
        {
            guild = value;
            Refresh();
        }
    }

    protected abstract void Refresh();
}
