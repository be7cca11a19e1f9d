/*
 * Checks the password generator, resolved once through its interface and once as its concrete
 * class, and the access-code generator with and without a TokenGenerator section. Output is
 * random, so the password checks repeat many times and the token check looks at twenty tokens at
 * once.
 */
using Microsoft.Extensions.DependencyInjection;
using Platform.Services;

namespace Services.Tests;

public class GeneratorTests
{
    /// <summary>
    /// These are the characters the assertions count as special.
    /// </summary>
    private const string Special = "*$-+?_&=!%{}/";

    // PasswordGeneratorService is registered as itself ([Singleton] without a service type).
    public static TheoryData<string> Generators => new() { nameof(IPasswordGenerator), nameof(PasswordGeneratorService) };

    /// <summary>
    /// Both resolutions are wrapped in the same seven-int delegate, so one theory body runs against
    /// each. In the calls below, the arguments line up with the asserts as minimum and maximum
    /// length, then minimum counts of digits, specials, capitals and small letters, then a count of
    /// unique characters.
    /// </summary>
    private static Func<int, int, int, int, int, int, int, string> Generator(IServiceProvider provider, string name)
        => name == nameof(IPasswordGenerator)
            ? provider.GetRequiredService<IPasswordGenerator>().Generate
            : provider.GetRequiredService<PasswordGeneratorService>().Generate;

    [Theory]
    [MemberData(nameof(Generators))]
    public void Password_MeetsLengthAndCharacterMinimums(string name)
    {
        using var provider = ServicesProvider.Create();
        var generate = Generator(provider, name);

        // Each password is random, so fifty runs make it far less likely that a missing minimum
        // goes unnoticed.
        for (var i = 0; i < 50; i++)
        {
            var password = generate(8, 10, 2, 1, 1, 1, 1);

            Assert.InRange(password.Length, 8, 10);
            Assert.True(password.Count(char.IsDigit) >= 2, password);
            Assert.True(password.Count(Special.Contains) >= 1, password);
            Assert.True(password.Count(char.IsUpper) >= 1, password);
            Assert.True(password.Count(char.IsLower) >= 1, password);
        }
    }

    [Theory]
    [MemberData(nameof(Generators))]
    public void Password_UniqueCharacters_AreNotRepeated_AndImpossibleRulesThrow(string name)
    {
        using var provider = ServicesProvider.Create();
        var generate = Generator(provider, name);

        // Eight digits exist, so eight unique digits always fit and a ninth never does.
        for (var i = 0; i < 20; i++)
            Assert.Equal(8, generate(8, 8, 8, 0, 0, 0, 8).Distinct().Count());
        Assert.Throws<ApplicationException>(() => generate(9, 9, 9, 0, 0, 0, 9));
    }

    [Fact]
    public void AccessCode_TakesLengthAndCharactersFromTheTokenGeneratorSection()
    {
        using var provider = ServicesProvider.Create(new() { ["TokenGenerator:Length"] = "8", ["TokenGenerator:Characters"] = "AB" });
        var generator = provider.GetRequiredService<IAccessCodeGeneratorService>();

        var tokens = Enumerable.Range(0, 20).Select(_ => generator.GenerateToken()).ToArray();

        Assert.All(tokens, t => Assert.Matches("^[AB]{8}$", t));
        // Across twenty tokens both A and B must appear, so the whole configured set is used and
        // not just its first character.
        Assert.Equal(new HashSet<char> { 'A', 'B' }, string.Concat(tokens).ToHashSet());
        Assert.Matches("^[AB]{3}$", generator.GenerateToken(3));
        // A null length falls back to the configured 8, while the given "X" replaces the
        // configured characters.
        Assert.Equal("XXXXXXXX", generator.GenerateToken(null, "X"));
    }

    [Fact]
    public void AccessCode_DefaultsToSixCapitals()
    {
        using var provider = ServicesProvider.Create();

        Assert.Matches("^[A-Z]{6}$", provider.GetRequiredService<IAccessCodeGeneratorService>().GenerateToken());
    }
}
