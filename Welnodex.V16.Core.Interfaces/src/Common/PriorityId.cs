namespace Welnodex.V16.Core.Interfaces.Common
{
  /// <summary>
  /// Priority IDs
  /// </summary>
  public enum PriorityId
  {
    /// <summary>
    /// Very low, lowest priority
    /// </summary>
    VeryLow,

    /// <summary>
    /// Low priority
    /// </summary>
    Low,

    /// <summary>
    /// Medium priority
    /// </summary>
    Medium,

    /// <summary>
    /// Higher priority
    /// </summary>
    High,

    /// <summary>
    /// Very high priority
    /// </summary>
    VeryHigh
  };
}
