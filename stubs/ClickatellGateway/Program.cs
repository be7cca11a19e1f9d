// Stand-in for the Clickatell SMS HTTP API (an outside service that can't be had here): runs the
// gateway on 127.0.0.1 and prints each message it receives.
// Usage: dotnet run --project stubs/ClickatellGateway -- [port] (default 5025).
using ClickatellGateway;

using var server = new GatewayServer(args.Length > 0 ? int.Parse(args[0]) : 5025);
server.Received += message => Console.WriteLine($"SMS {message.Id} to {message.To}: {message.Text}");
Console.WriteLine($"SMS gateway listening on {server.WebAddress}");
await Task.Delay(Timeout.Infinite);
