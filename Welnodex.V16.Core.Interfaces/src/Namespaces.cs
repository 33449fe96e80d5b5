// Namespaces that files of the application import without using anything in them. Each holds
// one internal marker so that the namespace exists in the assembly and the usings resolve.

namespace Welnodex.V16.Core.Interfaces.Constants
{
  internal static class NamespaceMarker { }
}

namespace Welnodex.V16.Core.Interfaces.Contracts
{
  internal static class NamespaceMarker { }
}

namespace Welnodex.V16.Core.Interfaces.Device
{
  internal static class NamespaceMarker { }
}

namespace Welnodex.V16.Core.Interfaces.Extensions
{
  internal static class NamespaceMarker { }
}

namespace Welnodex.V16.Core.Interfaces.Email
{
  internal static class NamespaceMarker { }
}

namespace Welnodex.V16.Core.Interfaces.PLC
{
  internal static class NamespaceMarker { }
}

namespace Welnodex.V16.Core.Interfaces.Devices.Commands.Lan.Utils
{
  internal static class NamespaceMarker { }
}

namespace Welnodex.V16.InterfacesCommonTypes
{
  internal static class NamespaceMarker { }
}
