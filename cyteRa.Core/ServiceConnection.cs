/*
 * Opens an IPv4 TCP connection to a host's launcher service, applies a timeout to connecting,
 * sending and receiving, and greets with HELLO to learn the feature list. After that, callers
 * exchange frames one at a time through Request on the shared stream, with replies split on tabs.
 * Every failure while opening, from an empty host name to a non-OK greeting, ends with the client
 * disposed and null returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using bgt5lms;

namespace cyteRa.Core
{
    /// <summary>Control connection to the host's launcher service. <c>OpenAsync</c> returns <c>null</c> when the host can't be reached or doesn't answer the greeting.</summary>
    internal sealed class ServiceConnection : IDisposable
    {
        readonly TcpClient client;
        readonly NetworkStream stream;
        /// <summary>
        /// Stays empty until Hello succeeds, so Supports is false for every feature before that.
        /// </summary>
        public string[] Features { get; private set; } = new string[0];
        ServiceConnection(TcpClient client) { this.client = client; stream = client.GetStream(); }

        public bool Supports(string feature) { return Features.Contains(feature); }

        public static async Task<ServiceConnection> OpenAsync(string host, int port,
                TimeSpan timeout)
        {
            host = (host ?? "").Trim();
            if (host.Length == 0) return null;
            var resolved = await HostCheck.ResolveAsync(host).ConfigureAwait(false);
            if (resolved.Address == null) return null;
            var client = new TcpClient(AddressFamily.InterNetwork);
            var connect = client.ConnectAsync(resolved.Address, port);
            if (await Task.WhenAny(connect, Task.Delay(timeout)).ConfigureAwait(false) != connect)
            {
                // The abandoned connect task's fault is observed so it does not surface as an
                // unobserved task exception after the client is disposed.
                connect.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                client.Dispose();
                return null;
            }
            try
            {
                await connect.ConfigureAwait(false);
                // These timeouts govern the blocking reads and writes in later Request calls, so a
                // silent host surfaces as an IOException rather than a hang.
                client.ReceiveTimeout = (int)timeout.TotalMilliseconds;
                client.SendTimeout = (int)timeout.TotalMilliseconds;
                var connection = new ServiceConnection(client);
                if (!await Task.Run(() => connection.Hello()).ConfigureAwait(false))
                    { connection.Dispose(); return null; }
                return connection;
            }
            catch (Exception ex) when (IsConnectionError(ex)) { client.Dispose(); return null; }
        }

        public string[] Request(string line, byte[] body, out byte[] replyBody)
        {
            ServiceProtocol.WriteFrame(stream, line, body);
            // A closed stream becomes an EndOfStreamException, which is an IOException, so
            // IsConnectionError and callers' filters treat it like any other connection failure.
            if (!ServiceProtocol.TryReadFrame(stream, out string reply, out replyBody)) throw new EndOfStreamException("The host closed the connection");
            return reply.Split('\t');
        }

        public static bool IsConnectionError(Exception ex)
        {
            return ex is SocketException || ex is IOException || ex is InvalidDataException || ex is ObjectDisposedException;
        }

        bool Hello()
        {
            var reply = Request("HELLO", null, out _);
            if (reply[0] != "OK") return false;
            // The feature list is the comma-separated third field; "OK\tx\tcheck-id,sync" gives
            // both features. A reply without a third field is taken to support only check-id.
            Features = reply.Length > 2 ? reply[2].Split(',') : new[] { "check-id" };
            return true;
        }

        public void Dispose() { stream.Dispose(); client.Dispose(); }
    }
}
