/*
 * IPv6 address record: the data is the 16 address bytes, kept as their text form.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Platform.Dns.Messages
{
    public class DnsRecordAAAA : DnsRecord
    {
        public string Address { get; set; }

        protected override void ReadInternal(Stream stream, Stream master)
        {
            byte[] data = new byte[16];
            stream.Read(data, 0, 16);
            // If fewer than 16 bytes remain, the unread tail of the new array stays zero.
            Address = new IPAddress(data).ToString();
        }

        protected override void WriteInternal(Stream stream, Dictionary<string, int> cache)
        {
            byte[] data = IPAddress.Parse(Address).GetAddressBytes();
            stream.Write(data, 0, 16);
        }

        protected override void FromString(string source)
        {
            // The text is stored as given and is only parsed when writing.
            Address = source;
        }

        public override string ToString()
        {
            return base.ToString() + " " + Address;
        }
    }
}
