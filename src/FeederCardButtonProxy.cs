/// <summary>
/// Presents the proxied FeederCard, returned by Content, as the button's ICardFeeder.
/// </summary>
public class FeederCardButtonProxy : UIVisibilityProxy<FeederCard>, ICardFeederButton
{
    public ICardFeeder Feeder { get { return Content; } }
}
