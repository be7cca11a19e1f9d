/*
 * Round-trips DNS messages through GetMessageBytes and DnsMessage.Read, covering name compression,
 * the root name, refusal of looping compression pointers, and the text form of each record type.
 * Records are compared by their ToString lines, so parsing and printing must agree with the wire
 * reader.
 */
using Platform.Dns;
using Platform.Dns.Enums;
using Platform.Dns.Messages;

namespace Dns.Tests;

public class WireFormatTests
{
    [Fact]
    public void Message_CompressesRepeatedNames_AndReadsThemBack()
    {
        // Names repeat across the question, the PTR target, the SRV owner and the additional A
        // record, so the writer has names to compress.
        var message = new DnsMessage
        {
            Id = 7,
            IsReponse = true,
            Questions = [new DnsQuestion { Name = "_http._tcp.local", Type = DnsRecordType.PTR, Class = DnsRecordClass.IN }],
            Answers =
            [
                DnsRecord.Parse("_http._tcp.local PTR IN 120 web._http._tcp.local"),
                DnsRecord.Parse("web._http._tcp.local SRV IN 120 0 0 5000 backend.local")
            ],
            Additionals = [DnsRecord.Parse("backend.local A IN 120 127.0.0.1")]
        };

        var bytes = message.GetMessageBytes();
        var read = DnsMessage.Read(new MemoryStream(bytes));

        // The first answer's name points back at the question's name, right after the 12-byte header.
        Assert.Equal(new byte[] { 0xC0, 12 }, bytes[(12 + 18 + 4)..(12 + 18 + 6)]);
        Assert.Equal(message.Questions[0].Name, Assert.Single(read.Questions).Name);
        Assert.Equal(message.Answers.Select(a => a.ToString()), read.Answers.Select(a => a.ToString()));
        Assert.Equal(message.Additionals.Select(a => a.ToString()), read.Additionals.Select(a => a.ToString()));
    }

    [Fact]
    public void Message_WithTheRootName_KeepsTheRecordsAfterIt()
    {
        // The root name "." reads back as "", and the record after it must still be found at the
        // right offset.
        var message = new DnsMessage
        {
            Questions = [new DnsQuestion { Name = ".", Type = DnsRecordType.A, Class = DnsRecordClass.IN }],
            Answers = [DnsRecord.Parse("backend A IN 120 127.0.0.1")]
        };

        var read = DnsMessage.Read(new MemoryStream(message.GetMessageBytes()));

        Assert.Equal("", Assert.Single(read.Questions).Name);
        Assert.Equal("backend A IN 120 127.0.0.1", Assert.Single(read.Answers).ToString());
    }

    [Fact]
    public void Read_RefusesCompressionPointersThatLoop()
    {
        // One question whose name is a pointer to itself (offset 12).
        byte[] bytes = [0, 1, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0xC0, 12, 0, 1, 0, 1];

        // Read must fail with InvalidDataException instead of following the pointer forever.
        Assert.Throws<InvalidDataException>(() => DnsMessage.Read(new MemoryStream(bytes)));
    }

    [Theory]
    [InlineData("backend A IN 120 127.0.0.1", typeof(DnsRecordA))]
    [InlineData("backend AAAA IN 120 ::1", typeof(DnsRecordAAAA))]
    [InlineData("web PTR IN 120 web._http._tcp.local", typeof(DnsRecordPTR))]
    [InlineData("_http._tcp SRV IN 120 1 5 5000 backend.local", typeof(DnsRecordSRV))]
    [InlineData("_http._tcp TXT IN 120 \"scheme=http\" \"path=/a b\"", typeof(DnsRecordTXT))]
    public void RecordLine_ParsesToItsType_AndWritesTheSameLineAndWireRecord(string line, Type type)
    {
        var record = DnsRecord.Parse(line);
        var message = new DnsMessage { Answers = [record] };
        var read = Assert.Single(DnsMessage.Read(new MemoryStream(message.GetMessageBytes())).Answers);

        Assert.IsType(type, record);
        Assert.Equal(line, record.ToString());
        Assert.IsType(type, read);
        Assert.Equal(line, read.ToString());
    }
}
