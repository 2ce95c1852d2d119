/// <summary>
/// Anything that can be fed to a card to give it experience: a spare card from the collection or
/// a feeder card.
/// </summary>
public interface ICardFeeder
{
	string Id { get; }

	string FeederName { get; }

	Card.ECardElement FeederElement { get; }

	Card.ECardRarity FeederRarity { get; }

	/// <summary>
	/// The experience the given card gains from eating this feeder.
	/// </summary>
	int GetExperienceFeedValue(Card card);

	/// <summary>
	/// The gold it costs to feed this to a card.
	/// </summary>
	int GetFeedingCost();
}
