// Stand-in for a STUN server: `dotnet run --project stubs/StunServer -- [port]` listens on
// 127.0.0.1 (port 3478 by default) until ENTER or Ctrl+C.
using System.Net;

var port = args.Length > 0 ? int.Parse(args[0]) : 3478;
using var server = new StunServer.StunServer(new IPEndPoint(IPAddress.Loopback, port));
Console.WriteLine($"STUN stand-in listening on udp:{server.EndPoint}");
if (Console.ReadLine() == null)
    Thread.Sleep(Timeout.Infinite);
