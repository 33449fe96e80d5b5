/*
 * Holds one package read from a content buffer: its type byte, package number and untyped content.
 */
namespace Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE
{
    public class ContentBufferReadPackage
    {
        public byte Type { get; set; }
        public int PackageNumber { get; set; }
        public object Content { get; set; }
    }
}
