/*
 * Base resource record with name, type, class and TTL, plus a factory that picks a subclass by
 * type. Read and Write frame the type-specific data with a 16-bit length and hand it to the
 * virtual ReadInternal and WriteInternal hooks. Parse and ToString use a space-separated text form
 * whose tail goes to FromString. Types without a subclass keep no data.
 */
using Platform.Dns.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace Platform.Dns.Messages
{
    public class DnsRecord : DnsBase
    {
        public string Name { get; set; }

        public DnsRecordType Type { get; set; }
        
        public DnsRecordClass Class { get; set; }
        
        public int TTL { get; set; }

        private static DnsRecord CreateRecord(DnsRecordType type)
        {
            switch (type)
            {
                case DnsRecordType.A:
                    return new DnsRecordA();

                case DnsRecordType.PTR:
                    return new DnsRecordPTR();
                
                case DnsRecordType.TXT:
                    return new DnsRecordTXT();
                
                case DnsRecordType.AAAA:
                    return new DnsRecordAAAA();
                
                case DnsRecordType.SRV:
                    return new DnsRecordSRV();

                case DnsRecordType.NSEC:
                    return new DnsRecordNSEC();
                
                default:
                    return new DnsRecord();
            }
        }

        public static DnsRecord Read(Stream stream)
        {
            string name = DnsBase.ReadDomainName(stream, stream);
            DnsRecordType type = (DnsRecordType)ReadUInt16(stream);
            DnsRecordClass classType = (DnsRecordClass)ReadUInt16(stream);
            
            DnsRecord record = DnsRecord.CreateRecord(type);
            record.Name = name;
            record.Type = type;
            record.Class = classType;
            // The TTL is read as 32 bits into an int, so values above int.MaxValue show as
            // negative but are written back with the same bits.
            record.TTL = ReadUInt32(stream);

            int length = ReadUInt16(stream);
            byte[] buffer = new byte[length];
            // Exactly the declared length is copied out. The subclass parses that buffer, while
            // the full message is passed as master so names in the data can point outside it.
            stream.Read(buffer, 0, length);

            using (MemoryStream ms = new MemoryStream(buffer))
            {
                record.ReadInternal(ms, stream);
            }
            return record;
        }

        /// <summary>
        /// Expects "name type class ttl data...". For example, "svc.local SRV IN 120 0 0 8080
        /// host.local" gives an SRV record with TTL 120, and "0 0 8080 host.local" goes to
        /// FromString; type and class must be exact enum names.
        /// </summary>
        public static DnsRecord Parse(string row)
        {
            string[] parts = row.Split(' ');

            DnsRecordType type = Enum.Parse<DnsRecordType>(parts[1]);

            DnsRecord record = DnsRecord.CreateRecord(type);
            record.Name = parts[0];
            record.Type = type;
            record.Class = Enum.Parse<DnsRecordClass>(parts[2]);
            record.TTL = (int)uint.Parse(parts[3]);
            record.FromString(string.Join(' ', parts.Skip(4)));

            return record;
        }
        
        public override void Write(Stream stream, Dictionary<string, int> cache)
        {            
            WriteDomainName(stream, Name, cache);
            WriteUInt16(stream, (int)Type);
            WriteUInt16(stream, (int)Class);
            WriteUInt32(stream, TTL);

            using (MemoryStream ms = new MemoryStream())
            {
                // The keys present before the data is written are remembered, so the loop below
                // can find the names WriteInternal added.
                var known = cache?.Keys.ToList();
                WriteInternal(ms, cache);
                ms.Flush();

                // Names first written in the record data are cached at their offset in the message.
                foreach (var name in cache?.Keys.Except(known!).ToList() ?? new List<string>())
                {
                    // These entries hold offsets inside the data buffer. Adding the current
                    // position plus two for the length field gives the message offset; for
                    // example, an SRV target at data offset 6 with the stream at 40 becomes 48.
                    cache![name] += (int)stream.Position + 2;
                }

                WriteUInt16(stream, (int)ms.Length);
                stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
            }
        }

        protected virtual void ReadInternal(Stream stream, Stream master)
        {
        }

        protected virtual void WriteInternal(Stream stream, Dictionary<string, int> cache)
        {
        }

        public override string ToString()
        { 
            return $"{Name} {Type} {Class} {TTL}";
        }

        protected virtual void FromString(string source)
        {
        }
    }
}
