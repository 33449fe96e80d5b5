using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Enums;

namespace Welnodex.V16.Core.Base
{
    /// <summary>
    /// One output channel of a timer or of a channel extension. Id counts from 0 within its
    /// device; Offset is the number of channels before the device, so Id + Offset indexes the
    /// channel in TimerSettings.Channels and in a time command's channel list. The "Nr" forms
    /// count from 1.
    /// </summary>
    public class Channel : IChannel
    {
        #region Constructor
        public Channel(int id) : this(id, 0)
        {
        }

        public Channel(int id, int offset)
        {
            Id = id;
            Offset = offset;
            Name = DefaultName;
        }
        #endregion

        #region Properties
        public int Id { get; set; }

        public int Offset { get; set; }

        public string Name { get; set; }

        public string DefaultName
        {
            get { return $"Channel {ChannelNrWithOffset}"; }
        }

        public int ChannelNr
        {
            get { return Id + 1; }
        }

        public int ChannelNrWithOffset
        {
            get { return Id + Offset + 1; }
        }

        public int ChannelIdWithOffset
        {
            get { return Id + Offset; }
        }

        public bool IsAvailable { get; set; }

        public ChannelStateType State { get; set; }

        public bool RelaisStatus { get; set; }

        public string LastStateUpdate { get; set; }

        /// <summary>
        /// Desired service interval in hours.
        /// </summary>
        public uint ServiceHourCounter { get; set; }

        /// <summary>
        /// Hours counted by the device since the last reset.
        /// </summary>
        public uint ServiceHourCounterActual { get; set; }

        /// <summary>
        /// Set to have the next transmission reset the device's counter to 0.
        /// </summary>
        public bool ResetServiceHourCountActual { get; set; }
        #endregion

        public IChannel Clone()
        {
            return new Channel(Id, Offset)
            {
                Name = Name,
                IsAvailable = IsAvailable,
                State = State,
                RelaisStatus = RelaisStatus,
                LastStateUpdate = LastStateUpdate,
                ServiceHourCounter = ServiceHourCounter,
                ServiceHourCounterActual = ServiceHourCounterActual,
                ResetServiceHourCountActual = ResetServiceHourCountActual
            };
        }
    }
}
