/*
 * Authenticates requests that carry an HTTP Basic Authorization header. The handler Base64- and
 * UTF-8-decodes the credentials, splits them at the first colon, and passes them in a
 * BasicAuthenticationContext to the injected IBasicAuthenticationService. If validation succeeds,
 * the ticket uses the context's principal, or a default principal holding a Name claim. A missing
 * or non-Basic header gives no result so other schemes can run, while malformed credentials give a
 * failure. Challenges answer 401 with a Basic realm header unless the response is suppressed for
 * marked requests.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using System.Text.Encodings.Web;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using System;
using System.Security.Claims;
using Microsoft.Net.Http.Headers;
using Platform.Logging;

namespace Platform.Asp.Authentication.Basic
{
    public class BasicAuthenticationHandler : AuthenticationHandler<BasicAuthenticationOptions>
    {
        private const string Basic = "Basic";

        /// <summary>
        /// Decides whether the decoded credentials are valid, and may also set the principal,
        /// properties or error message on the context.
        /// </summary>
        private readonly IBasicAuthenticationService Service;

        public BasicAuthenticationHandler (
            IBasicAuthenticationService service,
            IOptionsMonitor<BasicAuthenticationOptions> options,
            ILoggerFactory loggerFactory,
            UrlEncoder encoder,
            ISystemClock clock) : base (options, loggerFactory, encoder, clock)
        {
            Service = service;
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync ()
        {
            // Values are split on commas, so several schemes sent in one header are examined
            // separately.
            var headers = Request.Headers.GetCommaSeparatedValues (HeaderNames.Authorization);

            if (headers == null || headers.Length == 0) {
                Logger.Debug ("'Authorization' header is not present in the request.");
                return AuthenticateResult.NoResult ();
            }

            // Matching ignores case and needs a space after the scheme name, so "basic abc"
            // matches but "Basic" alone does not.
            var basic = headers.FirstOrDefault (s => s.StartsWith (Basic + " ", StringComparison.InvariantCultureIgnoreCase));

            if (string.IsNullOrEmpty (basic)) {
                Logger.Debug ("'Authorization' header is not in 'Basic' scheme in the request.");
                return AuthenticateResult.NoResult ();
            }

            string? encodedCredentials = basic.Substring ((Basic + " ").Length).Trim ();

            if (string.IsNullOrEmpty (encodedCredentials)) {
                return AuthenticateResult.Fail ("The credentials are not present for 'Basic' scheme.");
            }

            string? decodedCredentials;

            // Invalid Base64, or any other exception while decoding, becomes a failure result
            // instead of propagating.
            try {
                decodedCredentials = Encoding.UTF8.GetString (Convert.FromBase64String (encodedCredentials));
            } catch (Exception) {
                return AuthenticateResult.Fail ("The credentials can not be decoded in 'Basic' scheme.");
            }

            int delimiterIndex = decodedCredentials.IndexOf (":", StringComparison.OrdinalIgnoreCase);

            if (delimiterIndex < 0) {
                return AuthenticateResult.Fail ("The credentials delimiter is not present in 'Basic' scheme.");
            }

            // Only the first colon splits, so "user:pa:ss" gives username "user" and password
            // "pa:ss", and "user:" gives an empty password.
            string? username = decodedCredentials.Substring (0, delimiterIndex);
            string? password = decodedCredentials.Substring (delimiterIndex + 1);

            var context = new BasicAuthenticationContext (Context, Scheme, Options, username, password);

            if (!await Service.ValidateUserAsync (context)) {
                return AuthenticateResult.Fail (context.ErrorMessage);
            }

            // When the service left no principal, a minimal identity is issued under this scheme,
            // with the username as its only Name claim.
            if (context.Principal == null) {
                var identity = new ClaimsIdentity (new [] {
                    new Claim (ClaimTypes.Name, username)
                }, Scheme.Name);

                context.Principal = new ClaimsPrincipal (identity);
            }

            return AuthenticateResult.Success (new AuthenticationTicket (context.Principal, context.Properties, Scheme.Name));
        }

        protected override Task HandleChallengeAsync (AuthenticationProperties context)
        {
            Response.StatusCode = StatusCodes.Status401Unauthorized;

            // With suppression on, a request whose configured header matches exactly (by default
            // X-Requested-With: XMLHttpRequest) gets a bare 401 with no WWW-Authenticate header.
            if (Options.SuppressWwwAuthenticateHeader) {
                if (Request.Headers.TryGetValue (Options.HeaderName, out var header) && header == Options.HeaderValue) {
                    return Task.CompletedTask;
                }
            }

            // Nothing is added if another component already set a WWW-Authenticate value
            // containing "Basic"; otherwise the assignment replaces any existing value of that
            // header.
            if (!Response.Headers.Any (h => h.Key == HeaderNames.WWWAuthenticate && h.Value.Any (v => v.Contains (Basic)))) {
                Response.Headers[HeaderNames.WWWAuthenticate] = $"{Basic} realm=\"{Options.Realm}\"";
            }

            return Task.CompletedTask;
        }
    }
}
