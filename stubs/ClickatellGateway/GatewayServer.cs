// Stand-in for the Clickatell SMS HTTP API (an outside service that can't be had here): a loopback
// HTTP server that takes the HTTP GET send request (query user, password, api_id, to, text), keeps
// each message and answers in the gateway's plain-text form: "ID: <message id>", or "ERR: ..." when
// a parameter is missing.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ClickatellGateway;

/// <summary>A send request as the gateway received it.</summary>
public record SmsMessage(string Id, string User, string Password, string ApiId, string To, string Text);

public sealed class GatewayServer : IDisposable
{
    private static readonly string[] Required = ["user", "password", "api_id", "to", "text"];
    private readonly HttpListener Listener = new();
    private readonly List<SmsMessage> Messages = new();

    /// <summary>Listens on http://127.0.0.1:port/ (0 takes a free port).</summary>
    public GatewayServer(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        Listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        Listener.Start();
        _ = ServeAsync();
    }

    public int Port { get; }

    /// <summary>The send address the service's WebAddress setting names.</summary>
    public string WebAddress => $"http://127.0.0.1:{Port}/http/sendmsg";

    public event Action<SmsMessage>? Received;

    public IReadOnlyList<SmsMessage> ReceivedMessages
    {
        get
        {
            lock (Messages)
                return Messages.ToList();
        }
    }

    private async Task ServeAsync()
    {
        while (Listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await Listener.GetContextAsync();
            }
            catch (Exception) when (!Listener.IsListening)
            {
                return;
            }
            var query = context.Request.QueryString;
            string answer;
            if (context.Request.HttpMethod != "GET" || context.Request.Url?.AbsolutePath != "/http/sendmsg")
            {
                context.Response.StatusCode = 404;
                answer = "ERR: 404, Not found";
            }
            else if (Required.FirstOrDefault(name => string.IsNullOrEmpty(query[name])) is string missing)
                answer = $"ERR: 101, Missing parameter {missing}";
            else
            {
                var message = new SmsMessage(Guid.NewGuid().ToString("N"), query["user"]!, query["password"]!,
                    query["api_id"]!, query["to"]!, query["text"]!);
                lock (Messages)
                    Messages.Add(message);
                Received?.Invoke(message);
                answer = "ID: " + message.Id;
            }
            var body = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = "text/plain";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => Listener.Close();
}
