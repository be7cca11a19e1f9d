/*
 * Exercises the variable replacement service from Module.ConfigureServices. Braced placeholders
 * resolve from context values, then context services, then injected services. Options after @ or
 * in parentheses control case, slicing, typed formatting, rounding, extraction and joining.
 * Unresolved, unterminated, empty and escaped placeholders stay as text. The last test turns a
 * template into a regex.
 */
using Microsoft.Extensions.DependencyInjection;
using Platform.Variables;
using Platform.Variables.Models;
using Platform.Variables.TokenParsers;

namespace Variables.Tests;

public class VariableReplacementTests
{
    /// <summary>
    /// Answers only its own name with the given value and null for any other, so a test can tell
    /// which source supplied a placeholder.
    /// </summary>
    private sealed class Resolver(string name, object value) : IVariableResolvingService
    {
        public Task<object> ResolveValueAsync(string n, Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken)
            => Task.FromResult(n == name ? value : null!);
    }

    private static ServiceProvider Build(Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection().AddLogging();
        Module.ConfigureServices(services);
        configure?.Invoke(services);
        return services.BuildServiceProvider();
    }

    private static Task<string?> ReplaceAsync(string source, params (string Key, object Value)[] values)
    {
        var context = new VariablesContext();
        foreach (var (key, value) in values)
            context[key] = value;
        return Build().GetRequiredService<IVariableReplacementService>().ReplaceAsync(source, context, default);
    }

    [Fact]
    public async Task Replace_ContextValueThenContextServiceThenInjectedService()
    {
        using var provider = Build(s => s.AddSingleton<IVariableResolvingService>(new Resolver("c", "injected")));
        var service = provider.GetRequiredService<IVariableReplacementService>();
        // a comes from the context values ahead of a context service that also knows it, b only
        // from the context services, and c only from the injected one.
        var context = new VariablesContext { ["a"] = "context", Services = new IVariableResolvingService[] { new Resolver("a", "no"), new Resolver("b", "service") } };

        Assert.Equal("context service injected", await service.ReplaceAsync("{a} {b} {c}", context, default));
        Assert.Equal("x=1", await service.ReplaceVariablesAsync("x={x}", new Resolver("x", 1), default));
    }

    /// <summary>
    /// \{name} keeps the literal brace without the backslash, while the following {name} is still
    /// replaced.
    /// </summary>
    [Theory]
    [InlineData("{missing} {name}", "{missing} World")]
    [InlineData("{name", "{name")]
    [InlineData("{}", "{}")]
    [InlineData(@"\{name} {name}", "{name} World")]
    public async Task Replace_LeavesUnresolvedUnterminatedAndEscapedPlaceholders(string source, string expected)
        => Assert.Equal(expected, await ReplaceAsync(source, ("name", "World")));

    [Fact]
    public async Task Replace_ExpandsNestedValuesOnlyWhenNesting()
    {
        var service = Build().GetRequiredService<IVariableReplacementService>();
        VariablesContext Context(bool nesting) => new() { Nesting = nesting, ["outer"] = "{inner}", ["inner"] = "x", ["n"] = "1", ["a1"] = "ok" };

        // Without Nesting the resolved {inner} stays as text. With it, the value is expanded
        // again, and {a{n}} resolves n to 1 first to form a1.
        Assert.Equal("{inner}", await service.ReplaceAsync("{outer}", Context(false), default));
        Assert.Equal("x", await service.ReplaceAsync("{outer}", Context(true), default));
        Assert.Equal("ok", await service.ReplaceAsync("{a{n}}", Context(true), default));
    }

    /// <summary>
    /// skip=1;take=3 on World gives orl and skip=5 leaves nothing. With skip=9, past the length,
    /// only take=2 applies, giving Wo.
    /// </summary>
    [Theory]
    [InlineData("{name@U}", "WORLD")]
    [InlineData("{name(l)}", "world")]
    [InlineData("{name@l;U}", "WORLD")]
    [InlineData("{name@skip=1;take=3}", "orl")]
    [InlineData("{name@skip=5}", "")]
    [InlineData("{name@skip=9;take=2}", "Wo")]
    public async Task Replace_CaseAndSliceOptions(string source, string expected)
        => Assert.Equal(expected, await ReplaceAsync(source, ("name", "World")));

