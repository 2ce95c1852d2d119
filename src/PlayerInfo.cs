/// <summary>
/// A player found by the invite search (v1/guild/getinvitableplayers).
/// </summary>
public class PlayerInfo
{
    public string playerId = string.Empty;
    public string name = string.Empty;
    // Zero-based; shown one-based
    public int fameLevel;
    public int arenaScore;
}
