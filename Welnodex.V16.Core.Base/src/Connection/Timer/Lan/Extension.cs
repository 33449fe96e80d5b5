/*
 * Writes EncryptionHelper.EncryptPinInt32(macAddress, rotationCount, pin) into the JSON object
 * under tag, skipping null or empty pins, and returns the same object so calls can chain.
 */
using Welnodex.V16.Core.Base.Helper;
using Newtonsoft.Json.Linq;

namespace Welnodex.V16.Core.Base.Connection.Timer.Lan
{
    /// <summary>
    /// Class with extensions
    /// </summary>
    public static class Extension
    {
        public static JObject AddPin(this JObject jObject, string tag, string macAddress, string pin, int rotationCount)
        {
            if (!string.IsNullOrEmpty(pin))
            {
                jObject[tag] = EncryptionHelper.EncryptPinInt32(macAddress, rotationCount, pin);
            }
            return jObject;
        }
    }
}
