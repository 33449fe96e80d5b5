/*
 * Talks to a device over plain HTTP at a given host and port, building each URL from a format
 * template filled with ConnectionData fields or plain arguments. Read calls issue GETs, and those
 * that take a pin append it as the data query parameter. Four of them turn a status other than 200
 * into a failed ConnectionResult carrying status code and reason, while ReceiveStatus and
 * ReceiveRotationCount throw instead. Write calls POST the JObject held in Content and report
 * success only for status 200. Every call shares one static HttpClient configured once in the
 * static constructor, and network errors, timeouts and unparsable JSON surface as exceptions, not
 * results.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Welnodex.V16.Core.Base.Helper;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils.Connection;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using Newtonsoft.Json.Linq;

namespace Welnodex.V16.Core.Base.Connection.Timer.Lan
{
    public static class RestFulApi
    {
        /// <summary>
        /// URL templates for string.Format: {0} is the host and {1} the port; the path-only
        /// templates below take no further arguments.
        /// </summary>
        private static readonly string STATUS_URL;                  // termos devices status  request url
        private static readonly string CONFIG_URL;                  // termos devices config request url
        private static readonly string NETCONFIG_URL;               // termos devices netconfig request url
        private static readonly string SNTP_URL;                    // termos devices sntp request url

        /// <summary>
        /// These templates add {2} for the system id and, for channel state, {3} for the channel
        /// id.
        /// </summary>
        private static readonly string CHANNELSTATE_URL;            // termos devices channel state url
        private static readonly string PROG_URL;                    // termos devices program request url

        /// <summary>
        /// Pin templates put the system id at {2}, so SetPin, ChangePin and RemovePin need SystemId
        /// set on the ConnectionData.
        /// </summary>
        private static readonly string SETPIN_URL;                  // termos devices set pin url
        private static readonly string CHANGEPIN_URL;               // termos devices change pin url
        private static readonly string REMOVEPIN_URL;               // termos devices remove pin request url

        /// <summary>
        /// One client for every request of every method, so the headers and timeout set in the
        /// static constructor apply to all of them.
        /// </summary>
        private static readonly HttpClient _httpClient;             // httpclient for connection with the termos device

        /// <summary>
        /// Runs once, before the first method of the class is used, so the templates and client are
        /// ready for every call.
        /// </summary>
        static RestFulApi()
        {
            STATUS_URL = "http://{0}:{1}/status";
            CONFIG_URL = "http://{0}:{1}/config";
            NETCONFIG_URL = "http://{0}:{1}/netconfig";
            SNTP_URL = "http://{0}:{1}/sntp";

            CHANNELSTATE_URL = "http://{0}:{1}/systems/{2}/channels/{3}";
            PROG_URL = "http://{0}:{1}/systems/{2}/prog";

            SETPIN_URL = "http://{0}:{1}/setpin/{2}";
            CHANGEPIN_URL = "http://{0}:{1}/changepin/{2}";
            REMOVEPIN_URL = "http://{0}:{1}/clrpin/{2}";

            _httpClient = new HttpClient();
            // Sends Connection: close, so the device closes the connection after each response and
            // the next request opens a new one.
            _httpClient.DefaultRequestHeaders.ConnectionClose = true;
            // Suppresses the Expect: 100-continue header, so POST bodies are sent at once without
            // waiting for an interim response from the device.
            _httpClient.DefaultRequestHeaders.ExpectContinue = false;
            // One minute; a request still pending after that is cancelled and the await throws
            // instead of returning a result.
            _httpClient.Timeout = new TimeSpan(0, 1, 0);
        }

        /// <summary>
        /// Get timer status from ip address
        /// </summary>
        /// <param name="connectionData">connection data</param>
        /// <returns>result</returns>
        public static async Task<ConnectionResult> ReceiveStatus(ConnectionData connectionData)
        {
            JObject jObject = null;
            Logger.Write(Level.Dev, $"RestFulApi->ReceiveStatus: GET status from {connectionData.IpAddress}:{connectionData.Port}");
            // GetStringAsync throws on any non-success status, so unlike the pin-aware reads this
            // method never returns a failed result; a body that is not a JSON object also throws
            // in JObject.Parse.
            jObject = JObject.Parse(await _httpClient.GetStringAsync(new Uri(string.Format(STATUS_URL, connectionData.IpAddress, connectionData.Port))));
            Logger.Write(Level.Dev, $"RestFulApi->ReceiveStatus: Received status from {connectionData.IpAddress}: {jObject}");
            return new ConnectionResult(true, jObject);
        }

        /// <summary>
        /// Receive rotation count
        /// </summary>
        /// <param name="connectionData">connection data</param>
        /// <returns>result</returns>
        public static async Task<ConnectionResult> ReceiveRotationCount(ConnectionData connectionData)
        {
            JObject jObject = null;
            Logger.Write(Level.Dev, $"RestFulApi->ReceiveRotationCount: GET rotation count from {connectionData.IpAddress}:{connectionData.Port}");
            // Same status request as ReceiveStatus; only the shift field of the reply is kept.
            jObject = JObject.Parse(await _httpClient.GetStringAsync(new Uri(string.Format(STATUS_URL, connectionData.IpAddress, connectionData.Port))));
            Logger.Write(Level.Dev, $"RestFulApi->ReceiveRotationCount: Received rotation count from {connectionData.IpAddress}: {jObject}");
            // The shift property must be present and numeric, otherwise the explicit int
            // conversion throws; the result carries a boxed int, not a JObject.
            int rotationCount = (int)jObject["shift"];            // status object

            return new ConnectionResult(true, rotationCount);
        }

        /// <summary>
        /// Get settings
        /// </summary>
        /// <param name="connectionData">connection data</param>
        /// <returns>result</returns>
        public static async Task<ConnectionResult> ReceiveSettings(ConnectionData connectionData)
        {
            Logger.Write(Level.Dev, $"RestFulApi->ReceiveSettings: GET settings from {connectionData.IpAddress}:{connectionData.Port}");
            string url = string.Format(CONFIG_URL, connectionData.IpAddress, connectionData.Port);
            // A null or empty Pin sends the request without a query string; for Pin "abc" the URL
            // ends in /config?data=abc.
            if (!string.IsNullOrEmpty(connectionData.Pin))              // with pin
            {
                url += "?data=" + connectionData.Pin;
            }
            // Only the part before '?' is logged, so the pin appended above does not reach the
            // log.
            Logger.Write(Level.Dev, "RestFulApi->ReceiveSettings: URL " + url.Split('?')[0]);
            // GetAsync does not throw on error statuses, which lets the status check below produce
            // a failed result instead.
            HttpResponseMessage response = await _httpClient.GetAsync(new Uri(url));
            Logger.Write(Level.Dev, $"RestFulApi->ReceiveSettings: Received settings from {connectionData.IpAddress}: {response.StatusCode}");
            // Only exactly 200 counts as success; any other status, including other 2xx codes,
            // takes the failure branch.
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                JObject jObject = JObject.Parse(await response.Content.ReadAsStringAsync());
                Logger.Write(Level.Dev, $"RestFulApi->ReceiveSettings: Received settings from {connectionData.IpAddress}: {jObject}");
                return new ConnectionResult(true, jObject);
            }
            else
            {
                // The failure result carries the HTTP status code and the reason phrase, with no
                // parsed body.
                return new ConnectionResult(false, response.StatusCode, response.ReasonPhrase);
            }
        }

        /// <summary>
        /// Get netconfig
        /// </summary>
        /// <param name="connectionData">connection data</param>
        /// <returns>result</returns>
        internal static async Task<ConnectionResult> ReceiveNetConfig(ConnectionData connectionData)
        {
            Logger.Write(Level.Dev, $"RestFulApi->ReceiveNetConfig: GET netconfig from {connectionData.IpAddress}:{connectionData.Port}");
            string url = string.Format(NETCONFIG_URL, connectionData.IpAddress, connectionData.Port);
            // Pin handling, logging and status check follow the same pattern as ReceiveSettings,
            // against the netconfig path.
            if (!string.IsNullOrEmpty(connectionData.Pin))              // with pin
            {
                url += "?data=" + connectionData.Pin;
            }
            Logger.Write(Level.Dev, "RestFulApi->ReceiveNetConfig: URL " + url.Split('?')[0]);
            HttpResponseMessage response = await _httpClient.GetAsync(new Uri(url));
            Logger.Write(Level.Dev, $"RestFulApi->ReceiveNetConfig: Received netconfig from {connectionData.IpAddress}: {response.StatusCode}");
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                JObject jObject = JObject.Parse(await response.Content.ReadAsStringAsync());
                Logger.Write(Level.Dev, $"RestFulApi->ReceiveNetConfig: Received netconfig from {connectionData.IpAddress}: {jObject}");
                return new ConnectionResult(true, jObject);
            }
            else
            {
                return new ConnectionResult(false, response.StatusCode, response.ReasonPhrase);
            }
        }

        /// <summary>
        /// Get channel state
        /// </summary>
        /// <param name="ipAddress">ip address</param>
        /// <param name="port">port</param>
        /// <param name="sysId">system id</param>
        /// <param name="channelId">channel id</param>
        /// <param name="pin">pin</param>
        /// <returns>result</returns>
        internal static async Task<ConnectionResult> ReceiveChannelState(string ipAddress, string port, int sysId, int channelId, string pin = null)
        {
            Logger.Write(Level.Dev, $"RestFulApi->ReceiveChannelState: GET channel {channelId} system {sysId} from {ipAddress}:{port}");
            // The integer ids are formatted in decimal into the path, for example system 3 and
            // channel 0 give /systems/3/channels/0.
            string url = string.Format(CHANNELSTATE_URL, ipAddress, port, sysId, channelId);
            if (!string.IsNullOrEmpty(pin))              // with pin
            {
                // Here the pin comes from the optional parameter instead of ConnectionData; null
                // or empty leaves it out.
                url += "?data=" + pin;
            }
            Logger.Write(Level.Dev, "RestFulApi->ReceiveChannelState: URL " + url.Split('?')[0]);
            HttpResponseMessage response = await _httpClient.GetAsync(new Uri(url));
            Logger.Write(Level.Dev, $"RestFulApi->ReceiveChannelState: Received channel from {ipAddress}: {response.StatusCode}");
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                JObject jObject = JObject.Parse(await response.Content.ReadAsStringAsync());
                Logger.Write(Level.Dev, $"RestFulApi->ReceiveChannelState: Received channel from {ipAddress}: {jObject}");
                return new ConnectionResult(true, jObject);
            }
            else
            {
                return new ConnectionResult(false, response.StatusCode, response.ReasonPhrase);
            }
        }

        /// <summary>
        /// Get timer program
        /// </summary>
        /// <param name="connectionData">connection data</param>
        /// <returns>result</returns>
        internal static async Task<ConnectionResult> ReceiveTimerProgram(ConnectionData connectionData)
        {
            Logger.Write(Level.Dev, $"RestFulApi->ReceiveTimerProgram: GET program {connectionData.SystemId} from {connectionData.IpAddress}:{connectionData.Port}");
            // SystemId is a string and goes into the path as is; a null SystemId formats as an
            // empty segment, giving /systems//prog.
            string url = string.Format(PROG_URL, connectionData.IpAddress, connectionData.Port, connectionData.SystemId);
            if (!string.IsNullOrEmpty(connectionData.Pin))              // with pin
            {
                url += "?data=" + connectionData.Pin;
            }
            Logger.Write(Level.Dev, "RestFulApi->ReceiveTimerProgram: URL " + url.Split('?')[0]);
            HttpResponseMessage response = await _httpClient.GetAsync(new Uri(url));
            Logger.Write(Level.Dev, $"RestFulApi->ReceiveTimerProgram: Received program from {connectionData.IpAddress}: {response.StatusCode}");
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                // Only the data property of the reply is returned; if it is missing the cast
                // yields null and the call still reports success, and if it is not an array the
                // cast throws.
                JArray jObject = (JArray)JObject.Parse(await response.Content.ReadAsStringAsync())["data"];
                Logger.Write(Level.Dev, $"RestFulApi->ReceiveTimerProgram: Received program from {connectionData.IpAddress}: {jObject}");
                return new ConnectionResult(true, jObject);
            }
            else
            {
                return new ConnectionResult(false, response.StatusCode, response.ReasonPhrase);
            }
        }

        /// <summary>
        /// Send netconfig
        /// </summary>
        /// <param name="connectionData">connection data</param>
        /// <returns>result</returns>
        internal static async Task<ConnectionResult> SendNetConfig(ConnectionData connectionData)
        {
            // Content must hold a JObject; for anything else the as-cast yields null and ToString
            // throws before any request is sent. StringContent sends the JSON text as text/plain
            // in UTF-8.
            using (HttpContent httpContent = new StringContent((connectionData.Content as JObject).ToString()))
            {
                Logger.Write(Level.Dev, $"RestFulApi->SendNetConfig: POST netconfig to {connectionData.IpAddress}:{connectionData.Port}");
                Logger.Write(Level.Dev, $"RestFulApi->SendNetConfig: POST netconfig: {(connectionData.Content as JObject)}");
                // No pin is added to the URL for POSTs; whatever the device needs must already be
                // in the JSON body.
                HttpResponseMessage response = await _httpClient.PostAsync(new Uri(string.Format(NETCONFIG_URL, connectionData.IpAddress, connectionData.Port)), httpContent);
                Logger.Write(Level.Dev, $"RestFulApi->SendNetConfig: POST netconfig: {response}");
                // Success means exactly status 200; the status code and reason phrase are returned
                // either way so callers can report failures.
                return new ConnectionResult(response.StatusCode == System.Net.HttpStatusCode.OK, response.StatusCode, response.ReasonPhrase);
            }
        }

        /// <summary>
        /// Send sntp
        /// </summary>
        /// <param name="connectionData">connection data</param>
        /// <returns>result</returns>
        internal static async Task<ConnectionResult> SendSntp(ConnectionData connectionData)
        {
            // Same POST pattern as SendNetConfig, aimed at the sntp path; the log text is shared
            // with SendNetConfig.
            using (HttpContent httpContent = new StringContent((connectionData.Content as JObject).ToString()))
            {
                Logger.Write(Level.Dev, $"RestFulApi->SendSntp: POST netconfig to {connectionData.IpAddress}:{connectionData.Port}");
                Logger.Write(Level.Dev, $"RestFulApi->SendSntp: POST netconfig: {(connectionData.Content as JObject)}");
                HttpResponseMessage response = await _httpClient.PostAsync(new Uri(string.Format(SNTP_URL, connectionData.IpAddress, connectionData.Port)), httpContent);
                Logger.Write(Level.Dev, $"RestFulApi->SendSntp: POST netconfig: {response}");
                return new ConnectionResult(response.StatusCode == System.Net.HttpStatusCode.OK, response.StatusCode, response.ReasonPhrase);
            }
        }

        /// <summary>
        /// Send settings
        /// </summary>
        /// <param name="connectionData">connection data</param>
        /// <returns>result</returns>
        internal static async Task<ConnectionResult> SendSettings(ConnectionData connectionData)
        {
            // POSTs to the same config path that ReceiveSettings reads, so a settings object
            // fetched there can be changed and sent back.
            using (HttpContent httpContent = new StringContent((connectionData.Content as JObject).ToString()))
            {
                Logger.Write(Level.Dev, $"RestFulApi->SendSettings: POST settings to {connectionData.IpAddress}:{connectionData.Port}");
                Logger.Write(Level.Dev, $"RestFulApi->SendSettings: POST settings: {(connectionData.Content as JObject)}");
                HttpResponseMessage response = await _httpClient.PostAsync(new Uri(string.Format(CONFIG_URL, connectionData.IpAddress, connectionData.Port)), httpContent);
                Logger.Write(Level.Dev, $"RestFulApi->SendSettings: POST settings: {response}");
                return new ConnectionResult(response.StatusCode == System.Net.HttpStatusCode.OK, response.StatusCode, response.ReasonPhrase);
            }
        }

        /// <summary>
        /// Send pin
        /// </summary>
        /// <param name="connectionData">connection data</param>
        /// <returns>result</returns>
        internal static async Task<ConnectionResult> SetPin(ConnectionData connectionData)
        {
            using (HttpContent httpContent = new StringContent((connectionData.Content as JObject).ToString()))
            {
                Logger.Write(Level.Dev, $"RestFulApi->SetPin: POST set pin to {connectionData.IpAddress}:{connectionData.Port} system {connectionData.SystemId}");
                // Unlike the other POST methods, the request body is not written to the log, only
                // a fixed message.
                Logger.Write(Level.Dev, "RestFulApi->SetPin: POST set pin");

                // SystemId fills {2}; when it is null the URL ends in /setpin/ with an empty
                // segment.
                HttpResponseMessage response = await _httpClient.PostAsync(new Uri(string.Format(SETPIN_URL, connectionData.IpAddress, connectionData.Port, connectionData.SystemId)), httpContent);
                Logger.Write(Level.Dev, $"RestFulApi->SetPin: POST set pin: {response}");
                return new ConnectionResult(response.StatusCode == System.Net.HttpStatusCode.OK, response.StatusCode, response.ReasonPhrase);
            }
        }

        /// <summary>
        /// Change pin
        /// </summary>
        /// <param name="connectionData">connection data</param>
        /// <returns>result</returns>
        internal static async Task<ConnectionResult> ChangePin(ConnectionData connectionData)
        {
            using (HttpContent httpContent = new StringContent((connectionData.Content as JObject).ToString()))
            {
                Logger.Write(Level.Dev, $"RestFulApi->ChangePin: POST change pin to {connectionData.IpAddress}:{connectionData.Port} system {connectionData.SystemId}");
                // As in SetPin, the body is kept out of the log.
                Logger.Write(Level.Dev, "RestFulApi->ChangePin: POST change pin");

                // Same request shape as SetPin, differing only in the changepin path.
                HttpResponseMessage response = await _httpClient.PostAsync(new Uri(string.Format(CHANGEPIN_URL, connectionData.IpAddress, connectionData.Port, connectionData.SystemId)), httpContent);
                Logger.Write(Level.Dev, $"RestFulApi->ChangePin: POST change pin: {response}");
                return new ConnectionResult(response.StatusCode == System.Net.HttpStatusCode.OK, response.StatusCode, response.ReasonPhrase);
            }
        }

        /// <summary>
        /// Remove pin
        /// </summary>
        /// <param name="connectionData">connection data</param>
        /// <returns>result</returns>
        internal static async Task<ConnectionResult> RemovePin(ConnectionData connectionData)
        {
            using (HttpContent httpContent = new StringContent((connectionData.Content as JObject).ToString()))
            {
                Logger.Write(Level.Dev, $"RestFulApi->RemovePin: POST remove pin to {connectionData.IpAddress}:{connectionData.Port}  system {connectionData.SystemId}");
                // As in SetPin, the body is kept out of the log.
                Logger.Write(Level.Dev, "RestFulApi->RemovePin: POST remove pin");

                // Same request shape as SetPin, against the clrpin path.
                HttpResponseMessage response = await _httpClient.PostAsync(new Uri(string.Format(REMOVEPIN_URL, connectionData.IpAddress, connectionData.Port, connectionData.SystemId)), httpContent);
                Logger.Write(Level.Dev, $"RestFulApi->RemovePin: POST remove pin: {response}");
                return new ConnectionResult(response.StatusCode == System.Net.HttpStatusCode.OK, response.StatusCode, response.ReasonPhrase);
            }
        }

        /// <summary>
        /// Send program
        /// </summary>
        /// <param name="connectionData">connection data</param>
        /// <returns>result</returns>
        internal static async Task<ConnectionResult> SendProgram(ConnectionData connectionData)
        {
            using (HttpContent httpContent = new StringContent((connectionData.Content as JObject).ToString()))
            {
                Logger.Write(Level.Dev, $"RestFulApi->SendProgram: POST program to  system {connectionData.SystemId} to {connectionData.IpAddress}:{connectionData.Port}");
                Logger.Write(Level.Dev, $"RestFulApi->SendProgram: POST program: {(connectionData.Content as JObject)}");

                // Uses the same prog path as ReceiveTimerProgram, but posts the whole Content
                // object, while the GET hands back only the data array of the reply.
                HttpResponseMessage response = await _httpClient.PostAsync(new Uri(string.Format(PROG_URL, connectionData.IpAddress, connectionData.Port, connectionData.SystemId)), httpContent);
                Logger.Write(Level.Dev, $"RestFulApi->SendProgram: POST program: {response}");
                return new ConnectionResult(response.StatusCode == System.Net.HttpStatusCode.OK, response.StatusCode, response.ReasonPhrase);
            }
        }

        /// <summary>
        /// Send channel state
        /// </summary>
        /// <param name="connectionData">connection data</param>
        /// <returns>result</returns>
        internal static async Task<ConnectionResult> SendChannelState(ConnectionData connectionData)
        {
            using (HttpContent httpContent = new StringContent((connectionData.Content as JObject).ToString()))
            {
                // SystemId and ChannelId are strings here, unlike the int ids of
                // ReceiveChannelState, and are placed into the path unchanged.
                Logger.Write(Level.Dev, $"RestFulApi->SendChannelState: POST channel state to channel {connectionData.ChannelId} to system {connectionData.SystemId} to {connectionData.IpAddress}:{connectionData.Port}");
                Logger.Write(Level.Dev, $"RestFulApi->SendChannelState: POST channel state: {(connectionData.Content as JObject)}");

                // A ConnectionData built without ChannelId leaves it null, which formats as an
                // empty last segment, /systems/1/channels/.
                HttpResponseMessage response = await _httpClient.PostAsync(new Uri(string.Format(CHANNELSTATE_URL, connectionData.IpAddress, connectionData.Port, connectionData.SystemId, connectionData.ChannelId)), httpContent);
                Logger.Write(Level.Dev, $"RestFulApi->SendChannelState: POST channel state: {response}");
                return new ConnectionResult(response.StatusCode == System.Net.HttpStatusCode.OK, response.StatusCode, response.ReasonPhrase);
            }
        }
    }
}
