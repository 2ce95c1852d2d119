using UnityEngine;

/// <summary>
/// A panel that shows one guild. Assigning Guild redraws the panel through Refresh. The player's
/// own guild is shown as it is now: once a pull has replaced GuildController.PlayerGuild, a panel
/// showing a guild of its id shows the new one (the screens compare it with PlayerGuild, and edit
/// what SendEditCommand sends).
/// </summary>
public abstract class GuildInfoBase : MonoBehaviour
{
    private Guild guild;

    public Guild Guild
    {
        get
        {
            Guild player_guild = Singleton<GuildController>.Instance ? Singleton<GuildController>.Instance.PlayerGuild : null;
            return guild != null && player_guild != null && guild.id == player_guild.id ? player_guild : guild;
        }
        set
        {
            guild = value;
            Refresh();
        }
    }

    protected abstract void Refresh();
}
