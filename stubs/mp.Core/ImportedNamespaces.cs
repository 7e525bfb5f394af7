// Stand-in for the maker's outside libraries: rensaRen only imports these two namespaces and uses nothing from them,
// so each holds just an internal marker that makes the namespace exist.

namespace ModPlus.Models.Common
{
    internal static class NamespaceMarker
    {
    }
}

namespace ModPlus.Helpers
{
    internal static class NamespaceMarker
    {
    }
}
