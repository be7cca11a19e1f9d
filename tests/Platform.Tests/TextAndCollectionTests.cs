/*
 * Checks the platform's string and collection extensions with literal inputs: case conversions,
 * truncation, file names, line splitting, loose comparisons, escape, JSON and URI encodings,
 * wildcard matching, variable substitution, quoted-string reading, sequence and dictionary
 * helpers, binary search, async helpers, attached values and compact GUID strings. Each assertion
 * pins one exact output.
 */
using Platform;

namespace Platform.Tests;

public class TextAndCollectionTests
{
    [Fact]
    public void String_helpers_reshape_text()
    {
        // Underscores and spaces both split words, and a run of spaces counts as one break.
        Assert.Equal("fooBarBaz", "foo_bar baz".ToCamelCase());
        Assert.Equal("HelloWorld", "hello world".ToPascalCase());
        Assert.Equal("hello_world", "HelloWorld".ToSnakeCase());
        Assert.Equal("hello-world", "Hello  World".ToKebabCase());
        // Truncating to 10 keeps seven characters plus three dots, so the dots count toward the
        // length.
        Assert.Equal("abcdefg...", "abcdefghijk".Truncate(10));
        Assert.Equal("a_b", "a/b".MakeValidFileName());
        // With true, the empty line between the two CRLF pairs is dropped.
        Assert.Equal(new[] { "a", "b" }, "a\r\n\r\nb".SplitLines(true));
        // IsLike trims and ignores case, StartsLike skips leading spaces and ignores case, and
        // IsEqualTo on null gives false instead of throwing.
        Assert.True(" Foo ".IsLike("foo"));
        Assert.True("  Hello world".StartsLike("hello "));
        Assert.True("x".IsEqualTo("X"));
        Assert.False(((string?)null)!.IsEqualTo("x"));
    }

    [Fact]
    public void UnEscape_and_json_and_uri_encoding()
    {
        // Hex \x41 and octal \101 both give A; \U takes eight hex digits, whether at the start or
        // at the end of the text.
        Assert.Equal("a\tbAA\n", @"a\tb\x41\101\n".UnEscape());
        Assert.Equal("AB", @"\U00000041B".UnEscape());
        Assert.Equal("aA", @"a\U00000041".UnEscape());
        Assert.Equal("a\\\"b\\n<\\/", "a\"b\n</".EncodeJsonString());
        const string plain = "abcdefghijklmnopqrstuvwxyz+";
        // With true a space is written as + and the text's own + as %2B, even though + is in the
        // plain set; decoding with true reverses both.
        Assert.Equal("a+b%2Bc", "a b+c".UriEncode(plain, true));
        Assert.Equal("a b+c", "a+b%2Bc".UriDecode(true));
        // A cut-off escape makes UriDecode throw exactly System.Exception.
        Assert.Throws<Exception>(() => "%4".UriDecode(false));
    }

    [Theory]
    [InlineData("hello.txt", "*.txt", true)]
    [InlineData("abc", "a*c", true)]
    [InlineData("abc", "a?c", true)]
    [InlineData("abc", "ab*", true)]
    [InlineData("HELLO.TXT", "*.txt", false)]
    [InlineData("hello.txt.bak", "*.txt", false)]
    [InlineData("abd", "a?c", false)]
    public void PatternMatch_wildcards(string source, string pattern, bool expected)
    {
        // * matches any run and ? one character, the pattern must cover the whole text so a
        // trailing .bak fails, and true makes matching ignore case.
        Assert.Equal(expected, source.PatternMatch(pattern, false));
        Assert.True("HELLO.TXT".PatternMatch("*.txt", true));
    }

