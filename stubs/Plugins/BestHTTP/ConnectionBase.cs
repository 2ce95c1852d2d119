// Stand-in for BestHTTP's ConnectionBase, the connection type that src/BestHTTP's
// HTTPConnectionRecycledDelegate names. Connections belong to the shared HttpClient here, so no
// instance of it is ever made.
namespace BestHTTP
{
    internal abstract class ConnectionBase
    {
    }
}
