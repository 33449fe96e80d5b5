// Namespaces that files import but that hold nothing they use: declared once so the usings
// resolve (a type is needed for those imported from other assemblies).
namespace Welnodex.V16.Core.Base.Common
{
    internal static class NamespaceMarker
    {
    }
}

namespace Welnodex.V16.Core.Base.Launch.Languages
{
    internal static class NamespaceMarker
    {
    }
}

namespace Welnodex.V16.Core.Base.Me.Common
{
}

namespace Welnodex.V16.Core.Base.Devices
{
}

namespace Welnodex.V16.Core.Base.Extensions
{
}
