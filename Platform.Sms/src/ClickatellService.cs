/*
 * Sends an SMS by issuing an HTTP GET to the configured web address, with credentials, recipient
 * and text as query parameters. Settings are copied into fields at construction and again on each
 * change the options monitor reports, so every send uses the latest values.
 */
using System.Net.Http;
using Platform.Http;
using Platform.Http.Net;
using Platform.DependencyInjection;
using Platform.Uri;
using Microsoft.Extensions.Options;
using System.Threading.Tasks;

namespace Platform.Sms
{
    [Singleton(typeof(ISmsService))]
    public class ClickatellService : ISmsService
    {
        private string _WebAddress;
        private string _Username;
        private string _Password;
        private string _ClientID;
        private string _ApiID;

        public ClickatellService(IOptionsMonitor<ClickatellSettings> settings)
        {
            settings.OnChange(OnSettingsChanged);
            // OnChange fires only on later changes, so the current value is applied once here by
            // hand.
            OnSettingsChanged(settings.CurrentValue, null);
        }

        private void OnSettingsChanged(ClickatellSettings settings, string name)
        {
            _WebAddress = settings.WebAddress;
            _Username = settings.Username;
            _Password = settings.Password;
            _ClientID = settings.ClientID;
            _ApiID = settings.ApiID;
        }

        public async Task SendMessage(string number, string message)
        {
            var url = (NetUri)_WebAddress;
            // A new query object is assigned, so only the parameters set below are sent.
            url.Query = new NetUriQuery();
            url.Query["user"] = _Username;
            url.Query["password"] = _Password;
            url.Query["api_id"] = _ApiID;
            url.Query["to"] = number;
            url.Query["text"] = message;
            var httpClient = new HttpClient();
            var response = await httpClient.GetAsync(url.ToString());
            // The body is read first; a non-success status then makes the send throw.
            await response.Content.ReadAsStringAsync();
            response.EnsureSuccessStatusCode();
        }
    }
}
