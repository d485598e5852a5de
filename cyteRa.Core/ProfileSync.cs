/*
 * Synchronises one player's profile folder with a host's service over a ServiceConnection.
 * RunAsync opens the connection and returns a report with Available false when the host cannot be
 * reached or lacks the "sync" feature; otherwise it runs the blocking exchange on the thread pool
 * and turns connection, access and protocol failures into report.Error. The exchange first
 * optionally PUTs eligible local files, then LISTs the host's files and GETs each one whose hash
 * differs from the local copy. LocalFiles writes downloads atomically and, on the first overwrite
 * in a run, opens one timestamped backup folder and prunes older ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using bgt5lms;

namespace cyteRa.Core
{
    public sealed class SyncReport
    {
        public bool Available { get; set; }
        public int Sent { get; set; }
        public int Received { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// An unavailable service is not a success even though Error stays null.
        /// </summary>
        public bool Succeeded { get { return Available && Error == null; } }
    }

    /// <summary>Exchanges the selected player's files with the host profile service: optionally sends local files, then downloads files whose hash differs. Overwritten local files get bounded backup copies.</summary>
    public static class ProfileSync
    {
        /// <summary>
        /// Counts the new backup folder too: pruning keeps 29 older folders so that, with the new
        /// one, at most 30 remain.
        /// </summary>
        public const int BackupsKept = 30;
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

        public static Task<SyncReport> PushAndPullAsync(string host, int port, ProfileStore store, int playerId, TimeSpan timeout)
            { return RunAsync(host, port, store, playerId, true, timeout); }
        public static Task<SyncReport> PullAsync(string host, int port, ProfileStore store, int playerId, TimeSpan timeout)
            { return RunAsync(host, port, store, playerId, false, timeout); }

        private static async Task<SyncReport> RunAsync(string host, int port, ProfileStore store, int playerId,
            bool push, TimeSpan timeout)
        {
            var report = new SyncReport();
            using (var connection = await ServiceConnection.OpenAsync(host, port, timeout).ConfigureAwait(false))
            {
                // Both a failed open and a missing "sync" feature return a report with Available
                // still false; using with a null connection is allowed and disposes nothing.
                if (connection == null || !connection.Supports("sync")) return report;
                report.Available = true;
                try
                {
                    // Run does synchronous socket and file I/O, so Task.Run keeps it off the
                    // caller's thread. A fresh LocalFiles per run means one backup folder per run.
                    // Exceptions outside the caught kinds propagate to the caller.
                    await Task.Run(() => Run(connection, new LocalFiles(store, (uint)playerId), push, report)).ConfigureAwait(false);
                }
                catch (Exception ex) when (ServiceConnection.IsConnectionError(ex) || ex is UnauthorizedAccessException || ex is SyncException)
                {
                    report.Error = ex.Message;
                }
            }
            return report;
        }

        sealed class SyncException : Exception { public SyncException(string message): base(message) { } }
        static void Run(ServiceConnection connection, LocalFiles local, bool push, SyncReport report)
        {
            string playerId = local.PlayerId.ToString(CultureInfo.InvariantCulture);
            // Each pushed file carries its hash. ACCEPTED counts as sent, ERROR aborts the whole
            // sync before any pull, and any other reply is neither counted nor fatal.
            if (push) foreach (var path in local.List())
            {
                byte[] body = local.Read(path);
                string[] reply = connection.Request("PUT\t" + playerId + "\t" + path + "\t" + HostSync.Hash(body), body, out _);
                if (reply[0] == "ACCEPTED") report.Sent++; else if (reply[0] == "ERROR")
                    throw new SyncException("The host refused " + path + ": " + (reply.Length > 1 ? reply[1] : "error"));
            }
            string[] list = connection.Request("LIST\t" + playerId, null, out byte[] listBody);
            // The LIST body is newline-separated rows of tab-separated fields, where field 0 is
            // the path and field 2 the host's hash.
            if (list[0] != "FILES") throw new SyncException("The host can't list the player files: " + (list.Length > 1 ? list[1] : list[0]));
            foreach (string row in Encoding.UTF8.GetString(listBody ?? new byte[0]).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var fields = row.Split('\t');
                // Rows with fewer than three fields or paths not valid for this player are
                // skipped, as are files whose local hash matches. A missing local file hashes to
                // null and so is always fetched.
                if (fields.Length < 3 || !PlayerFiles.TryParseSyncPath(fields[0], local.PlayerId, out _, out _) || local.Hash(fields[0]) == fields[2]) continue;
                string[] download = connection.Request("GET\t" + playerId + "\t" + fields[0], null, out byte[] content);
                // A download is written only when the reply is FILE, has content, and the
                // content's hash equals the one in the reply; anything else is skipped silently
                // and not counted.
                if (download[0] == "FILE" && content != null && download.Length > 1 && HostSync.Hash(content) == download[1])
                {
                    local.Write(fields[0], content);
                    report.Received++;
                }
            }
        }

        sealed class LocalFiles
        {
            readonly uint id; readonly string profileDirectory; string backupDirectory;

            public LocalFiles(ProfileStore store, uint playerId) { id = playerId; profileDirectory = store.GetProfileDirectory((int)playerId); }
            public uint PlayerId { get { return id; } }
            public byte[] Read(string path) { return File.ReadAllBytes(FullPath(path)); }
            public string Hash(string path) { string full = FullPath(path); return File.Exists(full) ? HostSync.Hash(File.ReadAllBytes(full)) : null; }
            /// <summary>
            /// Before an existing file is replaced, its old bytes are copied to the same relative
            /// path inside this run's backup folder.
            /// </summary>
            public void Write(string path, byte[] content)
            {
                string full = FullPath(path);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                if (File.Exists(full))
                {
                    // The backup folder is chosen lazily on the first overwrite, so a run that
                    // only adds files creates none. Pruning runs before the new folder exists on
                    // disk.
                    if (backupDirectory == null)
                    {
                        backupDirectory = Path.Combine(profileDirectory, "backups", DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture));
                        PruneBackups();
                    }
                    string copy = Path.Combine(backupDirectory, path.Replace('/', '\\'));
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    File.Copy(full, copy, true);
                }
                JsonFile.WriteAtomically(full, content);
            }
            string FullPath(string path) { return Path.Combine(profileDirectory, path.Replace('/', '\\')); }
            /// <summary>
            /// Folder names are local-time yyyyMMdd-HHmmss-fff stamps, so ordinal descending order
            /// is newest first. For example, with 35 folders the 29 newest are kept and 6 deleted.
            /// A folder that fails to delete with IOException is left in place.
            /// </summary>
            void PruneBackups()
            {
                string root = Path.Combine(profileDirectory, "backups");
                if (!Directory.Exists(root)) return;
                foreach (string old in Directory.GetDirectories(root).OrderByDescending(d => d, StringComparer.Ordinal).Skip(BackupsKept - 1))
                    try { Directory.Delete(old, true); } catch (IOException) { }
            }
            /// <summary>
            /// Only top-level files of the data and public folders are offered, each as
            /// "scope/name". A file is offered only if it passes the sync-path check for this ID
            /// and is at most 512 KiB, so a 600 KiB file is silently not pushed. The iterator is
            /// lazy, so listing and reading interleave in Run.
            /// </summary>
            public IEnumerable<string> List()
            {
                foreach (string scope in new[] { "data", "public" })
                {
                    string directory = Path.Combine(profileDirectory, scope);
                    if (!Directory.Exists(directory)) continue;
                    foreach (string file in Directory.GetFiles(directory))
                    {
                        string relative = scope + "/" + Path.GetFileName(file);
                        if (!PlayerFiles.TryParseSyncPath(relative, id, out _, out _) || new FileInfo(file).Length > 512 * 1024) continue;
                        yield return relative;
                    }
                }
            }
        }
    }
}
