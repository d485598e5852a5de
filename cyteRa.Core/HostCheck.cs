using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace cyteRa.Core
{
    /// <summary>The host's IPv4 address, null when it has none.</summary>
    public sealed class HostAddress
    {
        public HostAddress(IPAddress address) { Address = address; }
        public IPAddress Address { get; }
    }

    public static class HostCheck
    {
        /// <summary>Takes an IPv4 literal as it is and looks a name up; a failed lookup gives no address.</summary>
        public static async Task<HostAddress> ResolveAsync(string host)
        {
            if (IPAddress.TryParse(host, out IPAddress literal))
            {
                return new HostAddress(literal.AddressFamily == AddressFamily.InterNetwork ? literal : null);
            }
            try
            {
                IPAddress[] addresses = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
                return new HostAddress(addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork));
            }
            catch (SocketException)
            {
                return new HostAddress(null);
            }
        }
    }
}
