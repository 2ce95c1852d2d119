// Stand-in for the Unity engine: namespace UnityEngine.Assertions. The game's scripts import it but
// call nothing in it, so it only has to exist.
namespace UnityEngine.Assertions
{
    public static class Assert
    {
    }
}
