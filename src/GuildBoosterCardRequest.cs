using System.Collections.Generic;

/// <summary>
/// A member's request for booster (feeder) cards of one element, and the donations made to it.
/// </summary>
public class GuildBoosterCardRequest
{
    // Assigned by the server when it accepts the request
    public string id;
    public string playerId = string.Empty;
    public Card.ECardElement element;
    // Milliseconds, on the chat's clock
    public long chatTimeStamp;
    public List<GuildBoosterCardDonation> donations = new List<GuildBoosterCardDonation>();
}
