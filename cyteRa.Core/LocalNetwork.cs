/*
 * Lists the machine's running, non-loopback adapters, turns each of their IPv4 addresses into an
 * AddressCandidate, and ranks these to pick one address. IsUsable drops loopback and link-local
 * addresses. PickBest scores the rest by gateway, private range and virtual-adapter hints, and
 * breaks ties by link speed. ListAdapters puts the winner first for the picker, Choose prefers a
 * saved address, and FindLanIPv4 returns the winner as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace cyteRa.Core
{
    /// <summary>
    /// One usable local IPv4 address, with what the adapter picker needs to show.
    /// </summary>
    public sealed class AddressCandidate
    {
        public AddressCandidate(IPAddress address, bool hasGateway, bool isVirtual,
                                long speed, string name = "", string description = "",
                                IPAddress mask = null)
        {
            Address = address;
            HasGateway = hasGateway;
            IsVirtual = isVirtual;
            Speed = speed;
            Name = name ?? "";
            Description = description ?? "";
            Mask = mask ?? IPAddress.Parse("255.255.255.0");
        }

        public IPAddress Address { get; }
        public bool HasGateway { get; }
        public bool IsVirtual { get; }
        public long Speed { get; }
        public string Name { get; }
        public string Description { get; }

        /// <summary>
        /// The adapter's subnet mask. /24 is assumed when Windows doesn't report one.
        /// </summary>
        public IPAddress Mask { get; }

        /// <summary>
        /// The subnet's own broadcast address.
        /// </summary>
        public IPAddress Broadcast => LocalNetwork.DirectedBroadcast(Address, Mask);
    }

    /// <summary>
    /// Picks the local IPv4 address to use.
    /// </summary>
    public static class LocalNetwork
    {
        public static List<AddressCandidate> ListAdapters()
        {
            var usable = EnumerateCandidates().Where(c => IsUsable(c.Address)).ToList();
            AddressCandidate best = PickBest(usable);
            if (best != null)
            {
                // Moving the winner to index 0 keeps the other candidates in enumeration order;
                // for an empty list PickBest returns null and the empty list is returned.
                usable.Remove(best);
                usable.Insert(0, best);
            }
            return usable;
        }

        /// <summary>
        /// The adapter chosen by the user if it's still there, otherwise the best guess.
        /// </summary>
        public static AddressCandidate Choose(IEnumerable<AddressCandidate> adapters,
                                              string savedAddress)
        {
            var list = adapters.ToList();
            return list.FirstOrDefault(a => a.Address.ToString() == savedAddress)
                   ?? PickBest(list);
        }

        /// <summary>
        /// Each hint is searched for as a substring of the lowercased name and description, and a
        /// single hit marks the adapter as virtual.
        /// </summary>
        private static readonly string[] VirtualAdapterHints =
        {
            "virtual", "vmware", "virtualbox", "hyper-v", "vethernet", "tap",
            "vpn", "wireguard", "loopback", "hamachi", "zerotier", "radmin"
        };

        /// <summary>
        /// The subnet-directed broadcast address for the subnet the adapter is on.
        /// </summary>
        public static IPAddress DirectedBroadcast(IPAddress address, IPAddress mask)
        {
            byte[] a = address.GetAddressBytes();
            byte[] m = mask.GetAddressBytes();
            var b = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                b[i] = (byte)(a[i] | ~m[i]);
            }
            return new IPAddress(b);
        }

        public static string FindLanIPv4()
        {
            AddressCandidate best = PickBest(EnumerateCandidates());
            return best?.Address.ToString();
        }

        public static AddressCandidate PickBest(IEnumerable<AddressCandidate> candidates)
        {
            AddressCandidate best = null;
            // Starting at int.MinValue and speed -1 lets the first usable candidate win, whatever
            // its score.
            int bestScore = int.MinValue;
            long bestSpeed = -1;

            foreach (AddressCandidate candidate in candidates.Where(c => IsUsable(c.Address)))
            {
                int score = Score(candidate);
                // On equal scores the faster link wins; on equal speed the earlier candidate is
                // kept.
                if (score > bestScore || (score == bestScore && candidate.Speed > bestSpeed))
                {
                    best = candidate;
                    bestScore = score;
                    bestSpeed = candidate.Speed;
                }
            }

            return best;
        }

        internal static int Score(AddressCandidate candidate)
        {
            // A private address behind a gateway on a physical adapter scores 4 + 2 = 6, the same
            // on a VPN adapter scores 3, and a private address without a gateway scores 2.
            return (candidate.HasGateway ? 4 : 0)
                   + (IsPrivate(candidate.Address) ? 2 : 0)
                   + (candidate.IsVirtual ? -3 : 0);
        }

        internal static bool IsUsable(IPAddress address)
        {
            byte[] bytes = address.GetAddressBytes();
            // Rejects 127.x.x.x and 169.254.x.x; only the first two bytes are read.
            return bytes[0] != 127 && !(bytes[0] == 169 && bytes[1] == 254);
        }

        internal static bool IsPrivate(IPAddress address)
        {
            byte[] bytes = address.GetAddressBytes();
            return bytes[0] == 10
                || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                || (bytes[0] == 192 && bytes[1] == 168);
        }

        internal static bool IsVirtualAdapter(string name, string description)
        {
            string text = (name + " " + description).ToLowerInvariant();
            return VirtualAdapterHints.Any(hint => text.Contains(hint));
        }

        private static List<AddressCandidate> EnumerateCandidates()
        {
            var candidates = new List<AddressCandidate>();

            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.OperationalStatus != OperationalStatus.Up
                        || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }

                    IPInterfaceProperties properties = adapter.GetIPProperties();

                    bool hasGateway = properties.GatewayAddresses.Any(g =>
                        g.Address.AddressFamily == AddressFamily.InterNetwork
                        && !g.Address.Equals(IPAddress.Any));

                    // Tunnel adapters count as virtual even when no hint matches.
                    bool virtualAdapter = IsVirtualAdapter(adapter.Name, adapter.Description)
                                          || adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel;

                    foreach (UnicastIPAddressInformation address in properties.UnicastAddresses)
                    {
                        if (address.Address.AddressFamily != AddressFamily.InterNetwork)
                        {
                            continue;
                        }

                        // This can be null; the AddressCandidate constructor then assumes /24.
                        IPAddress mask = address.IPv4Mask;

                        candidates.Add(new AddressCandidate(
                            address.Address, hasGateway, virtualAdapter, adapter.Speed,
                            adapter.Name, adapter.Description, mask));
                    }
                }
            }
            catch (NetworkInformationException)
            {
                // No adapter information available; the caller handles "no address".
            }

            // If enumeration throws partway through, the candidates collected so far are still
            // returned.
            return candidates;
        }
    }
}
