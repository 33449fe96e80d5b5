namespace Welnodex.V16.Core.Interfaces.Common
{
  using System;
  using System.Collections.ObjectModel;

  /// <summary>
  /// Represents a named group of timers
  /// </summary>
  public interface IGroup
  {
    /// <summary>
    /// Name of the group
    /// </summary>
    string Name { get; set; }

    /// <summary>
    /// Id of the group
    /// </summary>
    Guid GroupId { get; set; }

    /// <summary>
    /// Ids of the timers in the group
    /// </summary>
    ObservableCollection<Guid> TimerList { get; set; }

    /// <summary>
    /// Gets the group as XML string
    /// </summary>
    string ToXml();

    /// <summary>
    /// Reads the group from an XML string
    /// </summary>
    void FromXml(string xmlContent);

    /// <summary>
    /// Clones the group with a new id
    /// </summary>
    IGroup Clone();
  }
}
