using System.Collections.Generic;

/// <summary>
/// A guild as the server sends it (v1/guild/get, getguilds, guild_create): identity, crest,
/// joining rules, the member roster and the open booster and join requests. Rank rules live here
/// so every screen asks the same questions: a lower EGuildPosition value is a higher rank.
/// </summary>
public class Guild
{
    public string id = string.Empty;
    public string name = string.Empty;
    public string motto = string.Empty;

    // Indices into GuildUI's crest backgrounds, background colours and icons
    public int crestBG;
    public int crestBGColor;
    public int crestIcon;

    public string language = string.Empty;
    // Zero-based fame level a player needs to join
    public int minFameLevel;
    public EGuildAccess accessType = EGuildAccess.Open;

    // Sum of the members' arena scores, sent with the player's own guild
    public int arenaScore;

    public List<GuildMember> members = new List<GuildMember>();
    public List<GuildJoinRequest> joinRequests = new List<GuildJoinRequest>();
    public List<GuildBoosterCardRequest> boosterCardRequests = new List<GuildBoosterCardRequest>();
    // "Message all" texts from the guild's leaders, handed to the mailbox
    public List<string> messages = new List<string>();

    public Guild()
    {
    }

    public Guild(string guild_name)
    {
        name = guild_name;
    }

    /// <summary>
    /// Localised title of a rank, e.g. "GUILD_RANK_COLEADER".
    /// </summary>
    public static string GetRankName(EGuildPosition position)
    {
        return ("GUILD_RANK_" + position.ToString().ToUpper()).Localise();
    }

    public GuildMember GetMember(string player_id)
    {
        return members.Find(x => x.playerId == player_id);
    }

    public int GetMemberCount()
    {
        return members.Count;
    }

    public bool IsGuildMember(string player_id)
    {
        return GetMember(player_id) != null;
    }

    public void SetMembers(List<GuildMember> new_members)
    {
        members = new_members ?? new List<GuildMember>();
        SortMembers();
    }

    public void AddMember(EGuildPosition position, string player_id, Player player)
    {
        GuildMember member = GetMember(player_id);
        if (member == null)
        {
            member = new GuildMember();
            member.playerId = player_id;
            members.Add(member);
        }

        member.position = position;
        if (player != null)
        {
            member.name = player.PlayerName;
            member.fameLevel = player.FameLevel;
            member.language = language;
        }
        SortMembers();
    }

    public void RemoveMember(GuildMember member)
    {
        if (member != null)
        {
            members.RemoveAll(x => x.playerId == member.playerId);
        }
    }

    public void SetPosition(string player_id, EGuildPosition position)
    {
        GuildMember member = GetMember(player_id);
        if (member != null)
        {
            member.position = position;
            SortMembers();
        }
    }

    /// <summary>
    /// Highest rank first; within a rank, the higher arena score first, then by name so the order
    /// is stable between pulls.
    /// </summary>
    public void SortMembers()
    {
        members.Sort((a, b) =>
        {
            if (a.position != b.position)
            {
                return a.position.CompareTo(b.position);
            }
            if (a.arenaScore != b.arenaScore)
            {
                return b.arenaScore.CompareTo(a.arenaScore);
            }
            return string.CompareOrdinal(a.name, b.name);
        });
    }

    public int GetGiftPoints(string player_id)
    {
        GuildMember member = GetMember(player_id);
        return member != null ? member.giftPoints : 0;
    }

    public void SetGiftPoints(string player_id, int points)
    {
        GuildMember member = GetMember(player_id);
        if (member != null)
        {
            member.giftPoints = points;
        }
    }

    public void AddGiftPoints(string player_id, int points)
    {
        SetGiftPoints(player_id, GetGiftPoints(player_id) + points);
    }

    /// <summary>
    /// Name of a member, or "???" for a player who is not (or no longer) in the roster.
    /// </summary>
    public string PlayerIdToName(string player_id)
    {
        GuildMember member = GetMember(player_id);
        return member != null ? member.name : "???";
    }

    /// <summary>
    /// With only an editor, whether that player may edit the guild (leader and co-leaders). With a
    /// target as well, whether the editor may change that member: only a strictly higher rank may,
    /// and never on themselves.
    /// </summary>
    public bool CanEdit(string editor_id, string target_id = null)
    {
        GuildMember editor = GetMember(editor_id);
        if (editor == null || editor.position > EGuildPosition.CoLeader)
        {
            return false;
        }

        if (target_id == null)
        {
            return true;
        }

        GuildMember target = GetMember(target_id);
        return target != null && target.playerId != editor.playerId && editor.position < target.position;
    }

    /// <summary>
    /// Leader, co-leaders and elders may invite players and answer join requests.
    /// </summary>
    public bool CanInvite(string player_id)
    {
        GuildMember member = GetMember(player_id);
        return member != null && member.position <= EGuildPosition.Elder;
    }

    public bool CanMessageAll(string player_id)
    {
        GuildMember member = GetMember(player_id);
        return member != null && member.position <= EGuildPosition.CoLeader;
    }

    /// <summary>
    /// Copies what the Manage screen can change (not the name, which is fixed at creation), so an
    /// edit can be rolled back from a snapshot.
    /// </summary>
    public void CopyEditableData(Guild other)
    {
        motto = other.motto;
        crestBG = other.crestBG;
        crestBGColor = other.crestBGColor;
        crestIcon = other.crestIcon;
        language = other.language;
        minFameLevel = other.minFameLevel;
        accessType = other.accessType;
    }
}
