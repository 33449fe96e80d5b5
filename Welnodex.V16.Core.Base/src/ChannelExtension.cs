/*
 * Holds the channels of one channel extension together with the smallest channel offset among
 * them. The channels are either created from a count and offset or taken over from a collection,
 * which is also how Clone builds its copy.
 */
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Welnodex.V16.Core.Base
{
    public class ChannelExtension : IChannelExtension
    {
        public ChannelExtension(int channelCount, int channelOffset)
        {
            ChannelOffset = channelOffset;
            InitChannels(channelCount, channelOffset);
        }

        public ChannelExtension(ObservableCollection<IChannel> channels)
        {
            // With null or empty input, Channels stays null and ChannelOffset stays 0.
            if (channels == null || channels.Count < 1)
                return;
            Channels = channels;
            // For example, channels with Offset values 8 and 4 give a ChannelOffset of 4.
            ChannelOffset = channels.Min(x => x.Offset);
        }

        public ITimerConnection Connection { get; set; }
        public string BluetoothAddress { get; set; }
        public string BluetoothName { get; set; }
        public DeviceInfo DeviceInfo { get; set; }
        public string DeviceID { get; set; }
        public string NativeMac { get; set; }

        public ObservableCollection<IChannel> Channels { get; private set; }
        public int NumberOfChannels { get { return Channels.Count; } }

        public Guid Id { get; set; }

        /// <summary>
        /// Only the channels are cloned; Connection, Bluetooth, device fields and Id are not
        /// copied, and the offset is recomputed from the cloned channels.
        /// </summary>
        public IChannelExtension Clone()
        {
            var channels = new ObservableCollection<IChannel>();
            foreach (var c in Channels)
            {
                channels.Add(c.Clone());
            }
            return new ChannelExtension(channels);
        }

        public int ChannelOffset { get; }
        private void InitChannels(int count, int offset)
        {
            Channels = new ObservableCollection<IChannel>();
            // Each channel gets its index, 0 to count-1, plus the shared offset; a count of 0 or
            // less yields an empty collection.
            for (int i = 0; i < count; i++)
            {
                Channels.Add(new Channel(i, offset));
            }
        }
    }
}
