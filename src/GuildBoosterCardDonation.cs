/// <summary>
/// One booster card given to a guild request; the requester collects it once.
/// </summary>
public class GuildBoosterCardDonation
{
    public string playerId = string.Empty;
    // Config id of the donated FeederCard
    public string boosterId = string.Empty;
    public bool collected;

    public GuildBoosterCardDonation()
    {
    }

    public GuildBoosterCardDonation(string donor_id, string booster_id)
    {
        playerId = donor_id;
        boosterId = booster_id;
    }
}
