/*
 * Tells whether a mail address is likely to be delivered by asking its domain's mail servers
 * directly. Validate parses the address and fetches the domain's MX records through the Windows
 * DNS API, sorted by ascending preference. It walks those records in that order. For each server
 * whose shared history allows a check, it opens an SMTP session on port 25, sends HELO, MAIL FROM
 * and RCPT TO, reads the RCPT reply and quits without sending any mail. Each outcome goes into a
 * static per-server history that later calls consult, so a server that seldom gives an answer is
 * asked at most once an hour.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZentaRia.Net
{
    public static class EmailValidator
    {
        /// <summary>
        /// Checks whether the mail servers of the address' domain accept the address
        /// </summary>
        /// <exception cref="Win32Exception"></exception>
        /// <returns>True if a mail server accepts the address; False if it is rejected or the domain has no mail servers; Null if it cannot be determined</returns>
        public static bool? Validate(string toEmail, string localServer, string fromEmail)
        {
            MailAddress toEmailAddress;
            // Any address that MailAddress cannot parse is rejected outright, before any network
            // traffic.
            try
            {
                toEmailAddress = new MailAddress(toEmail);
            }
            catch
            {
                return false;
            }

            // Only the host part after the '@' is looked up; the local part is tested later by
            // RCPT TO.
            MxRecord[] mxRecords = GetRecords(toEmailAddress.Host);

            if (mxRecords == null || mxRecords.Length == 0)
            {
                // GetRecords returns null when the DNS name does not exist, and no records when it
                // has no mail servers. Such a domain is reported as not accepted.
                return false;
            }

            // Stays null until some server gives a definite rejection, so a run in which every
            // server is skipped or gives no answer returns null.
            bool? result = null;

            // Servers are asked in preference order. The first acceptance ends the loop with true,
            // while a rejection only sets the result to false and lets the next server be asked.
            foreach (var record in mxRecords)
            {
                try
                {
                    var stat = GetStat(record.NameExchange);
                    // A server with a poor record is skipped without adding an entry, so its
                    // history only waits until an hour has passed since its last entry.
                    if (stat.CanCheck)
                    {
                        var check = WillAcceptAddress(record.NameExchange, toEmailAddress.Address, localServer, fromEmail);
                        if (check != null)
                        {
                            // Any definite reply, accept or reject, counts as a success in the
                            // server's history; only an undetermined session counts as a failure.
                            stat.AddStat(true);
                            if (check.Value)
                            {
                                return true;
                            }
                            else
                            {
                                result = false;
                            }
                        }
                        else
                        {
                            stat.AddStat(false);
                        }

                    }
                }
                catch
                {
                    // A server that can't be reached counts as a failed attempt.
                    GetStat(record.NameExchange).AddStat(false);
                }
                finally
                {
                    Console.WriteLine();
                }
            }

            return result;
        }

        private static bool AcceptMail(string response)
        {
            if (IsOk(response))
            {
                return true;
            }

            // Codes starting with 1, 2 or 3 accept; of the rest, only 550, 551, 553 and 554
            // reject. Any other reply, e.g. one starting 452 or 421, counts as accepted, so a
            // temporary refusal does not rule the address out.
            return !(response.StartsWith("550") | response.StartsWith("551") | response.StartsWith("553") | response.StartsWith("554"));
        }

        private static MxRecord[] GetRecords(string domainName)
        {
            var queryResults = IntPtr.Zero;
            var recordPointer = IntPtr.Zero;

            // The lookup goes through the Windows dnsapi library, so other platforms get
            // NotSupportedException before any query is made.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                throw new NotSupportedException();
            }

            ApiMXRecord dnsMx;
            var lstMx = new List<MxRecord>();
            // DNS_QUERY_BYPASS_CACHE asks the resolver for a fresh answer rather than a locally
            // cached one.
            var result = DnsQuery(ref domainName, QueryTypes.DNS_TYPE_MX, QueryOptions.DNS_QUERY_BYPASS_CACHE, 0, ref queryResults, 0);
            if (result != 0)
            {
                // Status 9003 becomes a null return, which Validate reports as false; any other
                // nonzero status is raised as a Win32Exception carrying that code.
                if (result == 9003)
                {
                    return null;
                }

                throw new Win32Exception(result);
            }

            // Walks the unmanaged record chain through pNext until a null pointer. The struct
            // copied from each node supplies the pointer to the next node.
            for (recordPointer = queryResults; !recordPointer.Equals(IntPtr.Zero); recordPointer = dnsMx.pNext)
            {
                dnsMx = (ApiMXRecord)Marshal.PtrToStructure(recordPointer, typeof(ApiMXRecord));
                // Other records in the chain, such as CNAMEs, are skipped.
                if (dnsMx.wType == (short)QueryTypes.DNS_TYPE_MX)
                {
                    var mx = new MxRecord
                    {
                        NameExchange = Marshal.PtrToStringAuto(dnsMx.pNameExchange),
                        Priority = dnsMx.wPreference
                    };

                    lstMx.Add(mx);
                }
            }

            // The list is freed only after every name has been copied into a managed string,
            // because PtrToStringAuto reads from that memory.
            DnsRecordListFree(queryResults, 1);

            lstMx.Sort();

            return lstMx.ToArray();
        }

        /// <summary>
        /// Shared by every call for the life of the process and keyed by the lowercased server
        /// name, so "MX1" and "mx1" share one history.
        /// </summary>
        private static Dictionary<string, MxStats> _stats = new Dictionary<string, MxStats>();
        private static MxStats GetStat(string smtpServer)
        {
            var name = smtpServer.ToLower();
            if (!_stats.ContainsKey(name))
                _stats.Add(name, new MxStats());

            return _stats[name];
        }
        private static bool IsOk(string response)
        {
            return Regex.IsMatch(response, "^(1|2|3)");
        }
        private static string StripLineBreaks(string value)
        {
            return value == null ? null : value.Replace("\r", "").Replace("\n", "");
        }
        /// <summary>
        /// Reads one reply: the lines of a multi-line reply carry a '-' after the code, all but its last.
        /// </summary>
        private static string ReadReply(StreamReader sr)
        {
            var line = sr.ReadLine();
            // A line of three characters or fewer, or null at the end of the stream, ends the loop
            // and is returned as it is.
            while (line != null && line.Length > 3 && line[3] == '-')
                line = sr.ReadLine();
            return line;
        }
        private static bool? WillAcceptAddress(string smtpServer, string toEmail, string localServer, string fromEmail)
        {
            // The session is driven by hand. Commands are written as ASCII bytes to the raw
            // stream, and replies are read through a StreamReader over that same stream.
            var client = new TcpClient(smtpServer, 25);
            try
            {
                var stream = client.GetStream();
                var sr = new StreamReader(client.GetStream());
                // Each command's reply is read whole, the last line of a multi-line reply giving its code.
                if (!IsOk(ReadReply(sr)))
                {
                    return null;
                }
                // Line breaks are stripped from caller values so that each value stays inside a
                // single command line and cannot begin another command.
                var command = string.Format("HELO {0}\r\n", StripLineBreaks(localServer));
                byte[] commandBytes = Encoding.ASCII.GetBytes(command);
                stream.Write(commandBytes, 0, commandBytes.Length);
                if (!IsOk(ReadReply(sr)))
                {
                    return null;
                }

                command = string.Format("MAIL FROM:<{0}>\r\n", StripLineBreaks(fromEmail));
                commandBytes = Encoding.ASCII.GetBytes(command);
                stream.Write(commandBytes, 0, commandBytes.Length);
                if (!IsOk(ReadReply(sr)))
                {
                    return null;
                }

                // Try to send mail to mere server
                command = string.Format("RCPT TO:<{0}>\r\n", StripLineBreaks(toEmail));
                commandBytes = Encoding.ASCII.GetBytes(command);
                stream.Write(commandBytes, 0, commandBytes.Length);

                // Read response
                var isOk = AcceptMail(ReadReply(sr));

                // QUIT follows the RCPT reply, so no message data is ever sent; the reply to QUIT
                // is not read.
                command = "QUIT\r\n";
                commandBytes = Encoding.ASCII.GetBytes(command);
                stream.Write(commandBytes, 0, commandBytes.Length);
                stream.Close();
                sr.Close();
                client.Close();
                return isOk;
            }
            finally
            {
                // Also closes the connection on an early return or an I/O error.
                client.Close();
            }
        }

        [DllImport("dnsapi", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        private static extern int DnsQuery([MarshalAs(UnmanagedType.VBByRefStr)] ref string pszName, QueryTypes wType, QueryOptions options, int aipServers, ref IntPtr ppQueryResults, int pReserved);

        /// <summary>
        /// Frees the records of DnsQuery; a freeType of 1 frees the whole list.
        /// </summary>
        [DllImport("dnsapi", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern void DnsRecordListFree(IntPtr pRecordList, int freeType);

        /// <summary>
        /// Mirrors the unmanaged DNS record that PtrToStructure copies from each chain node. Fields
        /// map by position, so their order and types must stay as they are.
        /// </summary>
        private struct ApiMXRecord
        {
            public IntPtr pNext;
            public string pName;
            public short wType;
            public short wDataLength;
            public int flags;
            public int dwTtl;
            public int dwReserved;
            public IntPtr pNameExchange;
            public short wPreference;
            public short Pad;
        }

        /// <summary>
        /// Ordered by Priority alone. Records with equal priority compare as equal, so their order
        /// after sorting is not fixed.
        /// </summary>
        public struct MxRecord : IComparable<MxRecord>, IComparable
        {
            public string NameExchange;
            public int Priority;

            public int CompareTo(MxRecord other)
            {
                // In GetRecords both priorities come from 16-bit preferences, so the subtraction
                // cannot overflow; e.g. 10 against 20 gives -10, which puts 10 first.
                return this.Priority - other.Priority;
            }

            #region IComparable Members

            public int CompareTo(object obj)
            {
                return this.CompareTo((MxRecord)obj);
            }

            #endregion
        }

        private enum QueryOptions : int
        {
            DNS_QUERY_ACCEPT_TRUNCATED_RESPONSE = 1,
            DNS_QUERY_BYPASS_CACHE = 8,
            DNS_QUERY_DONT_RESET_TTL_VALUES = 1048576,
            DNS_QUERY_NO_HOSTS_FILE = 64,
            DNS_QUERY_NO_LOCAL_NAME = 32,
            DNS_QUERY_NO_NETBT = 128,
            DNS_QUERY_NO_RECURSION = 4,
            DNS_QUERY_NO_WIRE_QUERY = 16,
            DNS_QUERY_RESERVED = -16777216,
            DNS_QUERY_RETURN_MESSAGE = 512,
            DNS_QUERY_STANDARD = 0,
            DNS_QUERY_TREAT_AS_FQDN = 4096,
            DNS_QUERY_USE_TCP_ONLY = 2,
            DNS_QUERY_WIRE_ONLY = 256,
        }

        private enum QueryTypes : int
        {
            DNS_TYPE_MX = 15,
        }

        /// <summary>
        /// Keeps a fixed length [20] of attemps and stores weither its succeeded
        /// Calculates the percentage of successes of 
        /// </summary>
        private class MxStats
        {
            /// <summary>
            /// Attempt results keyed by the time they were recorded. AddStat keeps at most 20
            /// entries by dropping the oldest.
            /// </summary>
            private Dictionary<DateTime, bool> _checks = new Dictionary<DateTime, bool>();

            /// <summary>
            /// A server may be checked while it has fewer than 10 entries, or while more than 80%
            /// of its entries are successes; otherwise only once its newest entry is over an hour
            /// old. E.g. 20 entries with 15 successes gives 75%, so the server waits an hour after
            /// its last attempt.
            /// </summary>
            public bool CanCheck
            {
                get
                {
                    if (this._checks.Count < 10)
                    {
                        return true;
                    }

                    if (this.Percent > 80)
                    {
                        return true;
                    }

                    var lastCheck = _checks.Keys.OrderByDescending((d) => d).First();
                    return lastCheck < DateTime.Now.AddHours(-1);
                }
            }

            public float Percent
            {
                get
                {
                    // An empty history reads as 100%, which also avoids dividing by zero.
                    if (_checks.Count == 0)
                    {
                        return 100;
                    }

                    var total = (float)_checks.Values.Where((b) => b).Count();
                    // E.g. 17 successes out of 20 entries gives 17 / 20 * 100 = 85.
                    return total / this._checks.Count * 100;
                }
            }
            public void AddStat(bool result)
            {
                var date = DateTime.Now;
                // DateTime.Now can return the same value on calls in quick succession, and
                // Dictionary.Add throws on a duplicate key, so the time is read again until it is
                // unused.
                while(_checks.ContainsKey(date))
                {
                    date = DateTime.Now;
                }
                _checks.Add(date, result);

                // Removes the oldest entries by time until 20 remain.
                while (_checks.Count > 20)
                {
                    DateTime firstCheck = _checks.Keys.OrderBy((d) => d).First();
                    this._checks.Remove(firstCheck);
                }
            }

        }
    }
}
