/// <summary>
/// The base of the actions monsters perform, such as looped attacks; they are driven by the
/// performer like any other action.
/// </summary>
public class MonsterAction : ActionBase
{
}
