using System;
using System.Net;
using System.Net.Sockets;

namespace Distropine {
    public static class SocketExtensions {
        public static void Connect(this Socket socket, string host, int port, TimeSpan timeout) {
            AsyncConnect(socket, (s, a, o) => s.BeginConnect(host, port, a, o), timeout);
        }
        public static void Connect(this Socket socket, IPAddress[] addresses, int port, TimeSpan timeout) {
            AsyncConnect(socket, (s, a, o) => s.BeginConnect(addresses, port, a, o), timeout);
        }
        /// <summary>
        /// Begins the connect and blocks the caller for at most the timeout. On timeout it returns
        /// without throwing, so the caller must check socket.Connected; a connect that fails within
        /// the timeout throws.
        /// </summary>
        private static void AsyncConnect(Socket socket, Func<Socket, AsyncCallback, object, IAsyncResult> connect, TimeSpan timeout) {
            var asyncResult = connect(socket, null, null);
            if (!asyncResult.AsyncWaitHandle.WaitOne(timeout)) {
                // The pending connect is ended on a pool thread so a late or failed completion
                // never reaches the caller.
                MyAction.RunAsync(() => {
                    //EndConnect is required to prevent memory leak.
                    try { socket.EndConnect(asyncResult); } catch { }
                });
            }
            else socket.EndConnect(asyncResult);
        }
    }
}
