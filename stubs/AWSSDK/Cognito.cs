// Stand-in for the AWS SDK's Cognito clients (user pool, SRP sign-in, identity pool): the calls
// the program makes, answered by the in-memory AwsCloudStandIn.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Amazon.CognitoIdentity.Model;
using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;
using Amazon.Runtime;

namespace Amazon.CognitoIdentityProvider.Model
{
    public class AttributeType
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class SignUpRequest
    {
        public string ClientId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public List<AttributeType> UserAttributes { get; set; } = new List<AttributeType>();
    }

    /// <summary>
    /// Carries no fields here, while the SDK's SignUpResponse also reports, among others,
    /// UserConfirmed and UserSub.
    /// </summary>
    public class SignUpResponse : AmazonWebServiceResponse { }

    public class ConfirmSignUpRequest
    {
        public string ClientId { get; set; }
        public string Username { get; set; }
        public string ConfirmationCode { get; set; }
    }

    public class ConfirmSignUpResponse : AmazonWebServiceResponse { }

    public class ResendConfirmationCodeRequest
    {
        public string ClientId { get; set; }
        public string Username { get; set; }
    }

    public class ResendConfirmationCodeResponse : AmazonWebServiceResponse { }

    public class ForgotPasswordRequest
    {
        public string ClientId { get; set; }
        public string Username { get; set; }
    }

    public class ForgotPasswordResponse : AmazonWebServiceResponse { }

    public class ConfirmForgotPasswordRequest
    {
        public string ClientId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string ConfirmationCode { get; set; }
    }

    public class ConfirmForgotPasswordResponse : AmazonWebServiceResponse { }

    public class DeleteUserRequest
    {
        public string AccessToken { get; set; }
    }

    public class DeleteUserResponse : AmazonWebServiceResponse { }

    public class AuthenticationResultType
    {
        public string IdToken { get; set; }
        public string AccessToken { get; set; }
    }
}

namespace Amazon.CognitoIdentityProvider
{
    public class AmazonCognitoIdentityProviderClient : IDisposable
    {
        /// <summary>
        /// Credentials and region are ignored here, while the SDK client uses them to sign its
        /// requests and to pick the service endpoint.
        /// </summary>
        public AmazonCognitoIdentityProviderClient(AWSCredentials credentials, RegionEndpoint region)
        {
        }

        public Task<SignUpResponse> SignUpAsync(SignUpRequest request)
        {
            string email = request.UserAttributes.Find(x => x.Name == "email")?.Value;
            AwsCloudStandIn.SignUp(request.Username, request.Password, email);
            return Task.FromResult(new SignUpResponse());
        }

        public Task<ConfirmSignUpResponse> ConfirmSignUpAsync(ConfirmSignUpRequest request)
        {
            AwsCloudStandIn.Confirm(request.Username, request.ConfirmationCode);
            return Task.FromResult(new ConfirmSignUpResponse());
        }

        public Task<ResendConfirmationCodeResponse> ResendConfirmationCodeAsync(ResendConfirmationCodeRequest request)
        {
            AwsCloudStandIn.ResendCode(request.Username);
            return Task.FromResult(new ResendConfirmationCodeResponse());
        }

        public Task<ForgotPasswordResponse> ForgotPasswordAsync(ForgotPasswordRequest request)
        {
            AwsCloudStandIn.ResendCode(request.Username);
            return Task.FromResult(new ForgotPasswordResponse());
        }

        public Task<ConfirmForgotPasswordResponse> ConfirmForgotPasswordAsync(ConfirmForgotPasswordRequest request)
        {
            AwsCloudStandIn.Confirm(request.Username, request.ConfirmationCode, request.Password);
            return Task.FromResult(new ConfirmForgotPasswordResponse());
        }

        public Task<DeleteUserResponse> DeleteUserAsync(DeleteUserRequest request)
        {
            AwsCloudStandIn.DeleteUser(request.AccessToken);
            return Task.FromResult(new DeleteUserResponse());
        }

        public void Dispose()
        {
        }
    }
}

namespace Amazon.Extensions.CognitoAuthentication
{
    public class CognitoUserPool
    {
        public CognitoUserPool(string poolID, string clientID, AmazonCognitoIdentityProviderClient provider)
        {
        }
    }

    public class CognitoUser
    {
        public CognitoUser(string userID, string clientID, CognitoUserPool pool, AmazonCognitoIdentityProviderClient provider)
        {
            UserID = userID;
        }

        public string UserID { get; }

        /// <summary>
        /// Signs in with the password; ID and access token are the same token here.
        /// </summary>
        public Task<AuthFlowResponse> StartWithSrpAuthAsync(InitiateSrpAuthRequest srpRequest)
        {
            // The password goes straight to the in-memory sign-in, while the SDK's CognitoUser
            // runs the SRP exchange, which never sends the password itself.
            string token = AwsCloudStandIn.SignIn(UserID, srpRequest.Password);
            return Task.FromResult(new AuthFlowResponse
            {
                AuthenticationResult = new AuthenticationResultType { IdToken = token, AccessToken = token }
            });
        }
    }

    public class InitiateSrpAuthRequest
    {
        public string Password { get; set; }
    }

    public class AuthFlowResponse
    {
        public AuthenticationResultType AuthenticationResult { get; set; }
    }
}

namespace Amazon.CognitoIdentity.Model
{
    /// <summary>
    /// Holds only the access key ID here, while the SDK's Credentials also carry the secret key,
    /// the session token and the expiration.
    /// </summary>
    public class Credentials : AWSCredentials
    {
        public string AccessKeyId { get; set; }
    }

    public class GetIdRequest
    {
        public string IdentityPoolId { get; set; }
        public Dictionary<string, string> Logins { get; set; }
    }

    public class GetIdResponse : AmazonWebServiceResponse
    {
        public string IdentityId { get; set; }
    }

    public class GetCredentialsForIdentityRequest
    {
        public string IdentityId { get; set; }
        public Dictionary<string, string> Logins { get; set; }
    }

    public class GetCredentialsForIdentityResponse : AmazonWebServiceResponse
    {
        public Credentials Credentials { get; set; }
        public string IdentityId { get; set; }
    }
}

namespace Amazon.CognitoIdentity
{
    public class AmazonCognitoIdentityClient : IDisposable
    {
        /// <summary>
        /// Credentials and region are ignored here too, while the SDK client signs its requests
        /// with them and sends them to the region's endpoint.
        /// </summary>
        public AmazonCognitoIdentityClient(AWSCredentials credentials, RegionEndpoint region)
        {
        }

        public Task<GetIdResponse> GetIdAsync(GetIdRequest request)
        {
            return Task.FromResult(new GetIdResponse
            {
                IdentityId = AwsCloudStandIn.GetIdentityId(request.IdentityPoolId, request.Logins)
            });
        }

        public Task<GetCredentialsForIdentityResponse> GetCredentialsForIdentityAsync(GetCredentialsForIdentityRequest request)
        {
            string accessKeyId = AwsCloudStandIn.OpenSession(request.IdentityId, request.Logins);
            return Task.FromResult(new GetCredentialsForIdentityResponse
            {
                IdentityId = request.IdentityId,
                Credentials = new Credentials { AccessKeyId = accessKeyId }
            });
        }

        public void Dispose()
        {
        }
    }
}
