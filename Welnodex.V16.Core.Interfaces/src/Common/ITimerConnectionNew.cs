namespace Welnodex.V16.Core.Interfaces.Common
{
  using System;
  using System.Threading.Tasks;

  /// <summary>
  /// Bluetooth timer connection naming devices by id (second copy, not wired in); holds only
  /// what DataHelper uses
  /// </summary>
  public interface ITimerConnectionNew
  {
    /// <summary>
    /// Reads channel state from a specific timer channel
    /// </summary>
    Task<ChannelState> ReadChannelState(Guid id, int channelNr);
  }
}
