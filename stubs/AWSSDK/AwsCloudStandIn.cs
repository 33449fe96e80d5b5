// Stand-in for the AWS cloud behind the SDK clients: the user pool (sign-up, confirmation,
// password sign-in), the identity pool, the IoT registry (things, principals, policies), the
// device shadows and the publishes, all kept in memory for the running process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using Amazon.Runtime;

namespace Amazon
{
    public static class AwsCloudStandIn
    {
        private static readonly object Lock = new object();
        private static readonly Dictionary<string, User> Users = new Dictionary<string, User>();
        private static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> Identities = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> Sessions = new Dictionary<string, string>();
        private static readonly Dictionary<string, Thing> Things = new Dictionary<string, Thing>();
        private static readonly HashSet<string> AttachedPolicies = new HashSet<string>();

        /// <summary>
        /// Raised for every publish on a topic, with the topic and the payload.
        /// </summary>
        public static event Action<string, byte[]> Published;

        #region user pool

        /// <summary>
        /// The confirmation code is returned to the caller, and GetConfirmationCode reads it back,
        /// whereas Cognito only delivers it by e-mail or SMS. Codes here also never expire.
        /// </summary>
        public static string SignUp(string username, string password, string email)
        {
            lock (Lock)
            {
                if (Users.ContainsKey(username))
                {
                    throw new AmazonServiceException("UsernameExistsException", HttpStatusCode.BadRequest);
                }

                var user = new User { Password = password, Email = email, Code = NewCode() };
                Users[username] = user;
                return user.Code;
            }
        }

        /// <summary>
        /// The confirmation code last sent to the user (what the e-mail would carry).
        /// </summary>
        public static string GetConfirmationCode(string username)
        {
            lock (Lock)
            {
                return GetUser(username).Code;
            }
        }

        public static void ResendCode(string username)
        {
            lock (Lock)
            {
                GetUser(username).Code = NewCode();
            }
        }

        public static void Confirm(string username, string code, string newPassword = null)
        {
            lock (Lock)
            {
                User user = GetUser(username);
                if (user.Code != code)
                {
                    throw new AmazonServiceException("CodeMismatchException", HttpStatusCode.BadRequest);
                }

                user.Confirmed = true;
                if (newPassword != null)
                {
                    user.Password = newPassword;
                }
            }
        }

        /// <summary>
        /// Checks user name and password and hands out a token for the user.
        /// </summary>
        public static string SignIn(string username, string password)
        {
            lock (Lock)
            {
                if (!Users.TryGetValue(username, out User user) || user.Password != password)
                {
                    throw new AmazonServiceException("NotAuthorizedException: Incorrect username or password.",
                        HttpStatusCode.BadRequest);
                }

                if (!user.Confirmed)
                {
                    throw new AmazonServiceException("UserNotConfirmedException", HttpStatusCode.BadRequest);
                }

                // The token is a random hex string that stays valid until the user is deleted,
                // unlike Cognito, which hands out expiring JWT access, ID and refresh tokens.
                string token = Guid.NewGuid().ToString("N");
                Tokens[token] = username;
                return token;
            }
        }

        public static void DeleteUser(string accessToken)
        {
            lock (Lock)
            {
                Users.Remove(UserOfToken(accessToken));
            }
        }

        #endregion

        #region identity pool

        public static string GetIdentityId(string identityPoolId, IDictionary<string, string> logins)
        {
            lock (Lock)
            {
                string username = UserOfToken(logins?.Values.FirstOrDefault());
                string key = identityPoolId + "/" + username;
                if (!Identities.TryGetValue(key, out string identityId))
                {
                    // The region prefix is fixed whatever the pool id, unlike Cognito, where it is
                    // the identity pool's region.
                    identityId = "eu-central-1:" + Guid.NewGuid();
                    Identities[key] = identityId;
                }

                return identityId;
            }
        }

        /// <summary>
        /// Hands out a session for the identity; the session key is the access key id.
        /// </summary>
        public static string OpenSession(string identityId, IDictionary<string, string> logins)
        {
            lock (Lock)
            {
                UserOfToken(logins?.Values.FirstOrDefault());
                if (!Identities.ContainsValue(identityId))
                {
                    throw new AmazonServiceException("ResourceNotFoundException", HttpStatusCode.BadRequest);
                }

                // Only an access key id comes back, without the secret key, session token and
                // expiry that Cognito gives for an identity's credentials. This id is what later
                // calls check.
                string accessKeyId = Guid.NewGuid().ToString("N");
                Sessions[accessKeyId] = identityId;
                return accessKeyId;
            }
        }

        #endregion

        #region IoT registry

        public static void CreateThing(string thingName)
        {
            lock (Lock)
            {
                if (!Things.ContainsKey(thingName))
                {
                    Things[thingName] = new Thing();
                }
            }
        }

        public static void AttachPolicy(string accessKeyId, string policyName, string target)
        {
            lock (Lock)
            {
                CheckSession(accessKeyId);
                // Attached policies are only recorded, and no check reads them. Shadow access
                // rests on the identity being a principal of the thing, whereas AWS IoT authorizes
                // by the attached policies.
                AttachedPolicies.Add(policyName + "/" + target);
            }
        }

        public static void AttachThingPrincipal(string accessKeyId, string thingName, string principal)
        {
            lock (Lock)
            {
                CheckSession(accessKeyId);
                GetThing(thingName).Principals.Add(principal);
            }
        }

        public static void DetachThingPrincipal(string accessKeyId, string thingName, string principal)
        {
            lock (Lock)
            {
                CheckSession(accessKeyId);
                GetThing(thingName).Principals.Remove(principal);
            }
        }