    [Fact]
    public void ReplaceVariables_and_quoted_strings()
    {
        var values = new Dictionary<string, string> { ["name"] = "World", ["greeting"] = "Hello {name}" };
        // Values expand again when they hold placeholders (greeting holds {name}); an unknown name
        // becomes empty.
        Assert.Equal("Hello World! ", "{greeting}! {unknown}".ReplaceVariables(values));
        // A backslash keeps {x} literal, and when the lookup returns null the placeholder stays as
        // written.
        Assert.Equal("{x} {unknown}", @"\{x} {unknown}".ReplaceVariables(_ => null, null));
        // A text with 150 placeholders expands every one without an exception.
        Assert.Equal(string.Concat(Enumerable.Repeat("World", 150)), string.Concat(Enumerable.Repeat("{name}", 150)).ReplaceVariables(values));
        // A value that holds its own placeholder throws ApplicationException rather than expanding
        // forever.
        Assert.Throws<ApplicationException>(() => "{a}".ReplaceVariables(_ => "x{a}"));
        // Chains resolve, b to {c} to 2, and a value that refers to itself throws here as well.
        Assert.Equal("a=2", "a={b}".ReplaceAll(new Dictionary<string, string> { ["b"] = "{c}", ["c"] = "2" }, "{", "}"));
        Assert.Throws<ApplicationException>(() => "{a}".ReplaceAll(new Dictionary<string, string> { ["a"] = "x{a}" }, "{", "}"));

        // A quoted token keeps its escaped quotes and the rest starts right after the closing
        // quote, space included; an unquoted token ends at the first space, which is dropped.
        Assert.Equal("a \"b\"", "\"a \\\"b\\\"\" rest".ReadQuotedString(out var stripped));
        Assert.Equal(" rest", stripped);
        Assert.Equal("one", "one two".ReadQuotedString(out stripped));
        Assert.Equal("two", stripped);
    }

    [Fact]
    public void Collection_helpers()
    {
        var items = new[] { "a", null, "b", "c", "d" };
        Assert.Equal("a..4x..d", items.ToString(","));
        // The second argument is a format applied to the whole joined text.
        Assert.Equal("[a; b]", new[] { "a", "b" }.ToString("; ", "[{0}]"));
        Assert.Equal(new[] { "a", "b", "c", "d" }, items.WhereNotNull());
        Assert.True(items.None(i => i == "e"));
        // More than one match gives default, just as no match does.
        Assert.Equal(0, new[] { 1, 2 }.SingularOrDefault(i => i > 0));
        Assert.Equal(2, new[] { 1, 2 }.SingularOrDefault(i => i > 1));
        Assert.Equal(-1, Array.Empty<int>().MinOrDefault(-1));
        Assert.Equal(3, new[] { 1, 3 }.MaxOrDefault(-1));
        // Compared exactly the common prefix of flower, flow and flight is fl; ignoring case,
        // Flower and FLOW share FLOW, written as in the second item.
        Assert.Equal("fl", new[] { "flower", "flow", "flight" }.LongestCommonPrefix(false));
        Assert.Equal("FLOW", new[] { "Flower", "FLOW" }.LongestCommonPrefix(true));
        Assert.Equal(new[] { "a1", "a2", "b1", "b2" },
            new[] { new[] { "a", "b" }, new[] { "1", "2" } }.CartesianProduct().Select(p => string.Concat(p)));
        // TakeAfterLast leaves out the last match, TakeFromLast keeps it.
        Assert.Equal(new[] { 3 }, new[] { 1, 0, 2, 0, 3 }.TakeAfterLast(i => i == 0));
        Assert.Equal(new[] { 0, 3 }, new[] { 1, 0, 2, 0, 3 }.TakeFromLast(i => i == 0));
        // Duplicates count: a is in both twice and b once, c only in the first, and the result
        // keeps the first sequence's order.
        Assert.Equal(new[] { "a", "a", "b" }, new[] { "a", "a", "a", "b", "c" }.IntersectCollectionWithDuplicates(new[] { "b", "a", "a" }));
        // Items pair by position and the shorter side is padded with default, here null.
        Assert.Equal(new[] { Tuple.Create(1, "x"), Tuple.Create(2, (string)null!) }, new[] { 1, 2 }.Merge(new[] { "x" }));
        Assert.Equal("1, 2", Format.Join(", ", 1, 2));
    }

