namespace Welnodex.V16.Core.Interfaces.Common
{
  /// <summary>
  /// Types of time commands. The values are the type bits of the Bluetooth time command package;
  /// files store the names.
  /// </summary>
  public enum CommandType
  {
    /// <summary>
    /// No or unknown command
    /// </summary>
    None = 0x00,

    /// <summary>
    /// Switches on
    /// </summary>
    On = 0x10,

    /// <summary>
    /// Switches off
    /// </summary>
    Off = 0x08,

    /// <summary>
    /// Switches on for the duration
    /// </summary>
    Impulse = 0x04,

    /// <summary>
    /// Switches on for the duration and off for the pause, repeatedly
    /// </summary>
    Cycle = 0x02,

    /// <summary>
    /// Switches on at a random time around the set time
    /// </summary>
    RandomOn = 0x11,

    /// <summary>
    /// Switches off at a random time around the set time
    /// </summary>
    RandomOff = 0x09,

    /// <summary>
    /// Dims the channel
    /// </summary>
    Dim = 0x100,

    /// <summary>
    /// Shows the timer data on the display
    /// </summary>
    DisplayTimerData = 0x200,
  }
}
