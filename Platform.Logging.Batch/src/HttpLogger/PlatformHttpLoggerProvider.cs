/*
 * Posts each batch as a single JSON array to a configured URL and tags every entry with a server
 * name and the process id captured at construction. OnConfigurationChanged picks the URL, which
 * defaults to a localhost endpoint, and the server name, which defaults to the machine name.
 * Network errors, timeouts and non-success status codes are reported through SimpleFileLogger and
 * are not rethrown.
 */
using Microsoft.Extensions.Logging;
using System;
using Microsoft.Extensions.Configuration;
using System.Net.Http;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.EnumerableExtensions;
using System.Linq;
using System.Text.Json;
using System.Text;
using System.Threading.Tasks;

namespace Platform.Logging.HttpLogger
{
  [ProviderAlias("Http")]
  public class PlatformHttpLoggerProvider : PlatformBatchLoggerProvider<PlatformHttpLoggerOptions>
  {
    private string _Url;
    private string _ServerName;
    private int _ProcessId;

    private HttpClient _HttpClient;

    public PlatformHttpLoggerProvider(IConfiguration configuration, PlatformBatchLoggerFlushService flushService) : base(configuration, flushService)
    {
      _ProcessId = Process.GetCurrentProcess().Id;

      // One client serves every post; a request that runs past 60 seconds fails with a timeout and
      // is reported like any other error.
      _HttpClient = new HttpClient();
      _HttpClient.Timeout = TimeSpan.FromSeconds(60);
    }

    protected override string SectionName => "Http";

    internal override PlatformBatchLogger<PlatformHttpLoggerOptions> CreateLoggerImplementation(string categoryName)
    {
      return new PlatformHttpLogger(this, categoryName);
    }

    protected override void OnConfigurationChanged()
    {
      base.OnConfigurationChanged();

      _Url = ProviderOptions.Url ?? "http://localhost:8888/Log/Append";
      _ServerName = ProviderOptions.ServerName ?? Environment.MachineName;
    }

    protected override async Task WriteMessagesAsync(IEnumerable<PlatformBatchLoggerMessage> messages)
    {
      try
      {
        // Ids are sent as strings, and the exception as its full ToString text, or null when
        // absent. System.Text.Json writes LogLevel as its number by default.
        var content = JsonSerializer.Serialize(
          messages.Select(message => new
          {
            message.Timestamp,
            Servername = _ServerName,
            ProcessId = _ProcessId.ToString(),
            ThreadId = message.ThreadId.ToString(),
            message.Category,
            message.LogLevel,
            EventId = message.EventId.Id.ToString(),
            EventName = message.EventId.Name,
            Exception = message.Exception?.ToString(),
            message.Message
          }).ToList()
        );

        var request = new StringContent(content, Encoding.UTF8, "application/json");
        var response = await _HttpClient.PostAsync(_Url, request);
        response.EnsureSuccessStatusCode();
      }
      catch (Exception e)
      {
        SimpleFileLogger.WriteLine(ConfigurationSection, "{0} Logger Failed to write messages: {1}", SectionName, e.Message);
      }
    }
  }
}
