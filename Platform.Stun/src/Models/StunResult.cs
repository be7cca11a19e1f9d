using System.Net;
using Platform.Stun.Enums;

namespace Platform.Stun.Models
{
    /// <summary>
    /// The outcome of a STUN query: the kind of network found and the public endpoint the server saw.
    /// </summary>
    public class StunResult
    {
        public StunResult(NetworkType networkType, IPEndPoint? mappedAddress = null)
        {
            NetworkType = networkType;
            MappedAddress = mappedAddress;
        }

        public NetworkType NetworkType { get; }

        public IPEndPoint? MappedAddress { get; }
    }
}
