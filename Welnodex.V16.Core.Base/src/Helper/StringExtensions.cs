/*
 * Extension methods that pass the string straight to WelnodexCharacterHelper, XmlHelper or
 * EncryptionHelper and return the helper's result. Callers can then write text.Encrypt() instead
 * of the static call, and no checks are added here.
 */
namespace Welnodex.V16.Core.Base.Helper
{
    /// <summary>
    /// String forms of the static helpers, as LanGateway calls them.
    /// </summary>
    public static class StringExtensions
    {
        public static string RemoveInvalidWelnodexChars(this string text)
        {
            return WelnodexCharacterHelper.RemoveInvalidWelnodexChars(text);
        }

        public static string RemoveInvalidXmlChars(this string text)
        {
            return XmlHelper.RemoveInvalidXmlChars(text);
        }

        public static string Encrypt(this string text)
        {
            return EncryptionHelper.Encrypt(text);
        }

        public static string Decrypt(this string text)
        {
            return EncryptionHelper.Decrypt(text);
        }
    }
}
