/*
 * Columns of a time command headline, implicitly numbered 0 (DropDownUp) to 5 (IconDelete).
 */
namespace Welnodex.V16.Core.Interfaces.Enums
{
  public enum ColumnTimeCommandHeadline
  {
    DropDownUp,
    HeadlineText,
    Placeholder,
    IconAdd,
    IconEdit,
    IconDelete
  }
}
