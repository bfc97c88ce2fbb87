using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZentaRia.Net
{
    public static class DomainUtility
    {
        
        #region Implementation

        private const string WHOIS_SERVERS = "whois.networksolutions.com;whois.internic.com;whois.godaddy.com";

        /// <summary>
        /// Determines wether a domain name is already registered
        /// </summary>
        /// <param name="domain">Domain Name without dots (Eg. google for google.com or google.com.au)</param>
        /// <returns>True if there is no active registration; False if the domain is registered or the state cannot be determined from the response</returns>
        /// <remarks>This is done by talking to Internic's whois server with the whois protocol</remarks>
        public static bool IsDomainAvaliable(string domain)
        {
            string strResponse;
            return IsDomainAvaliable(domain, out strResponse);
        }

        /// <summary>
        /// Determines wether a domain name is already registered
        /// </summary>
        /// <param name="domain">Domain Name without dots (Eg. google for google.com or google.com.au)</param>
        /// <param name="response">String containing server response</param>
        /// <returns>True if there is no active registration; False if the domain is registered or the state cannot be determined from the response</returns>
        /// <remarks>This is done by talking to Internic's whois server with the whois protocol</remarks>
        public static bool IsDomainAvaliable(string domain, out string response)
        {
            response = "";
            // The lock guards _lastServer, which all callers share. It also makes every lookup
            // wait for the previous one to finish.
            lock (_lock)
            {
                var servers = WHOIS_SERVERS.Split(';');
                var start = _lastServer;
                var isOk = true;
                do
                {
                    try
                    {
                        isOk = IsDomainAvaliable(domain, servers[_lastServer], out response);
                    }
                    catch
                    {
                        // A server that fails leaves the state undetermined, which counts as taken.
                        isOk = false;
                    }
                    // _lastServer moves on after every attempt, so the next call starts at a
                    // different server. With three servers, a call that starts at 1 asks 1, 2 and
                    // 0.
                    _lastServer = (_lastServer + 1) % servers.Length;
                } while (isOk && _lastServer != start);
                return isOk;
            }
        }

        /// <summary>
        /// Determines wether a domain name is already registered
        /// </summary>
        /// <param name="domain">Domain Name without dots (Eg. google for google.com or google.com.au)</param>
        /// <returns>True if there is no active registration; False if the domain is registered or the state cannot be determined from the response</returns>
        /// <remarks>This is done by talking to Internic's whois server with the whois protocol</remarks>
        private static bool IsDomainAvaliable(string domain, string server, out string response)
        {
            // Only the first address returned for the server name is tried. The port is the
            // standard whois port, 43.
            var endPoint = new IPEndPoint(Dns.GetHostAddresses(server)[0], 43);

            // Create a network socket to talk to the whois server via the whois protocol
            var talkWhois = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                // The socket option value is in milliseconds: a 5 s timeout. A server that stays silent
                // longer makes Receive throw, and the caller treats that as "no answer".
                talkWhois.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 5000);
                talkWhois.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 5000);
                talkWhois.Connect(endPoint);

                // Must have "\r\n" for Internic Server
                talkWhois.Send(Encoding.ASCII.GetBytes(domain + "\r\n"));

                // Read Answer
                var buffer = new byte[1024];
                var answer = new StringBuilder();
                var reallyRead = talkWhois.Receive(buffer);

                // The server ends its answer by closing the connection, so reading continues until
                // Receive returns 0.
                do
                {
                    answer.Append(Encoding.ASCII.GetString(buffer, 0, reallyRead));
                    reallyRead = talkWhois.Receive(buffer);
                } while (reallyRead > 0);

                talkWhois.Disconnect(false);
                response = answer.ToString();
                // A response containing "No match" or "Not Found" anywhere, in any case, counts as
                // free. Any other text, including an error page, counts as registered.
                return response.IndexOf("No match", StringComparison.CurrentCultureIgnoreCase) != -1 || response.IndexOf("Not Found", StringComparison.CurrentCultureIgnoreCase) != -1;
            }
            finally
            {
                talkWhois.Close();
            }
        }

        private static int _lastServer;
        private static object _lock = new object();

    #endregion
    }
}
