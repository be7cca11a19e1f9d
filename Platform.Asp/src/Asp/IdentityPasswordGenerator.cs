/*
 * Generates passwords from the current Identity password options by passing them to an injected
 * generator, and also forwards that generator's parameterised overload. It is registered as a
 * singleton for IIdentityPasswordGenerator.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using Platform.DependencyInjection;
using Platform.Services;

namespace Platform.Asp;

[Singleton(typeof(IIdentityPasswordGenerator))]
public class IdentityPasswordGenerator : IIdentityPasswordGenerator, IPasswordGenerator
{
    private readonly IPasswordGenerator PasswordGenerator;

    /// <summary>
    /// An options monitor is read on each call, so changes to the password options apply to later
    /// passwords.
    /// </summary>
    private readonly IOptionsMonitor<IdentityOptions> Options;

    public IdentityPasswordGenerator(IPasswordGenerator passwordGenerator, IOptionsMonitor<IdentityOptions> options)
    {
        PasswordGenerator = passwordGenerator;
        Options = options;
    }

    public string Generate()
    {
        // Length runs from RequiredLength up to twice it, and each required character class asks
        // for a count of 1, else 0; with RequiredLength 6 and digits required, minLength is 6,
        // maxLength 12 and numeric 1.
        return PasswordGenerator.Generate(
            minLength: Options.CurrentValue.Password.RequiredLength,
            maxLength: Options.CurrentValue.Password.RequiredLength * 2,
            numeric: Options.CurrentValue.Password.RequireDigit ? 1 : 0,
            special: Options.CurrentValue.Password.RequireNonAlphanumeric ? 1 : 0,
            upper: Options.CurrentValue.Password.RequireUppercase ? 1 : 0,
            lower: Options.CurrentValue.Password.RequireLowercase ? 1 : 0,
            unique: Options.CurrentValue.Password.RequiredUniqueChars);
    }

    /// <summary>
    /// A call with no arguments binds to the parameterless overload, so these defaults apply only
    /// when some argument is given.
    /// </summary>
    public string Generate(
        int minLength = 4,
        int maxLength = 4,
        int numeric = 4,
        int special = 0,
        int upper = 0,
        int lower = 0,
        int unique = 1)
    {
        return PasswordGenerator.Generate(
            minLength: minLength,
            maxLength: maxLength,
            numeric: numeric,
            special: special,
            upper: upper,
            lower: lower,
            unique: unique);
    }
}
