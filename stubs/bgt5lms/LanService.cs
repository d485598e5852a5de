// Stand-in for the host's LAN service, written from what cyteRa.Core sends: it answers HELLO,
// CHECK_ID, PUT, LIST and GET over ServiceProtocol frames and keeps the players' files in a folder.
// Run on its own: bgt5lms.exe [port] [data folder] [players file]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace bgt5lms
{
    public sealed class LanService : IDisposable
    {
        public const int DefaultPort = 28950;
        public const string Version = "0.1-stand-in";

        readonly TcpListener listener;
        readonly string dataDirectory;
        /// <summary>Taken PlayerIDs, with the nickname and address of their owner.</summary>
        readonly Dictionary<uint, string[]> players = new Dictionary<uint, string[]>();

        /// <summary>The players file holds one taken ID a line: ID, nickname and address, tab-separated.</summary>
        public LanService(IPEndPoint endPoint, string dataDirectory, string playersFile)
        {
            this.dataDirectory = dataDirectory;
            if (playersFile != null)
                foreach (string[] fields in File.ReadAllLines(playersFile).Select(l => l.Split('\t')).Where(f => f.Length == 3))
                    if (uint.TryParse(fields[0].Trim(), out uint id)) players[id] = fields;
            listener = new TcpListener(endPoint);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        static void Main(string[] args)
        {
            string home = AppDomain.CurrentDomain.BaseDirectory;
            int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : DefaultPort;
            string data = args.Length > 1 ? args[1] : Path.Combine(home, "lms-data");
            string playersFile = args.Length > 2 ? args[2] : Path.Combine(home, "players.txt");
            using (var service = new LanService(new IPEndPoint(IPAddress.Any, port), data, File.Exists(playersFile) ? playersFile : null))
            {
                Console.WriteLine("bgt5lms stand-in listening on port " + service.Port + ", files in " + data);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (ServiceProtocol.TryReadFrame(stream, out string line, out byte[] body))
                    {
                        string reply = Answer(line.Split('\t'), body, out byte[] replyBody);
                        ServiceProtocol.WriteFrame(stream, reply, replyBody);
                    }
                }
                catch (Exception e) when (e is IOException || e is InvalidDataException) { }
            }
        }

        string Answer(string[] request, byte[] body, out byte[] replyBody)
        {
            replyBody = null;
            if (request[0] == "HELLO") return "OK\t" + Version + "\tcheck-id,sync";
            if (request.Length < 2 || !uint.TryParse(request[1], NumberStyles.None, CultureInfo.InvariantCulture, out uint id))
                return "ERROR\tunknown request";
            string folder = Path.Combine(dataDirectory, id.ToString(CultureInfo.InvariantCulture));
            switch (request[0])
            {
                case "CHECK_ID":
                    return players.TryGetValue(id, out string[] owner) ? "IN_USE\t" + owner[1] + "\t" + owner[2] : "AVAILABLE";
                case "PUT" when request.Length == 4 && body != null:
                    if (!PlayerFiles.TryParseSyncPath(request[2], id, out string scope, out string name)) return "ERROR\tnot a sync path of this player";
                    if (HostSync.Hash(body) != request[3]) return "ERROR\thash mismatch";
                    Directory.CreateDirectory(Path.Combine(folder, scope));
                    File.WriteAllBytes(Path.Combine(folder, scope, name), body);
                    return "ACCEPTED";
                case "LIST":
                    var rows = new StringBuilder();
                    foreach (string scopeName in new[] { "data", "public" })
                    {
                        string directory = Path.Combine(folder, scopeName);
                        if (!Directory.Exists(directory)) continue;
                        foreach (string file in Directory.GetFiles(directory).OrderBy(f => f, StringComparer.Ordinal))
                        {
                            byte[] content = File.ReadAllBytes(file);
                            rows.Append(scopeName + "/" + Path.GetFileName(file) + "\t" + content.Length + "\t" + HostSync.Hash(content) + "\n");
                        }
                    }
                    replyBody = Encoding.UTF8.GetBytes(rows.ToString());
                    return "FILES";
                case "GET" when request.Length == 3:
                    string path = PlayerFiles.TryParseSyncPath(request[2], id, out string getScope, out string getName)
                        ? Path.Combine(folder, getScope, getName) : null;
                    if (path == null || !File.Exists(path)) return "ERROR\tno such file";
                    replyBody = File.ReadAllBytes(path);
                    return "FILE\t" + HostSync.Hash(replyBody);
                default:
                    return "ERROR\tunknown request";
            }
        }

        public void Dispose() { listener.Stop(); }
    }
}
