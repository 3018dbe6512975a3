/*
 * Static helpers for time checks, address resolution, paths, generic types and text-to-HTML
 * conversion. DnsToContacts runs DnsToEndPoint over all the names in parallel and gathers the
 * endpoints that resolved into contacts with default DHT addresses. Both time checks compare
 * against current UTC time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Distropine {
    public static class Utility {
        /// <summary>
        /// True only when dt lies more than five minutes ahead of now. With now at 12:00, a dt of
        /// 12:06 counts as future but 12:05 does not. A default now means the current UTC time.
        /// </summary>
        public static bool IsFromFuture(DateTime dt, DateTime now = default(DateTime)) {
            if (now == default(DateTime)) now = DateTime.UtcNow;
            return now < (dt - TimeSpan.FromMinutes(5));
        }
        /// <summary>
        /// Accepts times within fifteen minutes either side of UTC now.
        /// </summary>
        public static bool IsRecentTime(DateTime dt) {
            return Math.Abs((DateTime.UtcNow - dt).TotalMinutes) <= 15;
        }
        public static TimeSpan MaxSpan(TimeSpan ts1, TimeSpan ts2) {
            return TimeSpan.FromTicks(Math.Max(ts1.Ticks, ts2.Ticks));
        }
        //  www.example.com
        //  udp://a2.example.com
        //  255.255.255.128
        //  [FD8C : B14D : 382F : 0000 : 0000 : 382F : B14D : FD8C]
        public static IPEndPoint DnsToEndPoint(string dns) {
            if (dns == null) throw new ArgumentNullException();
            try {
                var uri = new Uri("udp://" + dns);

                IPAddress adr;
                switch (uri.HostNameType) {
                    case UriHostNameType.IPv4:
                    case UriHostNameType.IPv6:
                        adr = IPAddress.Parse(uri.Host);
                        break;
                    case UriHostNameType.Dns:
                        //return the first ipv4 address
                        adr = Dns.GetHostAddresses(uri.DnsSafeHost).FirstOrDefault(adr2 => adr2.AddressFamily == AddressFamily.InterNetwork);
                        break;
                    default:
                        throw new Exception("Unknown UriHostNameType");
                }
                // IPv6 results of a DNS lookup are skipped, so a name with only IPv6 addresses
                // fails here.
                if (adr == null) throw new Exception("DNS translation returned no IPv4 address.");
                return new IPEndPoint(adr, uri.Port <= 0 ? Consts.default_port : uri.Port);
            } catch (Exception ex) {
                // Every failure, including parsing and lookup errors, is rethrown wrapped with the
                // input string.
                throw new Exception(string.Format("Could not translate DNS address \"{0}\".", dns), ex);
            }
        }
        public static Contact[] DnsToContacts(string[] dnss, Action<string, Exception> onEx) {
            if (dnss == null) throw new ArgumentNullException();
            if (dnss.Length == 0) return new Contact[0];
            //resolve all dns names in parallel
            var async = new List<Tuple<string/*dns*/, IAsyncResult>>(dnss.Length);
            foreach (var dns in dnss) {
                Func<string, IPEndPoint> func = DnsToEndPoint;
                var ar = func.BeginInvoke(dns, null, func);
                async.Add(Tuple.Create(dns, ar));
            }
            //wait for all tasks to finish
            foreach (var t in async) t.Item2.AsyncWaitHandle.WaitOne();

            var infos = new List<Contact>();
            foreach (var t in async) {
                try {
                    var func = (Func<string, IPEndPoint>)t.Item2.AsyncState;
                    // EndInvoke rethrows any exception from DnsToEndPoint. Such names go to onEx
                    // and are left out, so the result may be shorter than the input but keeps
                    // input order.
                    var endPoint = func.EndInvoke(t.Item2);
                    infos.Add(new Contact(endPoint, default(DhtAddress), default(DhtAddress)));
                } catch (Exception ex) {
                    if (onEx != null) onEx(t.Item1, ex);
                    continue;
                }
            }
            return infos.ToArray();
        }

        public static string AsDirectoryPath(string dirPath) {
            var result = Path.GetFullPath(dirPath);
            // A full path without a trailing backslash gets one appended.
            if (!result.EndsWith("\\")) result += "\\";
            return result;
        }
        public static IEnumerable<Type> GetGenericCombinations(Type openGeneric, params Type[] subtypes) {
            if (subtypes == null) throw new ArgumentNullException();
            var array = new Type[subtypes.Length];
            // Closes the open generic with each subtype in turn; for example, List<> with int and
            // string yields List<int> and List<string>.
            for (int i = 0; i < subtypes.Length; i++) array[i] = openGeneric.MakeGenericType(subtypes[i]);
            return array;
        }

        internal static string Htmlize(string p) {
            string raw = WebUtility.HtmlEncode(p);
            StringBuilder sb = new StringBuilder();
            sb.Append(@"<p>");
            sb.Append(raw);
            sb.Append(@"</p>");
            // CRLF is replaced before the double LF, so the text a, CRLF, CRLF, b becomes
            // <p>a</p><p></p><p>b</p>. The earlier HTML encoding leaves line breaks untouched.
            sb.Replace("\r\n", @"</p><p>");//two new lines create big gap
            sb.Replace("\n\n", @"</p><p>");//two new lines create big gap
            return sb.ToString();
        }
    }
}
