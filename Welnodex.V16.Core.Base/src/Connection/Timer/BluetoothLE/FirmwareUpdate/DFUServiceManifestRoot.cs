/*
 * Holds the top-level manifest object of a firmware update package.
 */
namespace Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE.FirmwareUpdate
{
    public class DFUServiceManifestRoot
    {
        public Manifest manifest { get; set; }
    }
}
