/*
 * A whole DNS message: header fields, four record sections, and Tag and Protocol properties that
 * Read and Write never touch. Read decodes the 12-byte header, unpacks the flag word, then reads
 * exactly the counted questions and records in order from one stream, which also serves as the
 * master for compression pointers. Write emits the same layout and passes one name-offset cache
 * through every section, so later names can point back to earlier ones.
 */
using Platform.Dns.Enums;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Platform.Dns.Messages;

namespace Platform.Dns.Messages
{
    public class DnsMessage : DnsBase
    {
        public int Id { get; set; }
        public bool IsReponse { get; set; }
        public OperationCode Operation { get; set; }
        public bool AuthoritativeAnswer { get; set; }
        public bool Truncation { get; set; }
        public bool RecursionDesired { get; set; }
        public bool RecursionAvailable { get; set; }
        public bool Z { get; set; }
        public bool AnswerAuthenticated { get; set; }
        public bool Unacceptable { get; set; }
        public ResponseCode ResponseCode { get; set; }

        public List<DnsQuestion> Questions { get; set; }
        
        public List<DnsRecord> Answers { get; set; }
        
        public List<DnsRecord> Authorities { get; set; }
        
        public List<DnsRecord> Additionals { get; set; }

        public object Tag { get; set; }

        public DnsProtocol Protocol { get; set; }
        
        public static DnsMessage Read(Stream stream)
        {
            DnsMessage message = new DnsMessage();

            // The six header words come in fixed order: id, flags, then the question, answer,
            // authority and additional counts, 12 bytes in all.
            int id = (ushort)ReadUInt16(stream);
            int flags = ReadUInt16(stream);
            int questionCount = ReadUInt16(stream);
            int answerCount = ReadUInt16(stream);
            int authoritiveCount = ReadUInt16(stream);
            int additionalCount = ReadUInt16(stream);
            message.Id = id;
            // Flag bits from 15 down: response, four-bit opcode at 11-14, authoritative,
            // truncation, recursion desired, recursion available at 7, authenticated at 5,
            // unacceptable at 4, and the response code in bits 0-3. For example, 0x8400 is an
            // authoritative response to a standard query.
            message.IsReponse = ((flags >> 15) & 0x1) == 0x1;
            message.Operation = (OperationCode)((flags >> 11) & 0xF);
            message.AuthoritativeAnswer = ((flags >> 10) & 0x1) == 0x1;
            message.Truncation = ((flags >> 9) & 0x1) == 0x1;
            message.RecursionDesired = ((flags >> 8) & 0x1) == 0x1;
            message.RecursionAvailable = ((flags >> 7) & 0x1) == 0x1;
            message.AnswerAuthenticated = ((flags >> 5) & 0x1) == 0x1;
            message.Unacceptable = ((flags >> 4) & 0x1) == 0x1;
            message.ResponseCode = (ResponseCode)(flags & 0xF);

            // Sections must be read in this order because each starts where the previous one
            // ended; ToList forces the lazy Select to read now.
            message.Questions = Enumerable.Range(0, questionCount).Select(i => DnsQuestion.Read(stream)).ToList();
            message.Answers = Enumerable.Range(0, answerCount).Select(i => DnsRecord.Read(stream)).ToList();
            message.Authorities = Enumerable.Range(0, authoritiveCount).Select(i => DnsRecord.Read(stream)).ToList();
            message.Additionals = Enumerable.Range(0, additionalCount).Select(i => DnsRecord.Read(stream)).ToList();
            return message;
        }

        public override void Write(Stream stream, Dictionary<string, int> cache = null)
        {
            WriteUInt16(stream, Id);

            // Operation and ResponseCode are shifted in without a mask, so each must fit in four
            // bits or it spills into other flags.
            int flags = (((int)Operation << 11) | (int)ResponseCode);

            if (AuthoritativeAnswer)
            {
                flags |= (1 << 10);
            }

            if (Truncation)
            {
                flags |= (1 << 9);
            }

            if (RecursionDesired)
            {
                flags |= (1 << 8);
            }

            if (RecursionAvailable)
            {
                flags |= (1 << 7);
            }

            if (IsReponse)
            {
                flags |= (1 << 15);
            }

            WriteUInt16(stream, flags);

            // A null section list is written as a zero count and skipped below, so each count
            // matches what follows.
            int questionCount = Questions?.Count ?? 0;
            WriteUInt16(stream, questionCount);

            int answerCount = Answers?.Count ?? 0;
            WriteUInt16(stream, answerCount);

            int authorityCount = Authorities?.Count ?? 0;
            WriteUInt16(stream, authorityCount);

            int additionalCount = Additionals?.Count ?? 0;
            WriteUInt16(stream, additionalCount);

            // One cache is shared by all sections, so a name written in a question can be
            // compressed in later records.
            cache ??= new Dictionary<string, int>();

            if (Questions != null)
            {
                foreach (DnsQuestion question in Questions)
                {
                    question.Write(stream, cache);
                }
            }

            if (Answers != null)
            {
                foreach (DnsRecord answer in Answers)
                {
                    answer.Write(stream, cache);
                }
            }

            if (Authorities != null)
            {
                foreach (DnsRecord authority in Authorities)
                {
                    authority.Write(stream, cache);
                }
            }

            if (Additionals != null)
            {
                foreach (DnsRecord additional in Additionals)
                {
                    additional.Write(stream, cache);
                }
            }
        }
    }
}
