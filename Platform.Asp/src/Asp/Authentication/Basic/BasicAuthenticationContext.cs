/*
 * Carries the username and password from one Basic authentication attempt, plus an error message
 * that defaults to "Authentication Failed" and can be set.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;

namespace Platform.Asp.Authentication.Basic
{
    public class BasicAuthenticationContext : PrincipalContext<BasicAuthenticationOptions>
    {
        public string ErrorMessage { get; set; } = "Authentication Failed";

        /// <summary>
        /// Passes a null principal to the base context, so no principal is set until validation
        /// code assigns one.
        /// </summary>
        public BasicAuthenticationContext(HttpContext context, AuthenticationScheme scheme, BasicAuthenticationOptions options, string username, string password) : base(context, scheme, options, null)
        {
            Username = username;
            Password = password;
        }

        public string Username { get; }
        public string Password { get; }
    }
}
