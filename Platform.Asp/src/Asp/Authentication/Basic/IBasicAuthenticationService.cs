/*
 * The contract the Basic handler awaits to accept or reject the credentials held in a context.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Asp.Authentication.Basic
{
    public interface IBasicAuthenticationService
    {
        Task<bool> ValidateUserAsync (BasicAuthenticationContext context, CancellationToken cancellationToken = default);
    }
}
