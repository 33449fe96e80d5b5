namespace Welnodex.V16.Core.Interfaces.Common
{
  using System.Collections.ObjectModel;

  /// <summary>
  /// Represents a timer program consisting of several switching programs
  /// </summary>
  public interface ITimerProgram
  {
    /// <summary>
    /// Switching programs
    /// </summary>
    ObservableCollection<ISwitchingProgram> SwitchingPrograms { get; set; }

    /// <summary>
    /// Creates a clone of a timer program
    /// </summary>
    /// <param name="channelCount">If greater 0 then it will limit the commands and reduce channels if necessary</param>
    /// <returns></returns>
    ITimerProgram Clone(int channelCount = -1);

    /// <summary>
    /// Amount of switching programs without date
    /// </summary>
    int SwitchingProgramsWithoutDate { get; }

    /// <summary>
    /// Amount of switching programs with date
    /// </summary>
    int SwitchingProgramsWithDate { get; }

    /// <summary>
    /// Total amount of switching programs
    /// </summary>
    int TotalSwitchingPrograms { get; }

    /// <summary>
    /// Total amount of memory (Bytes) consumed by this timer program
    /// </summary>
    int UsedMemory { get; }

    /// <summary>
    /// True, if at least one switching program has an astro entry
    /// </summary>
    bool HasAstroEntries { get; }

    /// <summary>
    /// True, if any switching program / time command has changed or is still unsynchronized
    /// </summary>
    bool HasChanged { get; set; }
  }
}
