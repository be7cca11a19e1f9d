// Stand-in for an SMTP server (none runs on this machine): runs the SMTP sink on 127.0.0.1 and
// prints each message it receives. Usage: dotnet run --project stubs/SmtpSink -- [port] (default 2525).
using System.Net;
using SmtpSink;

var port = args.Length > 0 ? int.Parse(args[0]) : 2525;
using var server = new SmtpServer(new IPEndPoint(IPAddress.Loopback, port));
server.Received += message =>
    Console.WriteLine($"Message from {message.From} to {string.Join(", ", message.To)}:\n{message.Data}");
Console.WriteLine($"SMTP sink listening on 127.0.0.1:{server.Port}");
await Task.Delay(Timeout.Infinite);
