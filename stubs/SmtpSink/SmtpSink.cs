// Stand-in for an SMTP server (none runs on this machine): a loopback SMTP sink that takes what an
// SMTP client sends (EHLO/HELO, MAIL, RCPT, DATA, RSET, NOOP, QUIT) and keeps each message it
// receives, without delivering it anywhere.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SmtpSink;

/// <summary>A message as the sink received it: the envelope and the raw DATA text.</summary>
public record SmtpMessage(string From, IReadOnlyList<string> To, string Data);

public sealed class SmtpServer : IDisposable
{
    private readonly TcpListener Listener;
    private readonly List<SmtpMessage> Messages = new();

    public SmtpServer(IPEndPoint endPoint)
    {
        Listener = new TcpListener(endPoint);
        Listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)Listener.LocalEndpoint).Port;

    /// <summary>Raised for each message once its DATA ends.</summary>
    public event Action<SmtpMessage>? Received;

    public IReadOnlyList<SmtpMessage> ReceivedMessages
    {
        get
        {
            lock (Messages)
                return Messages.ToList();
        }
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await Listener.AcceptTcpClientAsync();
            }
            catch (Exception) when (!Listener.Server.IsBound)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            _ = SessionAsync(client);
        }
    }

    private async Task SessionAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.UTF8);
        var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
        string? from = null;
        var to = new List<string>();
        try
        {
            await writer.WriteLineAsync("220 localhost SMTP sink ready");
            while (await reader.ReadLineAsync() is string line)
            {
                var verb = line.Split(' ', 2)[0].ToUpperInvariant();
                switch (verb)
                {
                    case "EHLO":
                        await writer.WriteLineAsync("250-localhost");
                        await writer.WriteLineAsync("250 8BITMIME");
                        break;
                    case "HELO":
                        await writer.WriteLineAsync("250 localhost");
                        break;
                    case "MAIL":
                        from = Address(line);
                        to.Clear();
                        await writer.WriteLineAsync("250 OK");
                        break;
                    // Unlike an RFC 5321 server, which answers RCPT before any MAIL with 503, the
                    // sink takes recipients in any order and any number, and clears them only on
                    // MAIL or RSET.
                    case "RCPT":
                        to.Add(Address(line));
                        await writer.WriteLineAsync("250 OK");
                        break;
                    // The sink accepts DATA with no MAIL or RCPT before it, where RFC 5321 servers
                    // refuse with 503 or 554. In that case the stored message has an empty sender
                    // and possibly no recipients.
                    case "DATA":
                        await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                        var data = new StringBuilder();
                        while (await reader.ReadLineAsync() is string dataLine && dataLine != ".")
                            data.Append(dataLine.StartsWith("..") ? dataLine[1..] : dataLine).Append("\r\n");
                        var message = new SmtpMessage(from ?? "", to.ToList(), data.ToString());
                        lock (Messages)
                            Messages.Add(message);
                        Received?.Invoke(message);
                        await writer.WriteLineAsync("250 OK queued");
                        break;
                    case "RSET":
                        from = null;
                        to.Clear();
                        await writer.WriteLineAsync("250 OK");
                        break;
                    case "NOOP":
                        await writer.WriteLineAsync("250 OK");
                        break;
                    case "QUIT":
                        await writer.WriteLineAsync("221 Bye");
                        return;
                    default:
                        await writer.WriteLineAsync("502 Command not implemented");
                        break;
                }
            }
        }
        catch (IOException)
        {
        }
    }

    // "MAIL FROM:<a@b> SIZE=1" → "a@b"
    private static string Address(string line)
    {
        var start = line.IndexOf('<');
        var end = line.IndexOf('>', start + 1);
        return start >= 0 && end > start ? line[(start + 1)..end] : line[(line.IndexOf(':') + 1)..].Trim();
    }

    public void Dispose() => Listener.Stop();
}
