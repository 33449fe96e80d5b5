namespace Welnodex.V16.Core.Interfaces.Common
{
  using Welnodex.V16.Core.Interfaces.Enums;

  /// <summary>
  /// Represents timer properties which are mainly read-only
  /// </summary>
  public interface ITimerProperties
  {
    /// <summary>
    /// Amount of channels
    /// For a time use ChannelCount
    /// </summary>
    int ChannelCount { get; set; }

    /// <summary>
    /// Timer type name in plain text which is baked into the firmware
    /// </summary>
    string TimerTypeName { get; set; }

    /// <summary>
    /// Talento type of a timer
    /// </summary>
    TimerType TimerType { get; set; }

    /// <summary>
    /// OEM type of a timer
    /// </summary>
    OemTimerType OemTimerType { get; set; }

    /// <summary>
    /// AM switch, true if advanced mode is uplocked
    /// </summary>
    bool AdvancedMode { get; set; }

    /// <summary>
    /// Astro switch, true if astro is unlocked
    /// </summary>
    bool Astro { get; set; }

    /// <summary>
    /// Maximum memory space in Bytes
    /// </summary>
    int MemorySpaces { get; set; }

    /// <summary>
    /// Maximum total number of pre-defined switching programs
    /// </summary>
    int MaxTotalNumberOfPrograms { get; set; }

    /// <summary>
    /// Maximum number of switching programs with date ranges (holiday switching programs)
    /// </summary>
    int MaxNumberProgramsWithDate { get; set; }

    /// <summary>
    /// Maximum number of connected channel extensions
    /// </summary>
    int MaxChannelExtensions { get; set; }

    /// <summary>
    /// True, if a timer requires firmware with Bluetooth support
    /// </summary>
    bool Bluetooth { get; set; }

    /// <summary>
    /// Firmware version as an integer (0x258 is 600 in decimal)
    /// </summary>
    int FirmwareVersion { get; set; }

    /// <summary>
    /// Model name as string e.g. "Counter"
    /// </summary>
    string ModelName { get; set; }

    /// <summary>
    /// Manufacturer / company
    /// </summary>
    string Manufacturer { get; set; }

    /// <summary>
    /// OEM version of a timer
    /// </summary>
    OEMVersion OEMVersion { get; set; }
    /// <summary>
    /// Returns a copy of the properties so that later edits leave this instance unchanged.
    /// </summary>
    ITimerProperties Clone();
    /// <summary>
    /// Compares these properties with another set; used to tell whether a device has changed.
    /// </summary>
    bool IsEqual(ITimerProperties timerProperties);
  }
}
