using Amazon.CognitoIdentity.Model;

namespace Welnodex.V16.Core.Base.Connection.Timer.AWSIoT
{
    /// <summary>
    /// The result of a cloud sign-in: the identity-pool credentials and the identity they belong to.
    /// </summary>
    public class AuthenticatedLogin
    {
        public Credentials Credentials { get; set; }
        public string IdentityId { get; set; }
    }
}
