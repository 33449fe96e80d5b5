namespace Welnodex.V16.Core.Interfaces.Common
{
  using Welnodex.V16.Core.Interfaces.Utils.Sorting;
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;

  /// <summary>
  /// Represents a time command
  /// </summary>
  public interface ITimeCommand
  {
    /// <summary>
    /// Type of command (refer to enum in PROG class)
    /// Commands such as vacation (length of 2 Bytes) need two ITimeCommands
    /// </summary>
    CommandType Type { get; set; }

    /// <summary>
    /// Indicates if timer is based on time or astro
    /// </summary>
    TimeType TimeType { get; set; }

    /// <summary>
    /// Time of day
    /// </summary>
    TimeSpan Time { get; set; }

    /// <summary>
    /// Length of the switching pulse
    /// </summary>
    TimeSpan Duration { get; set; }

    /// <summary>
    /// Pause in case of sequential switching
    /// </summary>
    TimeSpan Pause { get; set; }

    /// <summary>
    /// Offset in case of astro
    /// </summary>
    int Offset { get; set; }

    /// <summary>
    /// Defines if astro correction is set in terms of sunrise or sunset
    /// </summary>
    int AstroCorrection { get; set; }

    /// <summary>
    /// Channels to determine which channels shall react on the time command. Unselected channels will resume with a previously selected switching state
    /// </summary>
    SortedObservableCollection<int> Channels { get; set; }

    /// <summary>
    /// WeekDays in terms of Enum 'WeekDays' defined in the class PROG. Weekdays in IEW with BCD code are are translated into the Enum in the event handler 'custIFace_NotifyReceivedProg'
    /// </summary>
    ObservableCollection<DayOfWeek> WeekDays { get; set; }

    /// <summary>
    /// Parameters of the command
    /// </summary>
    List<CommandParameter> Parameters { get; }

    /// <summary>
    /// Checks if a command type can have a specific parameter
    /// </summary>
    /// <param name="parameter"></param>
    /// <returns></returns>
    bool HasParameter(CommandParameter parameter);

    /// <summary>
    /// Loads default settings for a command type (command, includes time command channel collection etc.)
    /// </summary>
    /// <param name="type"></param>
    void LoadTemplateByCommandType(CommandType type);

    /// <summary>
    /// Property Id
    /// Used for JSON export
    /// </summary>
    Guid Id { get; }

    /// <summary>
    /// Clone as a new object  - Reset Modified, Transmit, Pristine
    /// </summary>
    /// <param name="channelCount">Channel count adjusts the number of channels. If don't want to adjust, just use 0</param>
    /// <returns></returns>
    ITimeCommand Clone(int channelCount = -1);

    /// <summary>
    /// Copy as a new object - Reset Modified, Transmit, Pristine
    /// </summary>
    /// <returns></returns>
    ITimeCommand Copy();
  }
}
