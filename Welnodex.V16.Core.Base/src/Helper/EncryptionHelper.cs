/*
 * Encrypts and decrypts strings with AES in CBC mode, using a key derived from a fixed password,
 * and separately scrambles a four-character PIN with a one-byte rolling XOR key taken from a MAC
 * address. Encrypt and Decrypt share one provider and rebuild the same key on every call, so
 * output of Encrypt can be read back by Decrypt. The PIN path runs GetKeyFromMacAddress, then
 * RotateKeyLeft, then PinToEncryptedBytes.
 */
using System;
using System.Linq;
using System.Text;
using PCLCrypto;

using Welnodex.V16.Core.Interfaces.Utils.Definitions;

namespace Welnodex.V16.Core.Base.Helper
{
    public class EncryptionHelper
    {
        private static readonly string Password = Const.REGEX_GUID;
        /// <summary>
        /// Opened once and shared by both directions; PKCS7 padding lets text of any length be
        /// encrypted.
        /// </summary>
        private static readonly ISymmetricKeyAlgorithmProvider Provider = WinRTCrypto.SymmetricKeyAlgorithmProvider.OpenAlgorithm(SymmetricAlgorithm.AesCbcPkcs7);

        public static string Encrypt(string data)
        {
            if (string.IsNullOrEmpty(data)) return data;

            try
            {
                var key = Provider.CreateSymmetricKey(CreateKey(Password));
                // A fresh random IV of one block per call, so the same text encrypted twice gives
                // different output; the IV travels with the ciphertext.
                var initVector = WinRTCrypto.CryptographicBuffer.GenerateRandom(Provider.BlockLength);
                
                var encrypted = Convert.ToBase64String(WinRTCrypto.CryptographicEngine.Encrypt(key, StringToByteArray(data), initVector));
                var vector = Convert.ToBase64String(initVector);
                
                // Base64 never contains '#', so the first '#' always separates ciphertext from IV
                // when Decrypt splits it.
                return encrypted + "#" + vector;
            }
            catch (Exception)
            {
                // Any failure, including key derivation, gives an empty string rather than an
                // exception.
                return "";
            }
        }

        public static string Decrypt(string data)
        {
            if (string.IsNullOrEmpty(data)) return data;
            var key = Provider.CreateSymmetricKey(CreateKey(Password));

            // Everything after the first '#' is the IV and everything before it the ciphertext;
            // parsing, Base64 and decryption failures are not caught here and reach the caller.
            string vector = data.Substring(data.IndexOf('#') + 1, data.Length-data.IndexOf('#') - 1);
            data = data.Substring(0, data.IndexOf('#'));
            var decrypted = WinRTCrypto.CryptographicEngine.Decrypt(key, Convert.FromBase64String(data), Convert.FromBase64String(vector));
            return ByteArrayToString(decrypted);
        }


        public static byte[] EncryptPin(string macAddress, int rotationCount, string pin)
        {
            // Example: "01:02:04" gives key 0x07; one rotation makes it 0x0E, so PIN "12" encodes
            // as 0x31^0x0E = 0x3F, then 0x32^0x1C = 0x2E.
            byte key = GetKeyFromMacAddress(macAddress);
            key = RotateKeyLeft(key, rotationCount);

            return PinToEncryptedBytes(pin, key);
        }

        public static UInt32 EncryptPinInt32(string macAddress, int shiftCount, string pin)
        {
            var bytes = EncryptPin(macAddress, shiftCount, pin);

            // Reversing on big-endian hosts keeps bytes[0] as the least significant byte on every
            // platform.
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(bytes);

            return BitConverter.ToUInt32(bytes, 0);
        }

        private static byte RotateKeyLeft(byte key, int shiftCount)
        {
            for (var i = 0; i < shiftCount; i++)
            {
                // The top bit wraps into bit 0, so 0x81 rotated left once becomes 0x03.
                var highBit = (byte) (key & 0b1000_0000);
                highBit = (byte) (highBit >> 7);
                key = (byte) (key << 1);
                key = (byte) (key | highBit);
            }
            return key;
        }

        private static byte RotateKeyRight(byte key, int shiftCount)
        {
            for (var i = 0; i < shiftCount; i++)
            {
                // Bit 0 wraps into the top bit, so 0x03 rotated right once becomes 0x81.
                var lowBit = (byte) (key & 0b0000_0001);
                lowBit = (byte) (lowBit << 7);
                key = (byte) (key >> 1);
                key = (byte) (key | lowBit);
            }
            return key;
        }

        private static byte[] PinToEncryptedBytes(string pin, byte key)
        {
            byte[] array = new byte[4];
                        
            for (int i=0; i<4; i++)
            {
                // The PIN needs at least four characters or Substring throws; characters past the
                // fourth are ignored, and the XOR result is cut to its low byte.
                char c = pin.Substring(i, 1)[0];
                array[i] =(byte) ((int)c ^ key);
                key = RotateKeyLeft(key, 1);
            }
            return array;
        }

        private static byte GetKeyFromMacAddress(string macAddress)
        {
            // Each colon-separated part is parsed as hex, and a part above FF throws; all parts
            // are XORed into one byte.
            var bytes = macAddress.Split(new char[] {':'}).Select(x => Convert.ToByte(x, 16)).ToArray();
            var key = bytes[0];
            for (var i = 1; i < bytes.Length; i++)
                key ^= bytes[i];

            return key;
        }

        private static byte[] CreateKey(string password, int keyLength = 32)
        {
            try
            {
                // A fixed salt and iteration count make the derived key the same on every call,
                // which Decrypt relies on.
                var salt = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };
                var iterationCount = 5000;

                return NetFxCrypto.DeriveBytes.GetBytes(password, salt, iterationCount, keyLength);
            }
            catch
            {
                // Null is handed on to CreateSymmetricKey, so the failure shows up in the caller.
                return null;
            }
            
        }

        private static byte[] StringToByteArray(string str)
        {
            return new UTF8Encoding().GetBytes(str);
        }

        private static string ByteArrayToString(byte[] data)
        {
            return new UTF8Encoding().GetString(data, 0, data.Length);
        }
    }
}
