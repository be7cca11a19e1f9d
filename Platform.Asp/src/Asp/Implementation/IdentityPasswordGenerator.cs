/*
 * Generates passwords matching the current ASP.NET Core Identity password options by delegating to
 * another IPasswordGenerator. The options are read through IOptionsMonitor on every call, so
 * changes to the configured password policy take effect on the next call.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using Platform.Asp.Abstract;
using Platform.DependencyInjection;
using Platform.Services;

namespace Platform.Asp.Implementation {
    [Singleton(typeof(IIdentityPasswordGenerator))]
    public class IdentityPasswordGenerator : IIdentityPasswordGenerator, IPasswordGenerator {
        #region creation
        public IdentityPasswordGenerator(IPasswordGenerator passwordGenerator, IOptionsMonitor<IdentityOptions> options) {
            PasswordGenerator = passwordGenerator;
            Options         = options;
        }
        #endregion
        #region private
        private readonly IPasswordGenerator PasswordGenerator;
        private readonly IOptionsMonitor<IdentityOptions> Options;
        #endregion
        #region implementation
        public string Generate() {
            // Length ranges from RequiredLength to twice that value, so 8 gives 8 to 16. Each
            // required character class is passed as a count of 1 and any class that is not
            // required as 0. RequiredUniqueChars is passed through unchanged.
            return PasswordGenerator.Generate(Options.CurrentValue.Password.RequiredLength, Options.CurrentValue.Password.RequiredLength * 2, Options.CurrentValue.Password.RequireDigit != false ? 1 : 0, Options.CurrentValue.Password.RequireNonAlphanumeric != false ? 1 : 0, Options.CurrentValue.Password.RequireUppercase != false ? 1 : 0, Options.CurrentValue.Password.RequireLowercase != false ? 1 : 0, Options.CurrentValue.Password.RequiredUniqueChars);
        }
        /// <summary>
        /// Passes every argument straight through; the defaults ask for length 4 with a numeric
        /// count of 4 and every other class at 0.
        /// </summary>
        public string Generate(int minLength = 4, int maxLength = 4, int numeric = 4, int special = 0, int upper = 0, int lower = 0, int unique = 1) {
            return PasswordGenerator.Generate(minLength, maxLength, numeric, special, upper, lower, unique);
        }
        #endregion
    }
}
