/// <summary>
/// One row of a guild's roster as the server sends it.
/// </summary>
public class GuildMember
{
    public string playerId = string.Empty;
    public string name = string.Empty;
    public EGuildPosition position = EGuildPosition.Member;
    // Zero-based; shown one-based
    public int fameLevel;
    public int arenaScore;
    public int giftPoints;
    public string language = string.Empty;
}
