/*
 * Two search states: StartSearching is 0 and StopSearching is 1 by declaration order.
 */
namespace Welnodex.V16.Core.Interfaces.Enums
{
  public enum NewTimer
  {
    StartSearching,
    StopSearching
  }
}
