namespace Welnodex.V16.Core.Interfaces.Common
{
  using System.Collections.Generic;

  /// <summary>
  /// Represents the devices of a timer (the timer and its channel extensions) whose firmware is
  /// out of date
  /// </summary>
  public interface IFirmwareDevices
  {
    /// <summary>
    /// Devices whose firmware is older than the one on the firmware server
    /// </summary>
    List<IFirmwareDevice> OutOfDateDevices { get; }
  }
}
