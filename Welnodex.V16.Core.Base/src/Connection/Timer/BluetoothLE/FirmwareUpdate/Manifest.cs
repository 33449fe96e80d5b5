/*
 * Plain data classes describing a firmware package manifest: one entry per image kind, each naming
 * its binary and data files and carrying init packet values.
 */
using System.Collections.Generic;

namespace Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE.FirmwareUpdate
{
    public class Manifest
    {
        /// <summary>
        /// Each property holds the entry for one image kind; kinds absent from a package stay null.
        /// </summary>
        public Application application { get; set; }
        public EEPROMImage eepromImage { get; set; }
        public Bootloader bootloader { get; set; }
        public Softdevice softdevice { get; set; }
        public Softdevice_Bootloader softdevice_bootloader { get; set; }
    }


    public class Application : Firmaware
    {
    }

    public class EEPROMImage : Firmaware
    {
    }

    public class Bootloader : Firmaware
    {
        
    }

    public class Softdevice : Firmaware
    {
    }

    /// <summary>
    /// The combined softdevice and bootloader image also records each part's size separately.
    /// </summary>
    public class Softdevice_Bootloader : Firmaware
    {
        public int sd_size { get; set; }
        public int bl_size { get; set; }
    }

	/// <summary>
	/// Shared shape of every image entry: binary file, data file and init packet values.
	/// </summary>
	public class Firmaware
    {
        public string bin_file { get; set; }

        public string dat_file { get; set; }

        public InitPacketData init_packet_data { get; set; }
    }

    public class InitPacketData
    {
        public uint application_version { get; set; }

        public ushort compression_type { get; set; }

        public ushort device_revision { get; set; }

        public ushort device_type { get; set; }

        public int firmware_crc16 { get; set; }

        public string firmware_hash { get; set; }

        public ushort packet_version { get; set; }

        /// <summary>
        /// A list, so more than one required softdevice value can be given.
        /// </summary>
        public List<ushort> softdevice_req { get; set; }
    }
}
