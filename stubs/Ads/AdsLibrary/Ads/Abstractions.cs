// Stand-in for the ADS library's abstractions namespace, which the callers import; nothing of it
// is used beyond the namespace itself.
namespace TwinCAT.Ads.Abstractions
{
    internal static class NamespaceMarker
    {
    }
}
