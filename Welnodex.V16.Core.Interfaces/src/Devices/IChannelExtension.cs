namespace Welnodex.V16.Core.Interfaces.Devices
{
  using Welnodex.V16.Core.Interfaces.Common;
  using System.Collections.ObjectModel;

  /// <summary>
  /// Represents a channel extension
  /// </summary>
  public interface IChannelExtension : IExtension
  {
    /// <summary>
    /// Collection of channels
    /// </summary>
    ObservableCollection<IChannel> Channels { get; }

    /// <summary>
    /// Number of channels
    /// </summary>
    int NumberOfChannels { get; }

    /// <summary>
    /// Channel offset indicates how much channels the respective timer has and thereby ensures a correct numbering of channels
    /// </summary>
    int ChannelOffset { get; }

    /// <summary>
    /// Clones a channel extension
    /// </summary>
    /// <returns></returns>
    IChannelExtension Clone();
  }
}
