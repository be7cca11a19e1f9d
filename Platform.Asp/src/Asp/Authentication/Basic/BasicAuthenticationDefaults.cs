using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;

namespace Platform.Asp.Authentication.Basic
{
    /// <summary>
    /// Scheme name used by the AddBasic overloads that take no scheme argument.
    /// </summary>
    public class BasicAuthenticationDefaults
    {
        /// <summary>
        ///     Default value for authentication scheme name.
        /// </summary>
        public const string AuthenticationScheme = "Basic";
    }
}
