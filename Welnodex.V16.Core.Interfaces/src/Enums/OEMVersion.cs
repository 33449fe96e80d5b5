namespace Welnodex.V16.Core.Interfaces.Enums
{
  /// <summary>
  /// OEM Versions
  /// </summary>
  public enum OEMVersion
  {
    /// <summary>
    /// Unknown is the fallback for any manufacturer value not listed here.
    /// </summary>
    Welnodex = 0,
    Dalvera = 1,
    TALLARA = 2,
    Unknown = 3
  }
}
