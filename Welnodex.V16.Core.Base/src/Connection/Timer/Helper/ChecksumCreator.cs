/*
 * Computes a 16-bit CRC over a byte array, least-significant bit first, with the reflected
 * polynomial 0xA001 and a start value of 0, using a 256-entry table that the static constructor
 * fills once before any call.
 */
using System;

namespace Welnodex.V16.Core.Base.Connection.Timer.Helper
{
    public static class ChecksumCreator
    {
        private const UInt16 polynomial = 0xA001;

        private static readonly UInt16[] table = new UInt16[256];

        static ChecksumCreator()
        {
            UInt16 value;
            UInt16 temp;
            for (UInt16 i = 0; i < table.Length; ++i)
            {
                value = 0;
                temp = i;
                for (Byte j = 0; j < 8; ++j)
                {
                    if (((value ^ temp) & 0x0001) != 0)
                    {
                        value = (UInt16)((value >> 1) ^ polynomial);
                    }
                    else
                    {
                        value >>= 1;
                    }
                    temp >>= 1;
                }
                table[i] = value;
            }
        }

        public static byte[] ComputeCrc16Checksum(byte[] bytes)
        {
            UInt16 crc = 0;
            for (var i = 0; i < bytes.Length; ++i)
            {
                // The low byte of crc XOR the input byte selects the precomputed result of eight
                // bit steps, and the high byte shifts down; empty input returns 0.
                var index = (byte)(crc ^ bytes[i]);
                crc = (UInt16)((crc >> 8) ^ table[index]);
            }
            // Two bytes, in BitConverter's platform byte order.
            return BitConverter.GetBytes(crc);
        }
    }
}
