/*
 * Serves JSON replies to HTTP requests arriving on a loopback TCP port. Start requires an
 * OnRequest handler and begins asynchronous accepts; each accept callback re-arms the next accept
 * and then serves its own connection. ResolveData reads one request head and body, and
 * ResolveRequest parses the body as XML into a dynamic object. It passes that object to OnRequest
 * and serializes the result to JSON behind a 200 header. A connection keeps serving requests until
 * the client closes it, a request fails to parse, or an error reply (400 or 500) is sent.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Text.RegularExpressions;
using System.Text;
using System.IO;

using Newtonsoft.Json;

namespace Distropine.Layer3
{
    public class HttpServer
    {
        /// <summary>
        /// The handler gets the parsed XML as a dynamic object, and its return value becomes the
        /// JSON body; with several subscribers, the last one's result is used.
        /// </summary>
        public event Func<dynamic, dynamic> OnRequest;
        public IPEndPoint localendpoint { get { return (IPEndPoint)listener.LocalEndpoint; } }
        private MyLogger log;
        private bool do_listening;
        /// <summary>
        /// The head must show GET or POST, a path, an HTTP version, and a Content-Length header
        /// spelled exactly this way after any other headers; a request without it fails to match.
        /// </summary>
        private static Regex httphead_parser = 
            new Regex("^(?<method>GET|POST) (?<pathquery>[^ ]+) HTTP/[0-9]\\.[0-9]\\r\\n"+
                "([^\\r]+\\r\\n)*"+
                "Content-Length: (?<contentlength>[0-9]+)\\r\\n");

        /// <summary>
        /// Only {0}, the UTF-8 byte length of the body, is filled in by string.Format; the JSON is
        /// appended afterwards, so braces in it are never treated as format items.
        /// </summary>
        static string httpOkJsonHeader = "HTTP/1.1 200 OK\r\n"+
            "Content-Language: en\r\n"+
            "Content-Type: application/json; charset=utf-8\r\n"+
            "Content-Length: {0}\r\n" +
            "\r\n";
        /// <summary>
        /// Error replies carry no body and say Connection: Close, matching the close_immediately
        /// flag set with them.
        /// </summary>
        static string httpBadRequestHeader =
            "HTTP/1.1 400 Bad Request\r\n"+
            "Connection: Close\r\n" +
            "\r\n";

         static string httpServerErrorHeader =
            "HTTP/1.1 500 Internal Server Error\r\n" +
            "Connection: Close\r\n" +
            "\r\n";

        private System.Net.Sockets.TcpListener listener;
        private Random taskIdGenerator;




        /// <summary>
        /// The socket binds to loopback only and stays closed until Start is called.
        /// </summary>
        public HttpServer(int port, MyContact myContact = null) 
        {
            log = new MyLogger(3, myContact, this.GetType());
            listener = new TcpListener(new IPEndPoint(System.Net.IPAddress.Loopback, port));
            taskIdGenerator = new Random();
        }

        public void Start()
        {
            if (OnRequest == null) throw new ArgumentNullException();

            do_listening = true;
            listener.Start();
            listener.BeginAcceptTcpClient(ar => ResolveSocket(ar), listener);
        }

        private void ResolveSocket(IAsyncResult ar)
        {
            // The next accept is started before this client is served, so several connections can
            // be handled at once on separate callback threads.
            var c = ((TcpListener)ar.AsyncState).EndAcceptTcpClient(ar);
            if (do_listening)
                listener.BeginAcceptTcpClient(asynccallback => ResolveSocket(asynccallback), listener);
            log.Info("ResolveSocket: Client TCP connection was received from [{0}].", c.Client.RemoteEndPoint);
            try
            {
                {
                    var remoteep = c.Client.RemoteEndPoint as IPEndPoint;
                    // Non-loopback peers are dropped without a reply; the return still goes
                    // through finally, which closes the client.
                    if (remoteep == null || !IPAddress.IsLoopback(remoteep.Address))
                    {
                        log.Info("ResolveSocket: [{0}] is not local IP address. Disconnecting.", remoteep.Address);
                        return;
                    }
                }
                var ns = c.GetStream();
                // One buffer is reused for every request on this connection.
                byte[] buf = new byte[2048];
                int serverTaskId;
                do
                {
                    // The lock is needed because Random is not thread-safe and accept callbacks
                    // run concurrently; the ID (0 to 999) only tags log lines and may repeat.
                    lock (taskIdGenerator) serverTaskId = taskIdGenerator.Next() % 1000;
                } while (ResolveData(ns, buf, serverTaskId));
            }
            catch (Exception e)
            {
                log.ErrorException("ResolveSocket: Error during serving of client connection.", e);
            }
            finally
            {
                log.Info("ResolveSocket: Closing client connection.");
                c.Close();
            }
        }

        /// <returns>Continue to answer if returns true</returns>
        private bool ResolveData(NetworkStream ns, byte[] buf, int serverTaskId)
        {
            // The head must arrive within this first read of up to 2048 bytes; a zero-byte read
            // means the client closed, which ends the loop.
            int readcount = ns.Read(buf, 0, buf.Length);
            if (readcount <= 0)
                return false;
            // The head is ASCII, so each byte is one character and indexes match the buffer.
            var requeststr = Encoding.ASCII.GetString(buf, 0, readcount);
            var match = httphead_parser.Match(requeststr);
            if (!match.Success)
                throw new Exception("Not a valid http request.");

            // Only the bare path "/" is accepted; for example "/?a=1" throws, and ResolveSocket
            // then closes the connection without a reply.
            if (match.Groups["pathquery"].Value != "/")
                throw new Exception("No path & query allowed.");

            int contentlength = int.Parse(match.Groups["contentlength"].Value);

            // Example: if the blank line starts at index 96 and the read returned 150 bytes, the
            // body starts at 100 and its first 50 bytes are already in the buffer.
            int httpxmlstart = requeststr.IndexOf("\r\n\r\n");
            if (httpxmlstart <= 0)
                throw new Exception("Request does not contain a data part.");

            httpxmlstart += 4;

            var body = new MemoryStream();
            body.Write(buf, httpxmlstart, readcount - httpxmlstart);
            // Reads continue until at least contentlength bytes are gathered; any extra data
            // from a following request is kept in this body rather than left for the next loop.
            while (body.Length < contentlength)
            {
                readcount = ns.Read(buf, 0, buf.Length);
                if (readcount <= 0)
                    throw new Exception("Unable to read remaining part the request.");
                body.Write(buf, 0, readcount);
            }
            // The whole body is decoded at once, so no UTF-8 character is split between reads.
            StringBuilder sb = new StringBuilder(Encoding.UTF8.GetString(body.ToArray()));

            log.Info("{0}/ResolveData: [{1}]", serverTaskId, sb.ToString().Replace("\n",""));
            bool closeNow;
            // ResolveRequest sets closeNow for every error reply, so any 400 or 500 ends the
            // connection.
            var reply = ResolveRequest(sb.ToString(), serverTaskId, out closeNow);
            log.Info("{0}/ResolveData: closeNow=({1}) contentLength=({2}), sendingThis:\n{3}", serverTaskId, closeNow, reply.Length, reply);
            var bs = Encoding.UTF8.GetBytes(reply);
            log.Info("{0}/ResolveData: Writing {0} bytes to stream.", bs.Length);
            ns.Write(bs, 0, bs.Length);
            ns.Flush();
            if (closeNow)
            {
                // Returning false stops the loop in ResolveSocket, whose finally block closes the
                // client.
                ns.Close();
                return false;
            }

            return true;  // continue to answer
        }

        private string ResolveRequest(string reqstr, int serverTaskId, out bool close_immediately)
        {
            close_immediately = false;
            dynamic req;
            try
            {
                // Bodies that are not valid XML get a 400 and the connection is closed.
                req = DynamicXmlReader.Parse(reqstr);
            }
            catch (Exception e)
            {
                log.WarningException("{0}/ResolveRequest: Returning BadRequestHeader. Error in parsing of request [{1}].",
                    e, serverTaskId, reqstr.Replace("\r\n"," "));
                close_immediately = true;
                return httpBadRequestHeader;
            }
            try
            {
                dynamic resp = this.OnRequest(req);
                log.Info("{0}/ResolveRequest: Returning object [{1}].", serverTaskId, resp);
                string respstr = JsonConvert.SerializeObject(resp);
                // Content-Length counts bytes, not characters: "é" is one character but two UTF-8
                // bytes.
                int contentlength = Encoding.UTF8.GetByteCount(respstr);

                return string.Format(httpOkJsonHeader, contentlength) + respstr;
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException re)
            {
                // This exception comes from the handler reading members the dynamic request lacks,
                // so a missing element is treated as a client error (400).
                close_immediately = true;
                log.WarningException("{0}/ResolveRequest: Handler of OnRequest thrown RuntimeBinderException. " +
                    "XML reuest not in expected format. Returning BadRequestError.",
                    re, serverTaskId);
                return httpBadRequestHeader;
            }
            catch (BadXmlRequestException bxre)
            {
                close_immediately = true;
                log.WarningException("{0}/ResolveRequest: Handler of OnRequest thrown BadXmlRequestException. Returning BadRequestError.",
                    bxre, serverTaskId);
                return httpBadRequestHeader;
            }
            catch (Exception e)
            {
                // Any other handler failure is reported as a server error (500).
                close_immediately = true;
                log.WarningException("ResolveRequest({0}): Handler of OnRequest thrown an exception. Returning ServerError.",
                    e, serverTaskId);
                return httpServerErrorHeader;
            }
        }
    }
}