    /// <summary>
    /// nl-NL reads 1.234,5 as 1234.5 and prints N2 as 1.234,50. An unparsable int yields d=7, and
    /// an unknown type leaves the value untouched.
    /// </summary>
    [Theory]
    [InlineData("{v@type=decimal;c=invariant;format=N2}", "3.456", "3.46")]
    [InlineData("{v@type=decimal;c=nl-NL;format=N2}", "1.234,5", "1.234,50")]
    [InlineData("{v@type=int;c=invariant;format=D4}", "42", "0042")]
    [InlineData("{v@type=int;c=invariant;d=7}", "x", "7")]
    [InlineData("{v@type=nothing;format=N2}", "3.456", "3.456")]
    [InlineData("{v@type=string}", "abc", "abc")]
    public async Task Replace_TypeParsesAndFormats(string source, string value, string expected)
        => Assert.Equal(expected, await ReplaceAsync(source, ("v", value)));

    /// <summary>
    /// For 1.125, +2 gives 1.13 and plain 2 gives 1.12. -1 turns 1.19 into 1.1, and a non-numeric
    /// round leaves the value as is.
    /// </summary>
    [Theory]
    [InlineData("+2", "1.125", "1.13")]
    [InlineData("2", "1.125", "1.12")]
    [InlineData("-1", "1.19", "1.1")]
    [InlineData("x", "1.19", "1.19")]
    public async Task Replace_RoundsDecimals(string round, string value, string expected)
        => Assert.Equal(expected, await ReplaceAsync("{v@type=decimal;c=invariant;round=" + round + "}", ("v", value)));

    [Fact]
    public async Task Replace_JoinsExtractedValuesWithQuotedDelimiter()
    {
        // extract fills item from each match of the named group, and join concatenates those with
        // the delimiter. Quoting lets } and ; sit inside it, and a single match joins to itself.
        Assert.Equal("a,b,c|a + b + c", await ReplaceAsync("{csv@extract=\"(?<item>[^,]+)\"}|{item@join=\" + \"}", ("csv", "a,b,c")));
        Assert.Equal("a,b|a};b", await ReplaceAsync("{csv(extract=\"(?<item>[^,]+)\")}|{item(join=\"};\")}", ("csv", "a,b")));
        Assert.Equal("one|one", await ReplaceAsync("{csv@extract=\"(?<item>[^,]+)\"}|{item@join=+}", ("csv", "one")));
    }

    [Fact]
    public async Task TokenParsers_TurnTemplateIntoRegex()
    {
        using var provider = Build();
        var parsers = provider.GetRequiredService<ITokenParserFactory>().Create(typeof(EscapeTokenParserService), typeof(QuotedStringTokenParserService), typeof(RegexTokenParserService), typeof(CharToRegexTokenParserService));
        var context = new TextParserContext("a.b \"x\\\"y\" ^\\d+$\n/\\", new VariablesContext(), parsers, (n, o, c, t) => Task.FromResult<object>(null!));

        var pattern = await provider.GetRequiredService<ITextParserService>().ParseTextAsync(context, default);

        // a.b becomes a\.b, and each space becomes [\t\p{Zs}]*. The quoted "x\"y" becomes x"y,
        // ^\d+$ keeps only \d+, the newline becomes [\r\n]+, / becomes \/ and the trailing
        // backslash stays.
        Assert.Equal(@"a\.b[\t\p{Zs}]*x""y[\t\p{Zs}]*\d+[\r\n]+\/\", pattern);
        // Create rejects a type that is not a token parser, and the throw appears once the result
        // is enumerated.
        Assert.Throws<InvalidOperationException>(() => provider.GetRequiredService<ITokenParserFactory>().Create(typeof(string)).ToList());
    }
}
