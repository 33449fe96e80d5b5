/*
 * Holiday wizard kinds, implicitly numbered in order, so ALL is 0 and MANUAL is 3.
 */
namespace Welnodex.V16.Core.Interfaces.Enums
{
  public enum HolidayWizardType
  {
    ALL,
    FIX,
    FLOATING,
    MANUAL
  }
}
