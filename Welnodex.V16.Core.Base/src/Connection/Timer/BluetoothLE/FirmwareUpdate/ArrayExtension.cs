using System;

namespace Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE.FirmwareUpdate
{
    public static class ArrayExtension
    {
        /// <summary>
        /// Cuts the array into trunks of at most size bytes, in order; the last trunk holds the
        /// remainder and is shorter when the length is not a multiple of size.
        /// </summary>
        public static byte[][] Slice(this byte[] source, int size)
        {
            var trunks = new byte[(source.Length + size - 1) / size][];
            for (var i = 0; i < trunks.Length; i++)
            {
                trunks[i] = new byte[Math.Min(size, source.Length - i * size)];
                Array.Copy(source, i * size, trunks[i], 0, trunks[i].Length);
            }
            return trunks;
        }
    }
}
