/*
 * Shared wire encoding for DNS messages: big-endian integers, length-prefixed UTF-8 strings, and
 * compressed domain names. Writers pass a name-to-offset dictionary, so a repeated name becomes a
 * two-byte pointer to its first copy. Readers take the current stream plus the whole-message
 * master stream, so such pointers can be followed.
 */
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace Platform.Dns.Messages
{
    public abstract class DnsBase
    {
        public abstract void Write(Stream stream, Dictionary<string, int> cache = null);

        protected static void WriteUInt16(Stream stream, int value)
        {
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)(value & 0xFF));
        }

        protected static void WriteUInt32(Stream stream, int value)
        {
            stream.WriteByte((byte)((value >> 24) & 0xFF));
            stream.WriteByte((byte)((value >> 16) & 0xFF));
            stream.WriteByte((byte)((value >> 8) & 0xFF));
            stream.WriteByte((byte)((value >> 0) & 0xFF));
        }

        protected static int ReadUInt16(Stream stream)
        {
            // The first byte is the high one, so the bytes 0x01 0xBB give 443.
            return ((stream.ReadByte() << 8) | stream.ReadByte());
        }
        
        protected static int ReadUInt32(Stream stream)
        {
            return (stream.ReadByte() << 24
                  | stream.ReadByte() << 16
                  | stream.ReadByte() << 8
                  | stream.ReadByte());
        }

        public static string ReadString(Stream stream)
        {
            // -1 at end of stream returns null, which is how TXT parsing knows its data is used
            // up. A zero length gives an empty string.
            int size = stream.ReadByte();
            if (size == -1)
            {
                return null;
            }

            if (size == 0)
            {
                return "";
            }

            byte[] buffer = new byte[size];
            stream.Read(buffer, 0, size);
            return Encoding.UTF8.GetString(buffer);
        }

        public static void WriteString(Stream stream, string text)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(text);
            // The length prefix is a single byte, so only the low eight bits of a longer
            // encoding's length are kept.
            stream.WriteByte((byte)buffer.Length);

            stream.Write(buffer);
        }

        public static string ReadDomainName(Stream stream, Stream master)
        {
            return ReadDomainName(stream, master, new HashSet<int>());
        }

        private static string ReadDomainName(Stream stream, Stream master, HashSet<int> visitedOffsets)
        {
            StringBuilder builder = new StringBuilder();
            for (;;)
            {
                int size = stream.ReadByte();
                if (size == 0)
                {
                    return builder.ToString();
                }

                if (builder.Length > 0)
                {
                    builder.Append('.');
                }

                // With the top two bits set, the byte starts a pointer: its other 6 bits and the
                // next byte form an offset into the master. For example, 0xC0 0x0C points to
                // offset 12, just past the header.
                if ((size & 0xC0) == 0xC0)
                {
                    int offset = ((size & ~0xC0) << 8) | stream.ReadByte();

                    // Each target may be visited once per name, so a pointer chain that comes back
                    // to an earlier offset throws instead of recursing forever.
                    if (!visitedOffsets.Add(offset))
                    {
                        throw new InvalidDataException("Domain name compression pointers form a loop");
                    }
                    
                    // The master position is restored after the jump, so reading resumes after the
                    // two pointer bytes. A pointer always ends the name.
                    long position = master.Position;
                    master.Position = offset;

                    builder.Append(ReadDomainName(master, master, visitedOffsets));

                    master.Position = position;
                    return builder.ToString();
                }
                else
                {
                    byte[] buffer = new byte[size];
                    stream.Read(buffer, 0, size);
                    builder.Append(Encoding.UTF8.GetString(buffer));
                }
            }
        }

        public static void WriteDomainName(Stream stream, string name, Dictionary<string, int> cache)
        {
            if (cache != null)
            {
                if (cache.TryGetValue(name, out int offset))
                {
                    WriteUInt16(stream, (ushort)(offset | 0xC000));
                    return;
                }

                // The offset comes from stream.Position, so it is a message offset only when the
                // stream starts at the message's first byte. Only whole names are cached, not
                // their suffixes.
                cache[name] = (int)stream.Position;
            }

            // An empty or root name writes only the terminating zero byte.
            if (name.TrimEnd('.').Length > 0)
            foreach (string label in name.TrimEnd('.').Split('.'))
            {
                byte[] buffer = Encoding.UTF8.GetBytes(label);
                stream.WriteByte((byte)buffer.Length);
                stream.Write(buffer);
            }

            stream.WriteByte(0);
        }
    }
}
