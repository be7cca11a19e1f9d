/*
 * Service record: priority, weight and port as 16-bit values, then the target host name.
 */
using System.Collections.Generic;
using System.IO;

namespace Platform.Dns.Messages
{
    public class DnsRecordSRV : DnsRecord
    {
        public int Priority { get; set; }

        public int Weight { get; set; }

        public int Port { get; set; }

        public string Target { get; set; }

        protected override void ReadInternal(Stream stream, Stream master)
        {
            Priority = ReadUInt16(stream);
            Weight = ReadUInt16(stream);
            Port = ReadUInt16(stream);
            // The target may be compressed, so the master stream is needed to follow pointers.
            Target = ReadDomainName(stream, master);
        }

        protected override void WriteInternal(Stream stream, Dictionary<string, int> cache)
        {
            WriteUInt16(stream, Priority);
            WriteUInt16(stream, Weight);
            WriteUInt16(stream, Port);
            WriteDomainName(stream, Target, cache);
        }

        protected override void FromString(string source)
        {
            // The text form is "priority weight port target", for example "10 5 8080 host.local";
            // fewer than four parts throws.
            string[] parts = source.Split(' ');

            Priority = int.Parse(parts[0]);
            Weight = int.Parse(parts[1]);
            Port = int.Parse(parts[2]);
            Target = parts[3];
        }

        public override string ToString()
        {
            // The output matches the layout Parse reads, so a record's string can be parsed back.
            return $"{base.ToString()} {Priority} {Weight} {Port} {Target}";
        }
    }
}
