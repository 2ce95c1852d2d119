/// <summary>
/// A piece of game data held by a component: it has an id, and its values round-trip through a
/// ConfigBase record (which is what config patches and the data files are applied to).
/// </summary>
public interface IConfigResource
{
    string Id { get; }

    void GetConfig(ref ConfigBase o);

    void LoadConfig(object o);

    void ResetId();
}
