using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One guild in the join, invitation and search lists: crest, name, motto, size and joining rules,
/// with the row button (details) and the join and deny buttons that GuildUI wires.
/// </summary>
public class GuildButton : MonoBehaviour
{
    public Button button;
    public Button joinButton;
    public Button denyButton;

    public GuildCrest crest;
    public Text guildName;
    public Text motto;
    public Text members;
    public Text minFameLevel;
    public Text language;
    public Text accessType;

    private Guild guild;

    public Guild Guild
    {
        get { return guild; }
        set
        {
            guild = value;
            if (guild == null)
            {
                return;
            }

            // Each label is optional so one prefab can serve the compact and the full row.
            if (crest)
            {
                crest.Guild = guild;
            }
            if (guildName)
            {
                guildName.text = guild.name;
            }
            if (motto)
            {
                motto.text = guild.motto;
            }
            if (members)
            {
                members.text = string.Format("{0}/{1}", guild.GetMemberCount(), Singleton<GuildController>.Instance.maximumSize);
            }
            if (minFameLevel)
            {
                // Stored zero-based, shown one-based
                minFameLevel.text = string.Format("{0}+", guild.minFameLevel + 1);
            }
            if (language)
            {
                language.text = guild.language;
            }
            if (accessType)
            {
                accessType.text = string.Format("GUILD_MEMBERSHIP_TYPE_{0}", guild.accessType.ToString().ToUpper()).Localise();
            }
        }
    }
}
