/// <summary>
/// A player's request to join an invite-only guild, shown in the guild chat.
/// </summary>
public class GuildJoinRequest
{
    public string playerId = string.Empty;
    public string playerName = string.Empty;
    // Milliseconds, on the chat's clock
    public long chatTimeStamp;
}
