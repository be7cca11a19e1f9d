/*
 * Settings for the Basic scheme: the realm sent in challenges, and the request header and value
 * that can suppress the WWW-Authenticate challenge.
 */
using Microsoft.AspNetCore.Authentication;

namespace Platform.Asp.Authentication.Basic
{
    public class BasicAuthenticationOptions : AuthenticationSchemeOptions
    {
        public BasicAuthenticationOptions ()
        {
            Realm = "Basic Realm";
        }

        public string Realm { get; set; }

        public bool SuppressWwwAuthenticateHeader { get; set; } = false;
        public string HeaderName { get; set; } = "X-Requested-With";
        public string HeaderValue { get; set; } = "XMLHttpRequest";
    }
}
