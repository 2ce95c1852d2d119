/// <summary>
/// A list entry that shows a card feeder.
/// </summary>
public interface ICardFeederButton
{
	ICardFeeder Feeder { get; }
}
