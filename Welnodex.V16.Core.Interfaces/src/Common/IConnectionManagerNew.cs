namespace Welnodex.V16.Core.Interfaces.Common
{
  /// <summary>
  /// Connection manager naming devices by id (second copy, not wired in); holds only what
  /// DataHelper uses
  /// </summary>
  public interface IConnectionManagerNew
  {
    /// <summary>
    /// Bluetooth connection
    /// </summary>
    ITimerConnectionNew BluetoothConnection { get; }
  }
}
