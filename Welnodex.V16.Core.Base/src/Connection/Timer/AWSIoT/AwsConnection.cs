/*
 * Connects the app to AWS: Cognito user-pool calls for sign-up, password reset, login and account
 * deletion; Cognito identity-pool credentials; IoT calls that attach or detach devices ("things");
 * shadow reads and writes that carry gateway settings; and an MQTT client for timer-program
 * requests. Initialize must run first, because every other method reads the settings it loads, and
 * the MQTT client exists only after it succeeds. Most device methods log in lazily: when no
 * credentials are cached in _login, they call AuthenticateLogin with the stored username and
 * password and then reuse the result. MqttWithResponse publishes a request and awaits
 * _taskCompletionSource, which OnPublishReceived completes when a reply arrives on a subscribed
 * topic; unsubscribing then makes OnUnsubscribed disconnect the client. Results come back as
 * ConnectionResult values rather than exceptions; the catch blocks log and return the exception
 * message.
 */
using Amazon;
using Amazon.CognitoIdentity;
using Amazon.CognitoIdentity.Model;
using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;
using Amazon.Extensions.CognitoAuthentication;
using Amazon.IoT;
using Amazon.IoT.Model;
using Amazon.IotData;
using Amazon.IotData.Model;
using Welnodex.V16.Core.Base.Connection.Timer.Helper;
using Welnodex.V16.Core.Base.Helper;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Helper;
using Welnodex.V16.Core.Interfaces.Utils.Connection;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sockets.Plugin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace Welnodex.V16.Core.Base.Connection.Timer.AWSIoT
{
    /// <summary>
    /// One instance holds the cached login, the MQTT client and the pending request state, so calls
    /// that share these fields run against the same connection.
    /// </summary>
    public class AwsConnection : Interfaces.Common.IAwsConnection
    {
        #region Constants

        /// <summary>
        /// Both file names are joined to the application files folder in ReadAwsSettingsFile; the
        /// certificate is loaded with the decrypted settings password.
        /// </summary>
        private const string APP_AWS_CERT = "987b096834.pfx";
        private const string APP_AWS_ROOT = "awsroot.pem";
        /// <summary>
        /// {0} is the thing name and {1} the system id, so thing "abc" with sysId 2 gives
        /// "talento/abc/sys2/programRead".
        /// </summary>
        private const string AWS_PROG_READ_TOPIC = "talento/{0}/sys{1}/programRead";
        private const string AWS_PROG_WRITE_TOPIC = "talento/{0}/sys{1}/programWrite";
        private const string AWS_ADD_THING_TOPIC = "talento/thing/attach";
        /// <summary>
        /// TryRemoveThingByGuid publishes here after a successful detach, sending a JSON body with
        /// the thing name and the principal id.
        /// </summary>
        private const string AWS_DELETE_THING_TOPIC = "talento/thing/detach";
        /// <summary>
        /// MqttWithResponse subscribes to this topic and the response topic; a message here
        /// completes the pending wait with false, while one on the response topic completes it with
        /// true.
        /// </summary>
        private const string AWS_THING_ERROR_TOPIC = "talento/thing/error";
        private const string AWS_THING_RESPONSE_TOPIC = "talento/thing/response";
        /// <summary>
        /// The one-byte payload sent as a program read request, both by MqttWithResponse and
        /// ContinueToPublish.
        /// </summary>
        private static readonly byte READ_PROGRAM = 0x3F;

        #endregion

        #region Fields

        /// <summary>
        /// Loaded by ReadAwsSettingsFile; after Initialize its Password holds the decrypted value
        /// and Root and Cert hold full file paths.
        /// </summary>
        private AwsSettings _awsSettings;
        /// <summary>
        /// Last program-read topic built by ReceiveProgram, reused by ContinueToPublish to repeat
        /// the request.
        /// </summary>
        private string _topic;
        /// <summary>
        /// Cached identity-pool credentials and identity id; null until a login succeeds, and
        /// methods that need it log in on demand and then store the result here.
        /// </summary>
        private AuthenticatedLogin _login;
        /// <summary>
        /// Created in Initialize with mutual TLS; it stays null if Initialize fails before
        /// construction, and then the MQTT paths throw.
        /// </summary>
        private MqttClient _mqttClient;
        /// <summary>
        /// Replaced for each MQTT request; OnPublishReceived completes it from the client's receive
        /// callback, and MqttWithResponse waits on it with a timeout.
        /// </summary>
        private TaskCompletionSource<bool> _taskCompletionSource;

        #endregion

        #region Properties

        public string ThingName { get; set; }

        #endregion Properties

        #region Events

        /// <summary>
        /// Raised by AddThingAsLanGateway with the gateway decoded from the thing's shadow.
        /// </summary>
        public event EventHandler<AddSuccessfulEventArgs> AddSuccessful;
        /// <summary>
        /// Raised by ReceiveSettings when a shadow is read but yields no state or no gateway.
        /// </summary>
        public event EventHandler<DeviceOfflineEventArgs> DeviceOffline;
        /// <summary>
        /// Raised by OnPublishReceived with the program decoded from a programRead message.
        /// </summary>
        public event EventHandler<TimerProgramReceivedEventArgs> ProgramReceived;

        #endregion Events

        #region Constructor

        public AwsConnection()
        { }

        #endregion Constructor

        #region Public Methods

        /// <summary>
        /// Order matters: the settings file supplies the encrypted password, the password opens the
        /// client certificate, and both certificates are needed to build the MQTT client. Failures
        /// are logged, not thrown.
        /// </summary>
        public void Initialize()
        {
            try
            {
                ReadAwsSettingsFile();

                // The decrypted value overwrites the field, so later code reads the plain password
                // from _awsSettings.
                _awsSettings.Password = EncryptionHelper.Decrypt(_awsSettings.Password);
                var certificate = new X509Certificate2(_awsSettings.Cert, _awsSettings.Password);
                var root = X509Certificate.CreateFromCertFile(_awsSettings.Root);

                // Port 8883 with TLS 1.2, the root certificate and the client certificate gives
                // mutual TLS; the validation callback accepts the server only when the platform
                // reports no policy errors.
                _mqttClient = new MqttClient(_awsSettings.MqttEndpoint, 8883, true, root, certificate, uPLibrary.Networking.M2Mqtt.MqttSslProtocols.TLSv1_2, (sender, serverCertificate, chain, policyErrors) => { return policyErrors == SslPolicyErrors.None; });

                // These handlers drive the request flow: replies complete the pending wait, and
                // each unsubscribe disconnects the client.
                _mqttClient.MqttMsgPublishReceived += OnPublishReceived;
                _mqttClient.MqttMsgSubscribed += OnSubscribed;
                _mqttClient.MqttMsgUnsubscribed += OnUnsubscribed;
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(AwsConnection)}->{nameof(AwsConnection)}: {ex}");

                // Disconnects only a client that was built and connected before the failure.
                if (_mqttClient != null &&
                    _mqttClient.IsConnected)
                {
                    _mqttClient.Disconnect();
                }
            }
        }

        /// <summary>
        /// Delegates to the socket plugin's check; no AWS call is made.
        /// </summary>
        public bool CheckInternetConnection()
        {
            Sockets.Plugin.WebClient client = new Sockets.Plugin.WebClient();

            return client.CheckForInternetConnection();
        }

        /// <summary>
        /// Registers a user in the user pool with an email attribute, using anonymous credentials
        /// because sign-up needs only the app client id. Success means HTTP 200; an exception
        /// yields a failed result with its message.
        /// </summary>
        public async Task<ConnectionResult> SignUp(string username, string password, string email)
        {
            try
            {
                var anonCredentials = new Amazon.Runtime.AnonymousAWSCredentials();
                using (var provider = new AmazonCognitoIdentityProviderClient(anonCredentials, _awsSettings.RegionEndpoint))
                {
                    SignUpRequest signUpRequest = new SignUpRequest();
                    signUpRequest.ClientId = _awsSettings.ClientID;
                    signUpRequest.Username = username;
                    signUpRequest.Password = password;

                    AttributeType item = new AttributeType();
                    item.Name = "email";
                    item.Value = email;
                    signUpRequest.UserAttributes.Add(item);

                    var response = await provider.SignUpAsync(signUpRequest);

                    // Any status other than 200 is reported as failure without a message.
                    if (response.HttpStatusCode.Equals(System.Net.HttpStatusCode.OK))
                    {
                        Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(SignUp)}: SignUp successful");
                        return new ConnectionResult(true);
                    }
                    else
                    {
                        return new ConnectionResult(false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(AwsConnection)}->{nameof(SignUp)}: {ex}");
                return new ConnectionResult(false, ex.Message);
            }
        }

        /// <summary>
        /// Confirms a registration with the code sent to the user; same anonymous-client pattern
        /// and result rules as SignUp.
        /// </summary>
        public async Task<ConnectionResult> ConfirmSignUp(string username, string code)
        {
            try
            {
                var anonCredentials = new Amazon.Runtime.AnonymousAWSCredentials();
                using (var provider = new AmazonCognitoIdentityProviderClient(anonCredentials, _awsSettings.RegionEndpoint))
                {
                    ConfirmSignUpRequest confirmSignUpRequest = new ConfirmSignUpRequest();
                    confirmSignUpRequest.Username = username;
                    confirmSignUpRequest.ClientId = _awsSettings.ClientID;
                    confirmSignUpRequest.ConfirmationCode = code;

                    var response = await provider.ConfirmSignUpAsync(confirmSignUpRequest);

                    if (response.HttpStatusCode.Equals(System.Net.HttpStatusCode.OK))
                    {
                        Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(ConfirmSignUp)}: Confirmation successful");
                        return new ConnectionResult(true);
                    }
                    else
                    {
                        return new ConnectionResult(false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(AwsConnection)}->{nameof(ConfirmSignUp)}: {ex}");
                return new ConnectionResult(false, ex.Message);
            }
        }

        /// <summary>
        /// Asks the user pool to send the confirmation code again; HTTP 200 gives success.
        /// </summary>
        public async Task<ConnectionResult> ResendConfirmationCode(string username)
        {
            try
            {
                var anonCredentials = new Amazon.Runtime.AnonymousAWSCredentials();
                using (var provider = new AmazonCognitoIdentityProviderClient(anonCredentials, _awsSettings.RegionEndpoint))
                {
                    ResendConfirmationCodeRequest resendConfirmationCodeRequest = new ResendConfirmationCodeRequest();
                    resendConfirmationCodeRequest.ClientId = _awsSettings.ClientID;
                    resendConfirmationCodeRequest.Username = username;

                    var response = await provider.ResendConfirmationCodeAsync(resendConfirmationCodeRequest);

                    if (response.HttpStatusCode.Equals(System.Net.HttpStatusCode.OK))
                    {
                        Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(ResendConfirmationCode)}: Resend confirmation code successful");
                        return new ConnectionResult(true);
                    }
                    else
                    {
                        return new ConnectionResult(false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(AwsConnection)}->{nameof(ResendConfirmationCode)}: {ex}");
                return new ConnectionResult(false, ex.Message);
            }
        }

        /// <summary>
        /// Starts the password reset flow, which sends a code used later by ConfirmForgotPassword.
        /// </summary>
        public async Task<ConnectionResult> ForgotPassword(string username)
        {
            try
            {
                var anonCredentials = new Amazon.Runtime.AnonymousAWSCredentials();
                using (var provider = new AmazonCognitoIdentityProviderClient(anonCredentials, _awsSettings.RegionEndpoint))
                {
                    ForgotPasswordRequest forgotPasswordRequest = new ForgotPasswordRequest();
                    forgotPasswordRequest.ClientId = _awsSettings.ClientID;
                    forgotPasswordRequest.Username = username;

                    var response = await provider.ForgotPasswordAsync(forgotPasswordRequest);

                    if (response.HttpStatusCode.Equals(System.Net.HttpStatusCode.OK))
                    {
                        Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(ForgotPassword)}: Forgot password successful");
                        return new ConnectionResult(true);
                    }
                    else
                    {
                        return new ConnectionResult(false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(AwsConnection)}->{nameof(ForgotPassword)}: {ex}");
                return new ConnectionResult(false, ex.Message);
            }
        }

        /// <summary>
        /// Completes the reset by sending the code together with the new password.
        /// </summary>
        public async Task<ConnectionResult> ConfirmForgotPassword(string username, string password, string code)
        {
            try
            {
                var anonCredentials = new Amazon.Runtime.AnonymousAWSCredentials();
                using (var provider = new AmazonCognitoIdentityProviderClient(anonCredentials, _awsSettings.RegionEndpoint))
                {
                    ConfirmForgotPasswordRequest request = new ConfirmForgotPasswordRequest();
                    request.ClientId = _awsSettings.ClientID;
                    request.Password = password;
                    request.ConfirmationCode = code;
                    request.Username = username;

                    var response = await provider.ConfirmForgotPasswordAsync(request);

                    if (response.HttpStatusCode.Equals(System.Net.HttpStatusCode.OK))
                    {
                        Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(ConfirmForgotPassword)}: Confirm forgot password successful");
                        return new ConnectionResult(true);
                    }
                    else
                    {
                        return new ConnectionResult(false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(AwsConnection)}->{nameof(ConfirmForgotPassword)}: {ex}");
                return new ConnectionResult(false, ex.Message);
            }
        }

        /// <summary>
        /// Logs in by SRP against the user pool, swaps the returned ID token for an identity id and
        /// temporary credentials from the identity pool, caches them in _login and returns them as
        /// the result. Empty username or password fails at once without a network call.
        /// </summary>
        public async Task<ConnectionResult> AuthenticateLogin(string username, string password)
        {
            if (string.IsNullOrEmpty(username) ||
                string.IsNullOrEmpty(password))
            {
                return new ConnectionResult(false);
            }

            try
            {
                var anonCredentials = new Amazon.Runtime.AnonymousAWSCredentials();
                var provider = new AmazonCognitoIdentityProviderClient(anonCredentials, _awsSettings.RegionEndpoint);
                var userPool = new CognitoUserPool(_awsSettings.UserPoolID, _awsSettings.ClientID, provider);
                var user = new CognitoUser(username, _awsSettings.ClientID, userPool, provider);

                InitiateSrpAuthRequest authRequest = new InitiateSrpAuthRequest()
                {
                    Password = password
                };

                // The SRP flow sends a proof instead of the password; its AuthenticationResult
                // supplies the ID token used below.
                AuthFlowResponse context = await user.StartWithSrpAuthAsync(authRequest).ConfigureAwait(false);

                using (var cognitoClient = new AmazonCognitoIdentityClient(anonCredentials, _awsSettings.RegionEndpoint))
                {
                    // The settings' LoginToken is the provider key the identity pool expects for
                    // this user pool's ID tokens.
                    Dictionary<string, string> logins = new Dictionary<string, string> { { _awsSettings.LoginToken, context.AuthenticationResult.IdToken } };
                    GetIdRequest idRequest = new GetIdRequest() { IdentityPoolId = _awsSettings.IdentityPoolID, Logins = logins };

                    var idResponse = await cognitoClient.GetIdAsync(idRequest);

                    // The same logins map is sent again, since the identity pool issues
                    // credentials only against the token that proves the identity.
                    var credRequest = new GetCredentialsForIdentityRequest() { IdentityId = idResponse.IdentityId, Logins = logins };
                    var credResponse = await cognitoClient.GetCredentialsForIdentityAsync(credRequest);

                    // Overwrites any earlier cached login, so later device calls use these
                    // credentials.
                    _login = new AuthenticatedLogin() { Credentials = credResponse.Credentials, IdentityId = credResponse.IdentityId };

                    return new ConnectionResult(true, _login);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(AwsConnection)}->{nameof(AuthenticateLogin)}: {ex}");
                return new ConnectionResult(false, ex.Message);
            }
        }

        /// <summary>
        /// Lists every thing attached to the logged-in identity after making sure the named IoT
        /// policy is attached to that identity. The result holds the full list of thing names
        /// collected across all pages.
        /// </summary>
        public async Task<ConnectionResult> ScanAwsForThings()
        {
            try
            {
                // Lazy login: a failed login result is returned unchanged to the caller.
                if (_login == null)
                {
                    var result = await AuthenticateLogin(ApplicationContext.Instance.Settings.Username, ApplicationContext.Instance.Settings.Password);

                    if (!result.Successful)
                    {
                        return result;
                    }
                    else
                    {
                        _login = (AuthenticatedLogin)result.Result;
                    }
                }

                using (AmazonIoTClient iotClient = new AmazonIoTClient(_login.Credentials, _awsSettings.RegionEndpoint))
                {
                    AttachPolicyRequest attachPolicyRequest = new AttachPolicyRequest()
                    {
                        PolicyName = "talento_policy",
                        Target = _login.IdentityId
                    };

                    // Attaching the policy to the identity before any listing lets the identity's
                    // credentials use IoT.
                    await iotClient.AttachPolicyAsync(attachPolicyRequest);

                    // Pages of up to 200 names; NextMarker is empty on the last page.
                    var getThingsRequest = new ListPrincipalThingsRequest()
                    {
                        Principal = _login.IdentityId,
                        MaxResults = 200
                    };
                    var listThingsResponse = await iotClient.ListPrincipalThingsAsync(getThingsRequest);
                    var things = listThingsResponse.Things;

                    while (!string.IsNullOrEmpty(listThingsResponse.NextMarker))
                    {
                        getThingsRequest = new ListPrincipalThingsRequest()
                        {
                            Principal = _login.IdentityId,
                            MaxResults = 200,
                            Marker = listThingsResponse.NextMarker
                        };
                        listThingsResponse = await iotClient.ListPrincipalThingsAsync(getThingsRequest);
                        // Later pages are appended to the first page's list, so 450 things come
                        // back as pages of 200, 200 and 50 in one list.
                        things.AddRange(listThingsResponse.Things);
                    }

                    return new ConnectionResult(true, things);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(AwsConnection)}->{nameof(ScanAwsForThings)}: {ex}");
                return new ConnectionResult(false, ex.Message);
            }
        }

        /// <summary>
        /// Attaches the thing named by the guid to the logged-in identity and, on HTTP 200, reads
        /// its shadow through AddThingAsLanGateway, so the overall result depends on both steps.
        /// </summary>
        public async Task<ConnectionResult> TryAddThingByGuid(Guid guid)
        {
            try
            {
                if (_login == null)
                {
                    var result = await AuthenticateLogin(ApplicationContext.Instance.Settings.Username, ApplicationContext.Instance.Settings.Password);

                    if (!result.Successful)
                    {
                        return result;
                    }
                    else
                    {
                        _login = (AuthenticatedLogin)result.Result;
                    }
                }

                using (AmazonIoTClient iotClient = new AmazonIoTClient(_login.Credentials, _awsSettings.RegionEndpoint))
                {
                    var thingName = guid.ToString();
                    AttachThingPrincipalRequest attachRequest = new AttachThingPrincipalRequest()
                    {
                        ThingName = thingName,
                        Principal = _login.IdentityId
                    };

                    var attachResponse = await iotClient.AttachThingPrincipalAsync(attachRequest);

                    if (attachResponse.HttpStatusCode.Equals(System.Net.HttpStatusCode.OK))
                    {
                        Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(TryAddThingByGuid)}: Thing {thingName} attached to Principal {_login.IdentityId}");
                        // The shadow read may retry for up to about 25 seconds inside
                        // ReceiveSettings.
                        return await AddThingAsLanGateway(guid);
                    }
                    else
                    {
                        return new ConnectionResult(false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(AwsConnection)}->{nameof(TryAddThingByGuid)}: {ex}");
                return new ConnectionResult(false, ex.Message);
            }
        }

        /// <summary>
        /// Sends one MQTT request and waits up to 10 seconds for the reply. A topic containing
        /// "programRead" is a program read: it subscribes to that same topic and publishes
        /// READ_PROGRAM. Any other topic is a thing request: it subscribes to the response and
        /// error topics and publishes a JSON body with the thing and principal. Success needs a
        /// reply that sets the pending task to true within the timeout.
        /// </summary>
        private async Task<ConnectionResult> MqttWithResponse(string topic, string thingName)
        {
            try
            {
                string[] subscriptionTopics;
                string errorMessage;
                byte[] msg;
                byte[] qosLevels;

                // The error text returned on timeout or negative reply depends on the kind of
                // request.
                if (topic.Contains("programRead"))
                {
                    subscriptionTopics = new string[] { topic };
                    qosLevels = new byte[] { 1 };
                    msg = new byte[] { READ_PROGRAM };
                    errorMessage = "failedToReadData";
                }
                else
                {
                    // Reads _login.IdentityId, so callers must have logged in first;
                    // TryRemoveThingByGuid does.
                    subscriptionTopics = new string[] { AWS_THING_RESPONSE_TOPIC, AWS_THING_ERROR_TOPIC };
                    qosLevels = new byte[] { 1, 1 };
                    JObject json = new JObject
                    {
                        ["thing"] = thingName,
                        ["principal"] = _login.IdentityId
                    };
                    msg = Encoding.UTF8.GetBytes(json.ToString());
                    errorMessage = "mqttFailed";
                }

                _mqttClient.Subscribe(subscriptionTopics, qosLevels);

                // The first connect generates a random client id; later connects reuse the id the
                // client already has.
                if (_mqttClient.ClientId == null)
                {
                    _mqttClient.Connect(Guid.NewGuid().ToString());
                }
                else
                {
                    _mqttClient.Connect(_mqttClient.ClientId);
                }
                if (_mqttClient.IsConnected)
                {
                    // A fresh completion source per request, created before publishing so a fast
                    // reply completes this request's task and not an older one.
                    _taskCompletionSource = new TaskCompletionSource<bool>();
                    Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(MqttWithResponse)}: MqttClient successfully connected.");
                    ushort packetId = _mqttClient.Publish(topic, msg);
                    Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(MqttWithResponse)}: Publish on {topic} with result {packetId}.");

                    // WhenAny returns the completion task only if it finished within 10000 ms; a
                    // false result from the error topic fails here too.
                    if (await Task.WhenAny(_taskCompletionSource.Task, Task.Delay(10000)) == _taskCompletionSource.Task &&
                         _taskCompletionSource.Task.Result)
                    {
                        return new ConnectionResult(true);
                    }
                }

                // Reached on timeout, error reply or failed connect; unsubscribing also fires
                // OnUnsubscribed, which disconnects the client.
                _mqttClient.Unsubscribe(subscriptionTopics);

                return new ConnectionResult(false, errorMessage);
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(AwsConnection)}->{nameof(MqttWithResponse)}: {ex}");

                Logger.Write(Level.Error, $"{nameof(AwsConnection)}->{nameof(MqttWithResponse)}: {ex.InnerException}");
                Logger.Write(Level.Error, $"{nameof(AwsConnection)}->{nameof(MqttWithResponse)}: {ex.Message}");
                Logger.Write(Level.Error, $"{nameof(AwsConnection)}->{nameof(MqttWithResponse)}: {ex.InnerException?.Message}");
                Logger.Write(Level.Error, $"{nameof(AwsConnection)}->{nameof(MqttWithResponse)}: {ex.StackTrace}");
                return new ConnectionResult(false, ex.Message);
            }
        }

        /// <summary>
        /// Detaches the thing from the logged-in identity and then announces the detach over MQTT.
        /// The returned success depends only on the detach status code; the MQTT step is logged but
        /// does not change the result.
        /// </summary>
        public async Task<ConnectionResult> TryRemoveThingByGuid(Guid guid)
        {
            try
            {
                if (_login == null)
                {
                    var result = await AuthenticateLogin(ApplicationContext.Instance.Settings.Username, ApplicationContext.Instance.Settings.Password);

                    if (!result.Successful)
                    {
                        return result;
                    }
                    else
                    {
                        _login = (AuthenticatedLogin)result.Result;
                    }
                }

                using (AmazonIoTClient iotClient = new AmazonIoTClient(_login.Credentials, _awsSettings.RegionEndpoint))
                {
                    var thingName = guid.ToString();
                    DetachThingPrincipalRequest detachRequest = new DetachThingPrincipalRequest()
                    {
                        ThingName = thingName,
                        Principal = _login.IdentityId
                    };

                    // Throws on service errors, and the catch turns that into a failed result with
                    // the message.
                    var detachResponse = await iotClient.DetachThingPrincipalAsync(detachRequest);

                    if (detachResponse.HttpStatusCode.Equals(System.Net.HttpStatusCode.OK))
                    {
                        var mqttResponse = await MqttWithResponse(AWS_DELETE_THING_TOPIC, thingName);
                        Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(TryRemoveThingByGuid)}: Thing {thingName} detached from Principal {_login.IdentityId}");

                        // One second of extra wait before reporting success.
                        await Task.Delay(1000);
                        return new ConnectionResult(true);
                    }
                    else
                    {
                        return new ConnectionResult(false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(AwsConnection)}->{nameof(TryRemoveThingByGuid)}: {ex}");
                return new ConnectionResult(false, ex.Message);
            }
        }

        /// <summary>
        /// Reads the thing's shadow and, when it decodes to a gateway, stamps it with the thing id
        /// and raises AddSuccessful. A failed read, or a result that is not a gateway, returns the
        /// settings result unchanged.
        /// </summary>
        public async Task<ConnectionResult> AddThingAsLanGateway(Guid thingId)
        {
            var result = await ReceiveSettings(thingId);

            if (result.Successful)
            {
                if (result.Result is ILanGateway lanGateway)
                {
                    lanGateway.LanGatewayId = thingId;
                    AddSuccessful?.Invoke(this, new AddSuccessfulEventArgs(lanGateway));
                    return new ConnectionResult(true);
                }
            }

            return result;
        }

        /// <summary>
        /// Up to five attempts to read the shadow and decode it as a gateway. Only exceptions whose
        /// message contains "ForbiddenException" are retried, after 5 seconds each; any other
        /// exception returns its message at once. A shadow that reads but gives no state or no
        /// gateway raises DeviceOffline and returns "noShadow" without retrying.
        /// </summary>
        public async Task<ConnectionResult> ReceiveSettings(Guid guid)
        {
            int tryCount = 0;
            do
            {
                try
                {
                    // ReceiveShadow returns null when the fallback login fails, which takes the
                    // DeviceOffline path below.
                    JObject jSettings = await ReceiveShadow(guid.ToString());

                    if (jSettings != null)
                    {
                        ILanGateway settings = LanGateway.FromJSON(jSettings);

                        if (settings != null)
                        {
                            settings.LanGatewayId = guid;

                            return new ConnectionResult(true, settings);
                        }
                    }

                    DeviceOffline?.Invoke(this, new DeviceOfflineEventArgs(guid));
                    return new ConnectionResult(false, "noShadow");
                }
                catch (Exception ex)
                {
                    // A forbidden error falls through to the delay; other errors leave the loop.
                    if (!ex.Message.Contains("ForbiddenException"))
                    {
                        Logger.Write(Level.Error, $"{nameof(AwsConnection)}->{nameof(AddThingAsLanGateway)}: {ex}");

                        return new ConnectionResult(false, ex.Message);
                    }
                };

                await Task.Delay(5000);

                tryCount++;
            } while (tryCount < 5);

            // Reached after five forbidden errors, roughly 25 seconds of waiting in total.
            return new ConnectionResult(false, "noShadow");
        }

        /// <summary>
        /// Pushes the gateway's JSON to its shadow as the desired state, with the gateway id as the
        /// thing name.
        /// </summary>
        public async Task<ConnectionResult> SendSettings(ILanGateway lanGateway)
        {
            try
            {
                var result = await SendShadow(lanGateway.LanGatewayId.ToString(), lanGateway.ToJSON(true));
                return result;
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(AwsConnection)}->{nameof(SendSettings)}: {ex}");
                return new ConnectionResult(false, ex.Message);
            }
        }

        /// <summary>
        /// Builds the program-read topic for the thing and system, keeps it in _topic for
        /// ContinueToPublish, and runs the MQTT request. The program itself arrives through
        /// ProgramReceived, not in this result.
        /// </summary>
        public async Task<ConnectionResult> ReceiveProgram(string thingName, int sysId)
        {
            try
            {
                _topic = string.Format(AWS_PROG_READ_TOPIC, thingName, sysId);

                Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(ReceiveProgram)}: Receive program from {thingName} sys {sysId}.");

                var result = await MqttWithResponse(_topic, thingName);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(AwsConnection)}->{nameof(ReceiveProgram)}: {ex}");
                return new ConnectionResult(false, ex.Message);
            }
        }

        /// <summary>
        /// Encodes the program with QueueGenerator and publishes it over the IoT data HTTP
        /// endpoint, not the MQTT client, to the programWrite topic for the given system. HTTP 200
        /// means success; no reply from the device is awaited. Unlike most methods here, service
        /// exceptions are not caught.
        /// </summary>
        public async Task<ConnectionResult> SendProgram(string thingName, int sysId, ITimerProgram program)
        {
            if (_login == null)
            {
                var result = await AuthenticateLogin(ApplicationContext.Instance.Settings.Username, ApplicationContext.Instance.Settings.Password);

                if (!result.Successful)
                {
                    return result;
                }
                else
                {
                    _login = (AuthenticatedLogin)result.Result;
                }
            }

            // The byte encoding is the same one OnPublishReceived decodes with
            // TimerProgramFromByte.
            byte[] command = QueueGenerator.TimerProgramToByte(program);

            Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(SendProgram)}: Send program to {thingName} sys {sysId}.");

            using (AmazonIotDataClient iotDataClient = new AmazonIotDataClient(_awsSettings.IotEndpoint, _login.Credentials))
            using (MemoryStream memStream = new MemoryStream(command))
            {
                // QoS 0 means the publish is not retried for delivery.
                PublishRequest publishRequest = new PublishRequest()
                {
                    Qos = 0,
                    Payload = memStream,
                    Topic = string.Format(AWS_PROG_WRITE_TOPIC, thingName, sysId)
                };

                var response = await iotDataClient.PublishAsync(publishRequest);

                Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(SendProgram)}: Program sent with responce {response.HttpStatusCode}.");

                if (response.HttpStatusCode == HttpStatusCode.OK)
                {
                    return new ConnectionResult(true);
                }
            }

            return new ConnectionResult(false);
        }

        /// <summary>
        /// Removes the user account: SRP authentication with the given password yields an access
        /// token, and the delete call uses that token, so the password must be correct. Empty
        /// username or password fails without a network call.
        /// </summary>
        public async Task<ConnectionResult> DeleteUser(string username, string password)
        {
            try
            {
                if (string.IsNullOrEmpty(username) ||
                    string.IsNullOrEmpty(password))
                {
                    return new ConnectionResult(false);
                }

                var anonCredentials = new Amazon.Runtime.AnonymousAWSCredentials();
                var provider = new AmazonCognitoIdentityProviderClient(anonCredentials, _awsSettings.RegionEndpoint);
                var userPool = new CognitoUserPool(_awsSettings.UserPoolID, _awsSettings.ClientID, provider);
                var user = new CognitoUser(username, _awsSettings.ClientID, userPool, provider);

                InitiateSrpAuthRequest authRequest = new InitiateSrpAuthRequest()
                {
                    Password = password
                };

                AuthFlowResponse context = await user.StartWithSrpAuthAsync(authRequest).ConfigureAwait(false);

                using (var provider2 = new AmazonCognitoIdentityProviderClient(anonCredentials, _awsSettings.RegionEndpoint))
                {
                    // Deleting by access token acts on the account that just authenticated.
                    DeleteUserRequest deleteUserRequest = new DeleteUserRequest()
                    {
                        AccessToken = context.AuthenticationResult.AccessToken
                    };

                    var response = await provider2.DeleteUserAsync(deleteUserRequest);

                    if (response.HttpStatusCode.Equals(System.Net.HttpStatusCode.OK))
                    {
                        Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(DeleteUser)}: Delete user successful");
                        return new ConnectionResult(true);
                    }
                    else
                    {
                        return new ConnectionResult(false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(AwsConnection)}->{nameof(DeleteUser)}: {ex}");
                return new ConnectionResult(false, ex.Message);
            }
        }


        public async Task<ConnectionResult> Login(string username, string password)
        {
            // Empty username or password fails without a network call, as in AuthenticateLogin.
            if (string.IsNullOrEmpty(username) ||
               string.IsNullOrEmpty(password))
            {
                return new ConnectionResult(false);
            }

            try
            {
                var anonCredentials = new Amazon.Runtime.AnonymousAWSCredentials();
                var provider = new AmazonCognitoIdentityProviderClient(anonCredentials, _awsSettings.RegionEndpoint);
                var userPool = new CognitoUserPool(_awsSettings.UserPoolID, _awsSettings.ClientID, provider);
                var user = new CognitoUser(username, _awsSettings.ClientID, userPool, provider);

                InitiateSrpAuthRequest authRequest = new InitiateSrpAuthRequest()
                {
                    Password = password
                };

                AuthFlowResponse context = await user.StartWithSrpAuthAsync(authRequest).ConfigureAwait(false);

                GetCredentialsForIdentityResponse credentials;
                using (var cognitoClient = new AmazonCognitoIdentityClient(anonCredentials, RegionEndpoint.EUCentral1))
                {
                    Dictionary<string, string> logins = new Dictionary<string, string> { { _awsSettings.LoginToken, context.AuthenticationResult.IdToken } };
                    GetIdRequest idRequest = new GetIdRequest() { IdentityPoolId = _awsSettings.IdentityPoolID, Logins = logins };

                    var idResponse = await cognitoClient.GetIdAsync(idRequest);

                    var credRequest = new GetCredentialsForIdentityRequest() { IdentityId = idResponse.IdentityId, Logins = logins };
                    credentials = await cognitoClient.GetCredentialsForIdentityAsync(credRequest);
                }

                using (AmazonIoTClient iotClient = new AmazonIoTClient(credentials.Credentials, _awsSettings.RegionEndpoint))
                {
                    var response = await iotClient.ListPrincipalThingsAsync(credentials.IdentityId);
                    var things = response.Things;

                    foreach (var tmp in things)
                    {
                        using (AmazonIotDataClient iotDataClient = new AmazonIotDataClient(_awsSettings.IotEndpoint, credentials.Credentials))
                        {
                            GetThingShadowRequest shadowRequest = new GetThingShadowRequest()
                            {
                                ThingName = tmp
                            };

                            var thingShadow = await iotDataClient.GetThingShadowAsync(shadowRequest);

                            using (var reader = new StreamReader(thingShadow.Payload, Encoding.UTF8))
                            {
                                var result = reader.ReadToEnd();
                            }
                        }
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(AwsConnection)}->{nameof(AuthenticateLogin)}: {ex}");
                return new ConnectionResult(false, ex.Message);
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Fetches the thing's shadow through the IoT data endpoint and returns its state.reported
        /// object, adding a lastSync value derived from the reported metadata timestamps. Returns
        /// null only when the fallback login fails; service and parse errors propagate to the
        /// caller.
        /// </summary>
        private async Task<JObject> ReceiveShadow(string thingName)
        {
            Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(ReceiveShadow)}: Try read shadow of {thingName}.");

            if (_login == null)
            {
                var result = await AuthenticateLogin(ApplicationContext.Instance.Settings.Username, ApplicationContext.Instance.Settings.Password);

                if (!result.Successful)
                {
                    return null;
                }
                else
                {
                    _login = (AuthenticatedLogin)result.Result;
                }
            }

            string responseText;
            using (AmazonIotDataClient iotDataClient = new AmazonIotDataClient(_awsSettings.IotEndpoint, _login.Credentials))
            {
                GetThingShadowRequest shadowRequest = new GetThingShadowRequest()
                {
                    ThingName = thingName
                };

                var thingShadow = await iotDataClient.GetThingShadowAsync(shadowRequest);

                using (var reader = new StreamReader(thingShadow.Payload, Encoding.UTF8))
                {
                    responseText = reader.ReadToEnd();
                }
            }

            Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(ReceiveShadow)}: Shadow of {thingName} successfully read.");

            // The shadow document holds state and metadata objects; the metadata mirrors the
            // reported fields with a timestamp for each.
            JObject jSettings = JObject.Parse(responseText);
            Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(ReceiveShadow)}: Shadow: {jSettings}");

            // Only when reported metadata exists is lastSync added, written in round-trip "O"
            // format inside the reported state before that state is extracted.
            if (jSettings["metadata"]["reported"] != null)
            {
                JObject shadowMetatdata = (JObject)jSettings["metadata"]["reported"];
                string metaDataString = shadowMetatdata.ToString();

                DateTime lastSync = GetLastSyncFromShadow(metaDataString);
                jSettings["state"]["reported"]["lastSync"] = lastSync.ToString("O");

            }
            // Returns a reference into the parsed document, so the lastSync set above is part of
            // the returned object.
            JObject state = (JObject)jSettings["state"]["reported"];

            return state;
        }

        /// <summary>
        /// Scans the indented JSON text of the reported metadata for every "timestamp" key and
        /// returns the largest value as a date. Seconds values 1500000000 and 1600000000 give
        /// 1600000000. If no key is found, 0 is passed to the conversion.
        /// </summary>
        private DateTime GetLastSyncFromShadow(string shadowString)
        {
            List<int> indexList = AllIndexesOf(shadowString, "timestamp");
            int maxValue = 0;
            List<int> lastSyncVariables = new List<int>();

            foreach (int i in indexList)
            {
                // The key is 9 characters, followed by a quote, a colon and a space in the
                // indented JSON, so i + 12 is the first digit; 10 digits are read as seconds.
                int intTimestamp = Convert.ToInt32(
                                                shadowString.Substring(
                                                    i + 12, 10));
                if (intTimestamp > maxValue)
                {
                    maxValue = intTimestamp;
                }
            }
            return TimestampHelper.UnixTimeStampToDateTime(maxValue);
        }

        /// <summary>
        /// Returns the start index of each non-overlapping occurrence of value in str, in order;
        /// "abab" with "ab" gives 0 and 2, and no match gives an empty list.
        /// </summary>
        private List<int> AllIndexesOf(string str, string value)
        {
            List<int> indexes = new List<int>();
            int index = 0;
            while (true)
            {
                index = str.IndexOf(value, index);
                if (index == -1)
                    return indexes;
                indexes.Add(index);
                // Skipping the whole match makes the next search start after it, which is why
                // matches never overlap.
                index += value.Length;
            }
        }

        /// <summary>
        /// Writes the settings as the desired state, leaving the device to apply them and report
        /// back. It returns the failed login result when the fallback login fails.
        /// </summary>
        private async Task<ConnectionResult> SendShadow(string thingName, JObject settings)
        {
            JObject jSettings = new JObject
            {
                ["state"] = new JObject
                {
                    ["desired"] = settings
                }
            };

            if (_login == null)
            {
                var result = await AuthenticateLogin(ApplicationContext.Instance.Settings.Username, ApplicationContext.Instance.Settings.Password);

                if (!result.Successful)
                {
                    return result;
                }
                else
                {
                    _login = (AuthenticatedLogin)result.Result;
                }
            }

            using (AmazonIotDataClient iotDataClient = new AmazonIotDataClient(_awsSettings.IotEndpoint, _login.Credentials))

            using (MemoryStream ms = new MemoryStream())
            {
                byte[] jsonMessage = Encoding.UTF8.GetBytes(jSettings.ToString());

                ms.Write(jsonMessage, 0, jsonMessage.Length);
                // The stream must be rewound after writing, or the request would read from its end
                // and send an empty payload.
                ms.Position = 0;

                UpdateThingShadowRequest shadowRequest = new UpdateThingShadowRequest()
                {
                    Payload = ms,
                    ThingName = thingName
                };

                var thingShadow = await iotDataClient.UpdateThingShadowAsync(shadowRequest);

                if (thingShadow.HttpStatusCode.Equals(System.Net.HttpStatusCode.OK))
                {
                    Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(SendShadow)}: Shadow of {thingName} successfully sent");
                    return new ConnectionResult(true);
                }
                else
                {
                    return new ConnectionResult(false);
                }
            }
        }

        /// <summary>
        /// Runs on the MQTT client's receive callback and completes the request awaited in
        /// MqttWithResponse. Program data completes it with true and is decoded and raised through
        /// ProgramReceived; a response-topic message completes it with true and an error-topic
        /// message with false. Each handled case unsubscribes, which disconnects the client through
        /// OnUnsubscribed. Messages on other topics are only logged.
        /// </summary>
        private void OnPublishReceived(object sender, MqttMsgPublishEventArgs e)
        {
            Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(OnPublishReceived)}: Received publish {e.Topic}.");

            // The request itself is one byte and comes back on this subscribed topic, so the
            // length test lets only a longer program payload through.
            if (e.Topic.Contains("programRead") &&
                e.Message.Length > 1)
            {
                // TrySetResult ignores a task already completed, so a late or repeated reply has
                // no effect on it.
                _taskCompletionSource?.TrySetResult(true);

                Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(OnPublishReceived)}: Received program from {e.Topic}.");

                var program = QueueGenerator.TimerProgramFromByte(e.Message);

                ProgramReceived?.Invoke(this, new TimerProgramReceivedEventArgs(program));
                // Unsubscribes after the event has been raised, so the disconnect happens once
                // handlers have run.
                _mqttClient.Unsubscribe(new string[] { e.Topic });
            }
            else if (e.Topic.Contains(AWS_THING_RESPONSE_TOPIC))
            {
                // Matched by substring, so any topic containing the response topic name takes this
                // branch.
                _taskCompletionSource?.TrySetResult(true);
                Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(OnPublishReceived)}: Received response for MQTT Request.");
                _mqttClient.Unsubscribe(new string[] { AWS_THING_RESPONSE_TOPIC, AWS_THING_ERROR_TOPIC });
            }
            else if (e.Topic.Contains(AWS_THING_ERROR_TOPIC))
            {
                _taskCompletionSource?.TrySetResult(false);
                Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(OnPublishReceived)}: Received ERROR response for MQTT Request.");
                _mqttClient.Unsubscribe(new string[] { AWS_THING_RESPONSE_TOPIC, AWS_THING_ERROR_TOPIC });
            }
        }

        /// <summary>
        /// Deserializes the settings JSON from the path the file system provides, then replaces
        /// Root and Cert with paths in the application files folder, overriding any values from the
        /// file.
        /// </summary>
        private void ReadAwsSettingsFile()
        {
            _awsSettings = JsonConvert.DeserializeObject<AwsSettings>
                        (ApplicationContext.Instance.FileSystem.LoadFile(ApplicationContext.Instance.FileSystem.AwsSettingsPath));

            _awsSettings.Root = Path.Combine(ApplicationContext.Instance.FileSystem.ApplicationFilesPath, APP_AWS_ROOT);
            _awsSettings.Cert = Path.Combine(ApplicationContext.Instance.FileSystem.ApplicationFilesPath, APP_AWS_CERT);
        }

        /// <summary>
        /// Each unsubscribe ends the connection, so the next MqttWithResponse call connects again
        /// with the same client id.
        /// </summary>
        private void OnUnsubscribed(object sender, MqttMsgUnsubscribedEventArgs e)
        {
            Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(OnUnsubscribed)}: UnSubscribed.");
            _mqttClient.Disconnect();
        }

        private void OnSubscribed(object sender, MqttMsgSubscribedEventArgs e)
        {
            Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(OnSubscribed)}: Subscribed.");
        }

        /// <summary>
        /// Publishes the read request again on the last topic set by ReceiveProgram, without
        /// resubscribing or waiting; it needs ReceiveProgram to have run and the client to be
        /// connected.
        /// </summary>
        public void ContinueToPublish()
        {
            ushort packetId = _mqttClient.Publish(_topic, new byte[] { READ_PROGRAM });
            Logger.Write(Level.Info, $"{nameof(AwsConnection)}->{nameof(ReceiveProgram)}: Publish on {AWS_PROG_READ_TOPIC} with result {packetId}.");
        }

        #endregion Private Methods
    }
}
