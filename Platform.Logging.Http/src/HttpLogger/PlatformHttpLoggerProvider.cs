/*
 * Sends batches of log messages as one JSON array in an HTTP POST. The target URL is rebuilt on
 * each configuration change from the Http section's address and path, and send failures go to
 * SimpleLogger instead of being thrown.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Logging.HttpLogger
{
    /// <summary>
    /// Http logger provider
    /// </summary>
    [ProviderAlias("Http")]
    public class PlatformHttpLoggerProvider : PlatformBatchLoggerProvider<PlatformHttpLoggerOptions>
    {
        private string? _Url;
        private HttpClient _HttpClient;

        /// <summary>
        /// Creates an instance of PlatformHttpLoggerProvider
        /// </summary>
        public PlatformHttpLoggerProvider(IConfiguration configuration) : base(configuration, null, null)
        {
            _HttpClient = new HttpClient();
            // A POST that takes longer than 60 seconds is cancelled and ends in the catch below.
            _HttpClient.Timeout = TimeSpan.FromSeconds(60);
        }

        protected override string SectionName => "Http";
        protected override PlatformBatchLogger<PlatformHttpLoggerOptions> CreateLoggerImplementation(string categoryName) => new PlatformHttpLogger(this, categoryName);

        protected override void OnConfigurationChanged()
        {
            base.OnConfigurationChanged();
            var path = ProviderOptions?.Path ?? "/api/logging";
            var address = ProviderOptions?.Address ?? "";
            _Url = String.Join("/", address.Trim('/'), path.Trim('/'));
        }

        protected override async Task WriteMessagesAsync(IEnumerable<PlatformBatchLoggerMessage> messages, CancellationToken cancellationToken)
        {
            try
            {
                var content = JsonSerializer.Serialize(messages);
                var response = await _HttpClient.PostAsync(_Url, new StringContent(content, Encoding.UTF8, "application/json"), cancellationToken);
                // A non-success status throws here, so the catch below also handles failures that
                // the server reports, and the exception never reaches the caller.
                response.EnsureSuccessStatusCode();
            }
            catch (Exception e)
            {
                SimpleLogger.WriteLine(ConfigurationSection, "{0} Logger Failed to write messages: {1}",
                    SectionName, e.Message);
            }
        }
    }
}
