/*
 * Asks the service whether a player ID is free and turns the reply into a PlayerCheckResult.
 * CheckAsync opens a ServiceConnection, sends CHECK_ID with the ID, and maps the first reply field
 * to Available or InUse. A null connection, an unrecognised reply or a connection error yields
 * Unknown instead of an exception.
 */
using System;
using System.Threading.Tasks;

namespace cyteRa.Core
{
    /// <summary>
    /// What the server says about a player ID during an online check.
    /// </summary>
    public sealed class PlayerCheckResult
    {
        public PlayerCheckResult(PlayerCheckStatus status, string ownerNickname = null,
                                 string ownerAddress = null)
        {
            Status = status;
            OwnerNickname = ownerNickname;
            OwnerAddress = ownerAddress;
        }

        public PlayerCheckStatus Status { get; }

        /// <summary>Set when the ID is taken by a different owner.</summary>
        public string OwnerNickname { get; }

        /// <summary>The owner's address as reported by the server.</summary>
        public string OwnerAddress { get; }
    }

    /// <summary>
    /// Asks the server whether a player ID is free.
    /// </summary>
    public static class PlayerCheck
    {
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(3);

        public static async Task<PlayerCheckResult> CheckAsync(string host, int port,
                                                               int playerId, TimeSpan timeout)
        {
            // This one Unknown result is returned on every failure path.
            var unknown = new PlayerCheckResult(PlayerCheckStatus.Unknown);

            using (ServiceConnection connection =
                       await ServiceConnection.OpenAsync(host, port, timeout).ConfigureAwait(false))
            {
                if (connection == null)
                {
                    return unknown;
                }

                try
                {
                    // The blocking request runs on a pool thread; the uint cast sends a negative
                    // ID as its unsigned value, so -1 is sent as 4294967295.
                    string[] reply = await Task.Run(
                        () => connection.Request("CHECK_ID\t" + ((uint)playerId).ToString(),
                                                 null, out _)).ConfigureAwait(false);

                    switch (reply[0])
                    {
                        case "AVAILABLE":
                            return new PlayerCheckResult(PlayerCheckStatus.Available);

                        case "IN_USE":
                            // Missing owner fields become empty strings, so a bare IN_USE still
                            // gives an InUse result.
                            return new PlayerCheckResult(PlayerCheckStatus.InUse,
                                reply.Length > 1 ? reply[1] : "",
                                reply.Length > 2 ? reply[2] : "");

                        default:
                            return unknown;
                    }
                }
                catch (Exception e) when (ServiceConnection.IsConnectionError(e))
                {
                    // Exceptions that IsConnectionError does not accept are passed on to the
                    // caller.
                    return unknown;
                }
            }
        }
    }
}
