/*
 * Checks a small JSON update feed over HTTP and compares its latest release with the running
 * version. FetchAsync returns null for any failure, including a timeout, a non-200 status, an
 * oversized body, bad JSON, an unknown schema or a malformed version. It returns an UpdateFeed
 * with a null Latest when the feed is valid but lists no release. IsNewer compares versions after
 * filling missing parts with zero. IsDue and FormatTime pace attempts to once per Interval using
 * round-trip timestamps written by FormatTime.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace cyteRa.Core
{
    /// <summary>Feed fetch result distinct from network failure; <c>Latest == null</c> is an empty release channel.</summary>
    public sealed class UpdateFeed
    {
        public UpdateFeed(Version latest) { Latest = latest; }
        public Version Latest { get; private set; }
    }

    public static class UpdateCheck
    {
        /// <summary>Update feed and project page.</summary>
        public const string FeedUrl = "https://t5-updates.example/updates/t5.json";
        public const string ProjectPage = "https://t5-updates.example/projects/t5/";
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan Interval = TimeSpan.FromDays(1);
        const int MaxFeedBytes = 64 * 1024;

        [DataContract]
        sealed class Feed
        {
            /// <summary>
            /// Only schema 1 is accepted; Parse rejects any other value.
            /// </summary>
            [DataMember(Name = "schema")] public int Schema { get; set; }
            [DataMember(Name = "latest")] public Release Latest { get; set; }
        }

        [DataContract]
        sealed class Release
        {
            [DataMember(Name = "version")] public string Version { get; set; }
        }

        public static async Task<UpdateFeed> FetchAsync(string url, Version current, TimeSpan timeout)
        {
            try
            {
                // A malformed URL throws UriFormatException here, which the catch below turns into
                // null.
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.UserAgent = "cyteRa/" + (current?.ToString() ?? "unknown");
                request.Accept = "application/json";
                request.Timeout = (int)timeout.TotalMilliseconds;
                request.ReadWriteTimeout = (int)timeout.TotalMilliseconds;
                // Redirects are not followed, so a moved feed yields null instead of content from
                // another location.
                request.AllowAutoRedirect = false;
                var pending = request.GetResponseAsync();
                // request.Timeout governs only synchronous GetResponse, so the asynchronous call
                // is raced against a delay and aborted when the delay wins.
                if (await Task.WhenAny(pending, Task.Delay(timeout)).ConfigureAwait(false) != pending)
                {
                    request.Abort();
                    pending.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                    return null;
                }
                using (var response = (HttpWebResponse)await pending.ConfigureAwait(false))
                {
                    if (response.StatusCode != HttpStatusCode.OK) return null;
                    using (var body = response.GetResponseStream())
                        return Parse(await ReadLimitedAsync(body).ConfigureAwait(false));
                }
            }
            catch (Exception ex) when (ex is WebException || ex is IOException || ex is InvalidOperationException || ex is NotSupportedException || ex is UriFormatException || ex is ObjectDisposedException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null as soon as the total would pass 64 KiB, so 65,536 bytes are accepted and
        /// 65,537 are rejected; Parse then turns null into a null feed.
        /// </summary>
        static async Task<byte[]> ReadLimitedAsync(Stream stream)
        {
            using (var buffer = new MemoryStream())
            {
                var chunk = new byte[4096];
                int read;
                while ((read = await stream.ReadAsync(chunk, 0, chunk.Length).ConfigureAwait(false)) > 0)
                {
                    if (buffer.Length + read > MaxFeedBytes) return null;
                    buffer.Write(chunk, 0, read);
                }
                return buffer.ToArray();
            }
        }

        internal static UpdateFeed Parse(byte[] json)
        {
            if (json == null || json.Length == 0) return null;
            try
            {
                using (var stream = new MemoryStream(json))
                {
                    var feed = (Feed)new DataContractJsonSerializer(typeof(Feed)).ReadObject(stream);
                    if (feed == null || feed.Schema != 1) return null;
                    if (feed.Latest == null) return new UpdateFeed(null); // known project feed, no release yet
                    Version version = ParseVersion(feed.Latest.Version);
                    return version == null ? null : new UpdateFeed(version);
                }
            }
            catch (Exception ex) when (ex is SerializationException || ex is InvalidCastException || ex is ArgumentException) { return null; }
        }

        /// <summary>A strict N.N[.N[.N]] version; avoids accepting HTML or prose as an update.</summary>
        public static Version ParseVersion(string text)
        {
            // This accepts an optional leading v followed by two to four dot-separated parts of 1
            // to 6 digits each. "v1.2" becomes 1.2, while "1" and "1.2.3.4.5" give null.
            if (text == null || !Regex.IsMatch(text.Trim(), @"^v?\d{1,6}(\.\d{1,6}){1,3}$")) return null;
            Version version;
            return Version.TryParse(text.Trim().TrimStart('v'), out version) ? version : null;
        }

        public static bool IsNewer(Version latest, Version current)
        {
            // A null on either side means no update is reported.
            return latest != null && current != null && Normalize(latest).CompareTo(Normalize(current)) > 0;
        }

        static Version Normalize(Version version)
        {
            return new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
        }

        public static bool IsDue(string lastAttempt, DateTime nowUtc)
        {
            DateTime last;
            // A missing or unparsable timestamp makes a check due at once.
            if (string.IsNullOrEmpty(lastAttempt)
                || !DateTime.TryParseExact(lastAttempt, "o", CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out last))
                return true;
            DateTime utc = last.ToUniversalTime();
            // A last attempt in the future, such as after the clock was set back, also counts as
            // due. Otherwise 23 hours after the last attempt is not due, and 24 hours is.
            return utc > nowUtc || nowUtc - utc >= Interval;
        }

        public static string FormatTime(DateTime utc)
        {
            // Round-trip "o" format in UTC, the exact form IsDue parses back.
            return utc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }
    }
}