    [Fact]
    public void Dictionary_helpers()
    {
        var dictionary = new Dictionary<string, int> { ["a"] = 1, ["b"] = 2, ["c"] = 3 };
        // Keys absent from the dictionary, like x, are ignored.
        Assert.Equal(new[] { "b" }, dictionary.WhereKeyIn(new[] { "b", "x" }).Select(kvp => kvp.Key));
        Assert.Equal(new[] { "a", "c" }, dictionary.WhereKeyNotIn(new[] { "b" }).Select(kvp => kvp.Key));
        // Key and value are checked together; an absent key gives false.
        Assert.True(dictionary.Contains("a", 1));
        Assert.False(dictionary.Contains("a", 2));
        Assert.False(dictionary.Contains("x", 0));
        // A dictionary comes back as the same instance, while other pairs are gathered into a new
        // one.
        Assert.Same(dictionary, dictionary.AsDictionary());
        Assert.Equal(2, dictionary.Where(kvp => kvp.Value < 3).AsDictionary().Count);
    }

    [Fact]
    public void BinarySearch_gives_the_insertion_point_when_missing()
    {
        var list = new List<int> { 1, 3, 5 };
        // A missing value yields the bitwise complement of its insertion index: 4 goes at 2, 0 at
        // 0 and 9 at the end, 3.
        Assert.Equal(1, BinarySearchExtensions.BinarySearch(list, 3));
        Assert.Equal(~2, BinarySearchExtensions.BinarySearch(list, 4));
        Assert.Equal(~0, BinarySearchExtensions.BinarySearch(list, 0));
        Assert.Equal(~3, BinarySearchExtensions.BinarySearch<int>(list, 9));
        // This overload searches with a key of another type, a string parsed and compared with
        // each int.
        Assert.Equal(2, list.BinarySearch("5", (s, i) => int.Parse(s).CompareTo(i)));
    }

    [Fact]
    public async Task Async_helpers_keep_order()
    {
        var source = new[] { 3, 1, 2 };
        // Results keep source order even when tasks end at different times: the parallel select
        // waits 3, 1 and 2 ms yet yields 6, 2, 4.
        Assert.Equal(new[] { 3, 2 }, await source.WhereSequencialAsync((i, _) => Task.FromResult(i > 1), default));
        Assert.Equal(new[] { 6, 2, 4 }, await source.SelectParallelAsync(async (i, _) => { await Task.Delay(i); return i * 2; }, default));
        Assert.Equal(new[] { 6, 2, 4 }, await source.SelectSequencialAsync((i, _) => Task.FromResult(i * 2), default));
        Assert.Equal(new[] { "a" }, await new[] { "a", null }.ToAsyncEnumerable().WhereNotNull().ToArrayAsync());
        // Each match is replaced by the result of its async callback, so the digits 0 and 1 become
        // 1 and 2.
        Assert.Equal("x1y2", await new System.Text.RegularExpressions.Regex(@"\d").ReplaceAsync("x0y1", (m, _) => Task.FromResult((int.Parse(m.Value) + 1).ToString())));
        // Reading starts at the stream's current position, not at its start.
        Assert.Equal(new byte[] { 2, 3 }, await new MemoryStream(new byte[] { 1, 2, 3 }) { Position = 1 }.ReadAllBytesAsync(default));
    }

    [Fact]
    public void Attached_values_and_defaults()
    {
        var owner = new object();
        // A missing value gives the supplied default, and values belong to their owner, so a new
        // object has none.
        Assert.Equal(5, owner.GetAttachedValue("n", 5));
        owner.SetAttachedValue("n", 7);
        Assert.Equal(7, owner.GetAttachedValue<int>("n"));
        Assert.True(owner.TryGetAttachedValue<int>("n", out var value) && value == 7);
        Assert.False(new object().TryGetAttachedValue<int>("n", out _));
        // Zero and Guid.Empty count as default, an empty string does not.
        Assert.True(0.IsNullOrDefault());
        Assert.True(Guid.Empty.IsNullOrDefault());
        Assert.False(5.IsNullOrDefault());
        Assert.False("".IsNullOrDefault());
    }

    [Fact]
    public void Guid_compact_string_round_trips()
    {
        var guid = Guid.NewGuid();
        var text = guid.ToCompactString();
        // The compact form is 32 characters, and text that cannot be read back throws
        // ArgumentException.
        Assert.Equal(32, text.Length);
        Assert.Equal(guid, GuidExtensions.FromCompactString(text));
        Assert.Throws<ArgumentException>(() => GuidExtensions.FromCompactString("abc"));
    }
}
