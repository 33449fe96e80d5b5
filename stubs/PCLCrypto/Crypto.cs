// Stand-in for the PCLCrypto library (portable cryptography): the members the program calls,
// handed on to System.Security.Cryptography (AES-CBC with PKCS7 padding, PBKDF2).
using System.Security.Cryptography;

namespace PCLCrypto
{
    public enum SymmetricAlgorithm
    {
        AesCbcPkcs7
    }

    public interface ICryptographicKey
    {
    }

    public interface ISymmetricKeyAlgorithmProvider
    {
        /// <summary>
        /// Block length of the algorithm in bytes (16 for AES); also the IV length.
        /// </summary>
        int BlockLength { get; }

        ICryptographicKey CreateSymmetricKey(byte[] keyMaterial);
    }

    public interface ISymmetricKeyAlgorithmProviderFactory
    {
        ISymmetricKeyAlgorithmProvider OpenAlgorithm(SymmetricAlgorithm algorithm);
    }

    public interface ICryptographicBuffer
    {
        byte[] GenerateRandom(int length);
    }

    public interface ICryptographicEngine
    {
        byte[] Encrypt(ICryptographicKey key, byte[] data, byte[] iv);

        byte[] Decrypt(ICryptographicKey key, byte[] data, byte[] iv);
    }

    public interface IDeriveBytes
    {
        /// <summary>
        /// PBKDF2 (HMAC-SHA1) of the password with the given salt and rounds.
        /// </summary>
        byte[] GetBytes(string password, byte[] salt, int iterations, int countBytes);
    }

    public static class WinRTCrypto
    {
        public static ISymmetricKeyAlgorithmProviderFactory SymmetricKeyAlgorithmProvider { get; } = new AesProviderFactory();

        public static ICryptographicBuffer CryptographicBuffer { get; } = new RandomBuffer();

        public static ICryptographicEngine CryptographicEngine { get; } = new AesEngine();
    }

    public static class NetFxCrypto
    {
        public static IDeriveBytes DeriveBytes { get; } = new Pbkdf2DeriveBytes();
    }

    internal class AesKey : ICryptographicKey
    {
        public AesKey(byte[] keyMaterial)
        {
            KeyMaterial = (byte[])keyMaterial.Clone();
        }

        public byte[] KeyMaterial { get; }
    }

    internal class AesProviderFactory : ISymmetricKeyAlgorithmProviderFactory
    {
        public ISymmetricKeyAlgorithmProvider OpenAlgorithm(SymmetricAlgorithm algorithm)
        {
            // The requested algorithm is ignored and an AES provider is always returned, whereas
            // PCLCrypto opens the algorithm it is asked for.
            return new AesProvider();
        }
    }

    internal class AesProvider : ISymmetricKeyAlgorithmProvider
    {
        public int BlockLength => 16;

        public ICryptographicKey CreateSymmetricKey(byte[] keyMaterial)
        {
            return new AesKey(keyMaterial);
        }
    }

    internal class RandomBuffer : ICryptographicBuffer
    {
        public byte[] GenerateRandom(int length)
        {
            return RandomNumberGenerator.GetBytes(length);
        }
    }

    internal class AesEngine : ICryptographicEngine
    {
        public byte[] Encrypt(ICryptographicKey key, byte[] data, byte[] iv)
        {
            using (var aes = Create(key))
            {
                return aes.EncryptCbc(data, iv, PaddingMode.PKCS7);
            }
        }

        public byte[] Decrypt(ICryptographicKey key, byte[] data, byte[] iv)
        {
            using (var aes = Create(key))
            {
                return aes.DecryptCbc(data, iv, PaddingMode.PKCS7);
            }
        }

        private static Aes Create(ICryptographicKey key)
        {
            var aes = Aes.Create();
            aes.Key = ((AesKey)key).KeyMaterial;
            return aes;
        }
    }

    internal class Pbkdf2DeriveBytes : IDeriveBytes
    {
        public byte[] GetBytes(string password, byte[] salt, int iterations, int countBytes)
        {
            return Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA1, countBytes);
        }
    }
}
