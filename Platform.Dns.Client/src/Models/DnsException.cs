/*
 * Reports a DNS failure together with its ResponseCode; every constructor stores the code, and
 * only the first builds its own message from it.
 */
using System;
using Platform.Dns.Enums;

namespace Platform.Dns.Client.Models
{
    public class DnsException : Exception
    {
        /// <summary>
        /// String interpolation puts the code's enum name into the message text.
        /// </summary>
        public DnsException(ResponseCode code) : base($"Dns query failed with error {code}")
        {
            this.ResponseCode = code;
        }

        public DnsException(ResponseCode code, string message) : base(message)
        {
            this.ResponseCode = code;
        }

        public DnsException(ResponseCode code, string message, Exception innerException) : base(message, innerException)
        {
            this.ResponseCode = code;
        }

        public ResponseCode ResponseCode { get; }
    }
}
