/*
 * Explicit values 0 to 15; B10 to S25 match TimerType's numbers, but Unknown is 15 here and 6
 * there.
 */
namespace Welnodex.V16.Core.Interfaces.Enums
{
  /// <summary>
  /// OEM Timer types
  /// </summary>
  public enum OemTimerType
  {
    B10 = 0,
    B15 = 1,
    B25 = 2,
    C15 = 3,
    C25 = 4,
    S25 = 5,
    W1 = 6,
    W2 = 7,
    A1 = 8,
    A2 = 9,
    FMDC15 = 10,
    tacticC15 = 11,
    tacticC25 = 12,
    tasuB25 = 13,
    topicaC15 = 14,
    Unknown = 15,
  }
}