        public static List<string> ListPrincipalThings(string accessKeyId, string principal)
        {
            lock (Lock)
            {
                CheckSession(accessKeyId);
                return Things.Where(x => x.Value.Principals.Contains(principal)).Select(x => x.Key).OrderBy(x => x)
                    .ToList();
            }
        }

        #endregion

        #region shadows and publishes

        /// <summary>
        /// Returns the shadow document: state.desired/reported, metadata with a timestamp (Unix
        /// seconds) per field, version and timestamp.
        /// </summary>
        public static string GetShadow(string accessKeyId, string thingName)
        {
            lock (Lock)
            {
                CheckThingAccess(accessKeyId, thingName);
                Thing thing = GetThing(thingName);
                if (thing.Shadow == null)
                {
                    throw new AmazonServiceException("ResourceNotFoundException: No shadow exists with name: '" + thingName + "'",
                        HttpStatusCode.NotFound);
                }

                return thing.Shadow.ToJsonString();
            }
        }

        /// <summary>
        /// Merges the "state" of the document into the shadow; a device reports with accessKeyId null.
        /// </summary>
        public static void UpdateShadow(string accessKeyId, string thingName, string document)
        {
            lock (Lock)
            {
                if (accessKeyId != null)
                {
                    CheckThingAccess(accessKeyId, thingName);
                }

                Thing thing = GetThing(thingName);
                JsonObject update = JsonNode.Parse(document).AsObject();
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                thing.Shadow ??= new JsonObject { ["state"] = new JsonObject(), ["metadata"] = new JsonObject(), ["version"] = 0 };

                foreach (var section in ((JsonObject)update["state"]).ToList())
                {
                    JsonObject state = (JsonObject)thing.Shadow["state"];
                    JsonObject metadata = (JsonObject)thing.Shadow["metadata"];
                    state[section.Key] ??= new JsonObject();
                    metadata[section.Key] ??= new JsonObject();
                    Merge((JsonObject)state[section.Key], (JsonObject)metadata[section.Key], (JsonObject)section.Value, now);
                }

                thing.Shadow["version"] = (int)thing.Shadow["version"] + 1;
                thing.Shadow["timestamp"] = now;
            }
        }

        /// <summary>
        /// The desired state of a thing's shadow as JSON, or null (what the device reads).
        /// </summary>
        public static string GetDesired(string thingName)
        {
            lock (Lock)
            {
                return GetThing(thingName).Shadow?["state"]?["desired"]?.ToJsonString();
            }
        }

        public static void Publish(string accessKeyId, string topic, byte[] payload)
        {
            lock (Lock)
            {
                // Publishing checks only for an open session, not any policy, and delivers to the
                // in-process Published event instead of over MQTT as AWS IoT does.
                CheckSession(accessKeyId);
            }

            Published?.Invoke(topic, payload);
        }

        #endregion

        #region private

        private static void Merge(JsonObject target, JsonObject metadata, JsonObject source, long timestamp)
        {
            foreach (var field in source.ToList())
            {
                if (field.Value is JsonObject child)
                {
                    if (!(target[field.Key] is JsonObject))
                    {
                        target[field.Key] = new JsonObject();
                    }
                    if (!(metadata[field.Key] is JsonObject))
                    {
                        metadata[field.Key] = new JsonObject();
                    }

                    Merge((JsonObject)target[field.Key], (JsonObject)metadata[field.Key], child, timestamp);
                }
                else if (field.Value == null)
                {
                    target.Remove(field.Key);
                    metadata.Remove(field.Key);
                }
                else
                {
                    target[field.Key] = field.Value.DeepClone();
                    metadata[field.Key] = new JsonObject { ["timestamp"] = timestamp };
                }
            }
        }

        private static User GetUser(string username)
        {
            if (username == null || !Users.TryGetValue(username, out User user))
            {
                throw new AmazonServiceException("UserNotFoundException", HttpStatusCode.BadRequest);
            }

            return user;
        }

        private static string UserOfToken(string token)
        {
            if (token == null || !Tokens.TryGetValue(token, out string username) || !Users.ContainsKey(username))
            {
                throw new AmazonServiceException("NotAuthorizedException: Invalid login token.", HttpStatusCode.BadRequest);
            }

            return username;
        }

        private static string CheckSession(string accessKeyId)
        {
            if (accessKeyId == null || !Sessions.TryGetValue(accessKeyId, out string identityId))
            {
                throw new AmazonServiceException("ForbiddenException: The security token included in the request is invalid.",
                    HttpStatusCode.Forbidden);
            }

            return identityId;
        }

        private static void CheckThingAccess(string accessKeyId, string thingName)
        {
            string identityId = CheckSession(accessKeyId);
            if (!GetThing(thingName).Principals.Contains(identityId))
            {
                throw new AmazonServiceException("ForbiddenException: not authorized for " + thingName, HttpStatusCode.Forbidden);
            }
        }

        private static Thing GetThing(string thingName)
        {
            if (thingName == null || !Things.TryGetValue(thingName, out Thing thing))
            {
                throw new AmazonServiceException("ResourceNotFoundException: " + thingName, HttpStatusCode.NotFound);
            }

            return thing;
        }

        private static string NewCode()
        {
            return Random.Shared.Next(100000, 1000000).ToString();
        }

        private class User
        {
            public string Password;
            public string Email;
            public string Code;
            public bool Confirmed;
        }

        private class Thing
        {
            public readonly HashSet<string> Principals = new HashSet<string>();
            public JsonObject Shadow;
        }

        #endregion
    }
}
