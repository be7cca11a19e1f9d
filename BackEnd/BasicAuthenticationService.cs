using Platform.Asp.Authentication.Basic;

namespace BackEnd;

/// <summary>
/// Sign-in stand-in for basic authentication (the program has no user store): admits the one user
/// that Authentication:Basic:Username and Authentication:Basic:Password name.
/// </summary>
public class BasicAuthenticationService(IConfiguration configuration) : IBasicAuthenticationService
{
    public Task<bool> ValidateUserAsync(BasicAuthenticationContext context, CancellationToken cancellationToken = default)
    {
        var section = configuration.GetSection("Authentication:Basic");
        return Task.FromResult(!string.IsNullOrEmpty(section["Username"])
            && context.Username == section["Username"] && context.Password == section["Password"]);
    }
}
