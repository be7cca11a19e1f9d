/*
 * Pointer record whose data is one domain name. Reading follows compression through the master
 * stream; writing goes through the shared cache, so a known name becomes a two-byte pointer.
 */
using System.Collections.Generic;
using System.IO;

namespace Platform.Dns.Messages
{
    public class DnsRecordPTR : DnsRecord
    {
        public string PtrName { get; set; }

        protected override void ReadInternal(Stream stream, Stream master)
        {
            PtrName = DnsBase.ReadDomainName(stream, master);
        }

        protected override void WriteInternal(Stream stream, Dictionary<string, int> cache)
        {
            WriteDomainName(stream, PtrName, cache);
        }

        protected override void FromString(string source)
        {
            PtrName = source;
        }

        public override string ToString()
        {
            return base.ToString() + " " + PtrName;
        }
    }
}
