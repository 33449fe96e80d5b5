/*
 * Explicit row indexes: the switching program headline is row 0, the time command headline row 1.
 */
namespace Welnodex.V16.Core.Interfaces.Enums
{
  public enum RowIndex
  {
    SwitchingProgramHeadline = 0,
    TimeCommandHeadline = 1
  }
}
