namespace Welnodex.V16.Core.Interfaces.Common
{
  using Welnodex.V16.Core.Interfaces.Devices;

  /// <summary>
  /// Represents a timer reached through a LAN gateway, as listed under the gateway
  /// </summary>
  public interface ILanTimer : ITimer
  {
  }
}
