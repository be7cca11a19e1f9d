/*
 * One question entry: a name that may be compressed, followed by a 16-bit type and class, read in
 * the same order as written.
 */
using Platform.Dns.Enums;
using System.Collections.Generic;
using System.IO;

namespace Platform.Dns.Messages
{
    public class DnsQuestion : DnsBase
    {
        public string Name { get; set; }

        public DnsRecordType Type { get; set; }
        
        public DnsRecordClass Class { get; set; }

        public static DnsQuestion Read(Stream stream)
        {
            return new DnsQuestion
            {
                Name = DnsBase.ReadDomainName(stream, stream),
                Type = (DnsRecordType)ReadUInt16(stream),
                Class = (DnsRecordClass)ReadUInt16(stream)
            };
        }

        public override void Write(Stream stream, Dictionary<string, int> cache)
        {
            WriteDomainName(stream, Name, cache);
            WriteUInt16(stream, (ushort)Type);
            WriteUInt16(stream, (ushort)Class);
        }
    }
}
