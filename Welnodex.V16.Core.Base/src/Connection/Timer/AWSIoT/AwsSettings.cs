using Amazon;
using Newtonsoft.Json;

namespace Welnodex.V16.Core.Base.Connection.Timer.AWSIoT
{
    /// <summary>
    /// The cloud settings, read from AwsSettings.json. Root and Cert are not read from the file:
    /// AwsConnection sets them to the certificate files in the application files folder.
    /// </summary>
    public class AwsSettings
    {
        #region Properties

        /// <summary>
        /// System name of the region, for example "eu-central-1".
        /// </summary>
        public string Region { get; set; }

        [JsonIgnore]
        public RegionEndpoint RegionEndpoint => RegionEndpoint.GetBySystemName(Region);

        public string UserPoolID { get; set; }
        public string ClientID { get; set; }
        public string IdentityPoolID { get; set; }

        /// <summary>
        /// Provider name the ID token is keyed by in the identity pool logins.
        /// </summary>
        public string LoginToken { get; set; }

        public string IotEndpoint { get; set; }
        public string MqttEndpoint { get; set; }

        /// <summary>
        /// Password of the client certificate, stored encrypted (EncryptionHelper).
        /// </summary>
        public string Password { get; set; }

        [JsonIgnore]
        public string Root { get; set; }

        [JsonIgnore]
        public string Cert { get; set; }

        #endregion
    }
}
