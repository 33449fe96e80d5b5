namespace Welnodex.V16.Core.Interfaces.Common
{
  using Welnodex.V16.Core.Interfaces.Utils.Sorting;
  using System;
  using System.Collections.ObjectModel;

  /// <summary>
  /// Represents a switching program
  /// </summary>
  public interface ISwitchingProgram
  {
    /// <summary>
    /// Name as string
    /// </summary>
    string Name { get; set; }

    /// <summary>
    /// Collection of time commands
    /// </summary>
    ObservableCollection<ITimeCommand> TimeCommands { get; set; }

    /// <summary>
    /// True, if switching program is a year (holiday) program, false means a week program
    /// </summary>
    bool YearProgramType { get; set; }

    /// <summary>
    /// Collection of date ranges if switching program is a year (holiday) program, otherwise empty
    /// </summary>
    SortedObservableCollection<DateRange> DateRanges { get; set; }

    /// <summary>
    /// Represents the priority of switching program. For year (holiday) programs or former B10, this is always 0 which results in the highest priority
    /// </summary>
    int Priority { get; set; }

    /// <summary>
    /// Priority code used for text representation in B10. See Enum priorityIDs.
    /// </summary>
    PriorityId PriorityCode { get; set; }

    /// <summary>
    /// Clones the a switching program
    /// </summary>
    /// <param name="channelCount">If greater 0 then it will limit the commands and reduce channels if necessary</param>
    /// <returns></returns>
    ISwitchingProgram Clone(int channelCount = -1);

    /// <summary>
    /// Internal Id 
    /// </summary>
    Guid Id { get; }

    /// <summary>
    /// Gets the amount of Bytes of EEPROM which is used by a specific switching program
    /// </summary>
    int UsedMemory { get; }

    /// <summary>
    /// True, if time range commands are visibile (not folded in)
    /// </summary>
    bool AreTimeRangesExpanded { get; set; }

    /// <summary>
    /// True, if time commands are visibile (not folded in)
    /// </summary>
    bool AreTimeCommandsExpanded { get; set; }

    /// <summary>
    /// True, if switching program is expanded in UI
    /// </summary>
    bool IsExpanded { get; set; }

    /// <summary>
    /// True, if switching program is year (holiday) program
    /// </summary>
    bool WithDate { get; }

    /// <summary>
    /// Copies a switching program as a copy: Resets Modified, Transmit and Pristine
    /// </summary>
    ISwitchingProgram CopyAsNewObject();
  }
}
