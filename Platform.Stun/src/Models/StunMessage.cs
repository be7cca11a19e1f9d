/*
 * Encodes and decodes STUN messages. ToBytes writes the set attributes into a separate body first
 * so its length can go into the header, then writes type, length, transaction id and body. Read
 * does the reverse, taking attributes while at least 4 bytes of the declared length remain.
 * Integers are big-endian 16-bit values handled one byte at a time.
 */
using System.Net;
using System.Text;
using Platform.Stun.Enums;

namespace Platform.Stun.Models
{
    /// <summary>
    /// A STUN message (RFC 3489): a 20-byte header (type, length, transaction id) followed by
    /// type-length-value attributes.
    /// </summary>
    public class StunMessage
    {
        private const int MappedAddressAttribute = 0x0001;
        private const int ChangeRequestAttribute = 0x0003;
        private const int ChangedAddressAttribute = 0x0005;
        private const int ErrorCodeAttribute = 0x0009;

        /// <summary>
        /// A binding request.
        /// </summary>
        public StunMessage()
        {
            Type = MessageType.BindingRequest;
            TransactionID = Guid.NewGuid();
        }

        /// <summary>
        /// A binding request asking the server to answer from its other address (changed IP and port).
        /// </summary>
        public StunMessage(IPEndPoint? changedAddress) : this(true, true)
        {
            ChangedAddress = changedAddress;
        }

        public StunMessage(bool changeIP, bool changePort) : this()
        {
            ChangeRequest = new ChangeRequest(changeIP, changePort);
        }

        public MessageType Type { get; set; }

        /// <summary>
        /// The 16-byte transaction id that pairs a response with its request.
        /// </summary>
        public Guid TransactionID { get; set; }

        public IPEndPoint? MappedAddress { get; set; }

        public IPEndPoint? ChangedAddress { get; set; }

        public ChangeRequest? ChangeRequest { get; set; }

        public ErrorCode? ErrorCode { get; set; }

        public byte[] ToBytes()
        {
            using var body = new MemoryStream();
            if (ChangeRequest != null)
            {
                // The value is 4 bytes with the flags in the last byte: ChangeIP sets 0x04 and
                // ChangePort sets 0x02, so both together give 0x06.
                WriteAttribute(body, ChangeRequestAttribute, [0, 0, 0, (byte)((ChangeRequest.ChangeIP ? 0x04 : 0) | (ChangeRequest.ChangePort ? 0x02 : 0))]);
            }
            if (MappedAddress != null)
            {
                WriteAttribute(body, MappedAddressAttribute, GetAddressBytes(MappedAddress));
            }
            if (ChangedAddress != null)
            {
                WriteAttribute(body, ChangedAddressAttribute, GetAddressBytes(ChangedAddress));
            }

            using var message = new MemoryStream();
            WriteUInt16(message, (int)Type);
            // The length counts only the attributes, not the 20-byte header.
            WriteUInt16(message, (int)body.Length);
            // Read rebuilds the id with new Guid from these same 16 bytes, so the id round-trips.
            message.Write(TransactionID.ToByteArray());
            body.WriteTo(message);
            return message.ToArray();
        }

        public static StunMessage Read(Stream stream)
        {
            var message = new StunMessage { Type = (MessageType)ReadUInt16(stream) };
            var length = ReadUInt16(stream);
            message.TransactionID = new Guid(ReadBytes(stream, 16));

            // For example, a length of 12 holding one 8-byte address attribute drops to 12 - (4 +
            // 8) = 0, which ends the loop. Attributes of unknown types are read and skipped.
            while (length >= 4)
            {
                var type = ReadUInt16(stream);
                var size = ReadUInt16(stream);
                var value = ReadBytes(stream, size);
                length -= 4 + size;

                switch (type)
                {
                    case MappedAddressAttribute:
                        message.MappedAddress = ReadAddress(value);
                        break;
                    case ChangedAddressAttribute:
                        message.ChangedAddress = ReadAddress(value);
                        break;
                    case ChangeRequestAttribute:
                        message.ChangeRequest = new ChangeRequest((value[3] & 0x04) != 0, (value[3] & 0x02) != 0);
                        break;
                    case ErrorCodeAttribute:
                        // The class is in the low 3 bits of byte 2, times 100, plus byte 3: class
                        // 4 and number 1 give 401. The reason text follows as UTF-8.
                        message.ErrorCode = new ErrorCode((value[2] & 0x07) * 100 + value[3], Encoding.UTF8.GetString(value, 4, value.Length - 4));
                        break;
                }
            }

            return message;
        }

        private static byte[] GetAddressBytes(IPEndPoint endPoint)
        {
            var address = endPoint.Address.GetAddressBytes();
            var family = address.Length == 4 ? IPFamily.IPv4 : IPFamily.IPv6;
            return [0, (byte)family, (byte)(endPoint.Port >> 8), (byte)endPoint.Port, .. address];
        }

        private static IPEndPoint ReadAddress(byte[] value)
        {
            // Any family other than IPv4 is read as 16 address bytes.
            var size = (IPFamily)value[1] == IPFamily.IPv4 ? 4 : 16;
            return new IPEndPoint(new IPAddress(value.AsSpan(4, size)), (value[2] << 8) | value[3]);
        }

        private static void WriteAttribute(Stream stream, int type, byte[] value)
        {
            WriteUInt16(stream, type);
            WriteUInt16(stream, value.Length);
            stream.Write(value);
        }

        private static void WriteUInt16(Stream stream, int value)
        {
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)value);
        }

        /// <summary>
        /// The high byte is read first, because C# evaluates the left operand before the right.
        /// </summary>
        private static int ReadUInt16(Stream stream) => (ReadBytes(stream, 1)[0] << 8) | ReadBytes(stream, 1)[0];

        private static byte[] ReadBytes(Stream stream, int count)
        {
            var buffer = new byte[count];
            // ReadExactly throws EndOfStreamException when the stream ends early, so a truncated
            // message fails rather than returning partial data.
            stream.ReadExactly(buffer);
            return buffer;
        }
    }
}
