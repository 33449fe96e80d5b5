// Stand-in for the Sockets.Plugin library: the internet check and the DNS look-up the program
// calls, handed on to System.Net.
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Sockets.Plugin
{
    public class WebClient
    {
        /// <summary>
        /// True when a network interface other than loopback is up; no host outside this machine
        /// is asked.
        /// </summary>
        public bool CheckForInternetConnection()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }

    public class DnsClient
    {
        /// <summary>
        /// Returns the first IPv4 address of the host name, or null when it does not resolve.
        /// </summary>
        public string GetIpForHostname(string hostname)
        {
            try
            {
                return Dns.GetHostAddresses(hostname)
                    .FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork)?.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
