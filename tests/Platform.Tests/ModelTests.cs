/*
 * Tests the platform's general helpers: filter lambda composition, enum text and flag helpers,
 * lock tokens, the first-match task helper, exception text, observable and disposable base
 * classes, known-type names, localized texts and date and time arithmetic. The small types
 * declared here give those helpers attributes and overrides to work on.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Xml.Serialization;
using Platform;
using Platform.ComponentModel;
using Platform.DynamicLinq;
using Platform.Implementation;

namespace Platform.Tests;

public enum Colour
{
    /// <summary>
    /// Red has two texts, matched in any case. The first one, rood, is what ToString(true) returns.
    /// </summary>
    [EnumString("rood", "red", IgnoreCase = true)] Red,
    /// <summary>
    /// Green's text matches case-sensitively unless the caller asks to ignore case.
    /// </summary>
    [EnumString("groen")] Green,
    /// <summary>
    /// Blue has no EnumString, so its member name is its text.
    /// </summary>
    Blue,
}

[Flags]
public enum Access { Read = 1, Write = 2, Delete = 4 }

[KnownType("test-thing")]
public class Thing { }

public class ModelTests
{
    [Fact]
    public void Filters_compose_into_one_lambda()
    {
        Expression<Func<int, bool>> above1 = x => x > 1;
        Expression<Func<int, bool>> below5 = y => y < 5;
        Expression<Func<int, bool>> is7 = z => z == 7;
        var numbers = Enumerable.Range(0, 10).AsQueryable();

        // Null entries are skipped wherever they appear, so two real filters still give 2, 3 and
        // 4.
        Assert.Equal(new[] { 2, 3, 4 }, numbers.Where(new[] { above1, null!, below5 }.AndAlsoAll()).ToArray());
        Assert.Equal(new[] { 2, 3, 4 }, numbers.Where(new[] { null!, above1, below5 }.AndAll()).ToArray());
        // False and True are the neutral starts for Or and And chains: 0 and 1 pass x < 2, and 7
        // passes is7.
        Assert.Equal(new[] { 0, 1, 7 }, numbers.Where(DynamicLinqFilter.False<int>().OrElse(x => x < 2, is7)).ToArray());
        Assert.Equal(new[] { 7 }, numbers.Where(DynamicLinqFilter.True<int>().And(is7)).ToArray());
        Assert.Equal(new[] { 0, 7, 8, 9 }, numbers.Where(new[] { is7, x => x > 7, x => x == 0 }.OrAll()).ToArray());
        // Combining rebinds both bodies to one parameter, even though the lambdas name it x and y.
        Assert.Single(above1.AndAlso(below5).Parameters);
        // An empty list combines to null, not to a constant lambda.
        Assert.Null(Array.Empty<Expression<Func<int, bool>>>().OrElseAll());
    }

    [Fact]
    public void Enum_texts_come_from_EnumString()
    {
        Assert.Equal(Colour.Red, "RED".ToEnum<Colour>());
        Assert.Equal(Colour.Green, "groen".ToEnum<Colour>());
        // Without the ignore-case flag, GROEN misses because Green's text is case-sensitive.
        Assert.Null("GROEN".ToEnum<Colour>());
        Assert.Equal(Colour.Green, "GROEN".ToEnum<Colour>(true));
        Assert.Equal(Colour.Blue, "Blue".ToEnum<Colour>());
        // Numeric text parses as the underlying value, and 2 is Blue's.
        Assert.Equal(Colour.Blue, "2".ToEnum<Colour>());
        Assert.Equal(Colour.Green, "purple".ToEnum(false, Colour.Green));
        Assert.Equal("rood", Colour.Red.ToString(true));
        Assert.Equal("Red", Colour.Red.ToString(false));
        Assert.Equal("Blue", Colour.Blue.ToString(true));
        Assert.True(EnumEx.TryParse("Red", false, out Colour parsed) && parsed == Colour.Red);
        Assert.Equal(Colour.Green, "purple".Parse(Colour.Green));
        Assert.Equal("groen", Colour.Green.GetAttributeOfType<EnumStringAttribute>().StringValues[0]);
    }

    [Fact]
    public void Enum_flags_and_values()
    {
        // Read is 1 and Write is 2, so Add gives 3, and removing Write gives 1 back.
        var access = Access.Read.Add(Access.Write);
        Assert.Equal(Access.Read | Access.Write, access);
        Assert.True(access.Has(Access.Write));
        Assert.False(access.Has(Access.Delete));
        Assert.Equal(Access.Read, access.Remove(Access.Write));
        Assert.True(Access.Delete.Is(Access.Delete));
        Assert.Equal(new[] { Access.Read, Access.Write, Access.Delete }, EnumEx.GetValues<Access>());
    }

    [Fact]
    public async Task Lock_tokens_release_on_dispose()
    {
        var semaphore = new SemaphoreSlim(1);
        // The token holds the single slot until it is disposed. A second taker with a 20 ms limit
        // gets TimeoutException in both the async and the sync form.
        using (await semaphore.LockAsync())
        {
            Assert.Equal(0, semaphore.CurrentCount);
            await Assert.ThrowsAsync<TimeoutException>(() => semaphore.LockAsync(TimeSpan.FromMilliseconds(20), default));
            Assert.Throws<TimeoutException>(() => semaphore.Lock(TimeSpan.FromMilliseconds(20), default));
        }
        Assert.Equal(1, semaphore.CurrentCount);
        using (semaphore.Lock())
            Assert.Equal(0, semaphore.CurrentCount);
        Assert.Equal(1, semaphore.CurrentCount);

        var rw = new ReaderWriterLockSlim();
        var read = rw.Read();
        Assert.True(rw.IsReadLockHeld);
        // A second Dispose must not throw or release again, even though the lock is no longer
        // held.
        read.Dispose();
        read.Dispose();
        Assert.False(rw.IsReadLockHeld);
        using (rw.UpgradableRead())
        {
            Assert.True(rw.IsUpgradeableReadLockHeld);
            // A write lock taken inside an upgradable read drops back to the upgradable read alone
            // when disposed.
            using (rw.Write())
                Assert.True(rw.IsWriteLockHeld);
            Assert.False(rw.IsWriteLockHeld);
        }
        Assert.False(rw.IsUpgradeableReadLockHeld);
    }

    [Fact]
    public async Task WhenAnyResult_stops_at_the_first_match()
    {
        using var cancel = new CancellationTokenSource();
        var slow = Task.Delay(10_000, cancel.Token).ContinueWith(_ => 9, TaskContinuationOptions.OnlyOnRanToCompletion);
        // 5 is the first result above 3, so the answer is true and the source is cancelled, which
        // stops the ten-second task.
        Assert.True(await new[] { Task.FromResult(1), Task.FromResult(5), slow }.WhenAnyResult(r => r > 3, cancel));
        Assert.True(cancel.IsCancellationRequested);
        // When no result matches, the answer is false.
        Assert.False(await new[] { Task.FromResult(1) }.WhenAnyResult(r => r > 3, new CancellationTokenSource()));
        await ((Task?)null).CompleteIfNull();
    }

    [Fact]
    public void Exception_text_numbers_the_chain()
    {
        var exception = new InvalidOperationException("outer\nsecond line", new ArgumentException("inner"));
        Assert.Equal(new[] { exception, exception.InnerException }, exception.GetList());
        // Each exception in the chain is numbered with two digits and indented four spaces.
        // Further lines of a message are indented four more.
        Assert.Equal("\r\n    01. outer\r\n        second line\r\n    02. inner", exception.ToText());
        Assert.Equal(exception.ToText(), exception.Dump());

        try { throw new Exception("thrown"); }
        catch (Exception thrown)
        {
            var lines = thrown.GetText().ToList();
            Assert.Equal("01. thrown", lines[0]);
            Assert.StartsWith("    at ", lines[1]);
        }
    }

    private class Person : ObservableBase
    {
        private string? _Name;
        public string? Name { get => _Name; set => SetPropertyValue(ref _Name, value); }

        private string? _First;
        /// <summary>
        /// Setting First also raises events for Greeting; its old and new values come from the
        /// given getter.
        /// </summary>
        public string? First { get => _First; set => SetPropertyValue(ref _First, value, nameof(First), nameof(Greeting), () => Greeting); }
        public string Greeting => "Hi " + _First;
    }

    [Fact]
    public void Observable_raises_changing_and_changed_with_values()
    {
        var person = new Person { Name = "a" };
        var seen = new List<string>();
        // Each handler logs Name's current value, which shows that changing fires before the store
        // and changed fires after.
        person.PropertyChanging += (_, e) => { var v = (PropertyValueChangingEventArgs)e; seen.Add($"changing {e.PropertyName} {v.OldValue}>{v.NewValue} now {person.Name}"); };
        person.PropertyChanged += (_, e) => { var v = (PropertyValueChangedEventArgs)e; seen.Add($"changed {e.PropertyName} {v.OldValue}>{v.NewValue} now {person.Name}"); };
        // Assigning the same value raises no events.
        person.Name = "a";
        person.Name = "b";
        person.First = "Ann";
        Assert.Equal(new[]
        {
            "changing Name a>b now a", "changed Name a>b now b",
            "changing First >Ann now b", "changed First >Ann now b",
            "changing Greeting Hi >Hi Ann now b", "changed Greeting Hi >Hi Ann now b",
        }, seen);
    }

    private class Resource : DisposableBase
    {
        public readonly List<string> Calls = new();
        /// <summary>
        /// Records the disposing flag and whether IsDisposed was already true when the override
        /// ran.
        /// </summary>
        protected override void Dispose(bool disposing) => Calls.Add($"{disposing} {IsDisposed}");
    }

    private class Connection : ClosableBase
    {
        public bool Closed;
        protected override void Dispose(bool disposing) => Closed = disposing;
    }

    private class Model : DisposableAndObservableBase
    {
        public bool Released;
        protected override void Dispose(bool disposing) => Released = disposing;
    }

    [Fact]
    public void Disposable_bases_run_the_override_once_marked()
    {
        var resource = new Resource();
        Assert.False(resource.IsDisposed);
        resource.Dispose();
        // Exactly one call with True True: the override runs once, after IsDisposed is set.
        Assert.Equal(new[] { "True True" }, resource.Calls);
        var connection = new Connection();
        connection.Close();
        Assert.True(connection.Closed && connection.IsDisposed);
        var model = new Model();
        model.Dispose();
        Assert.True(model.Released && model.IsDisposed);
    }

    [Fact]
    public void Known_types_map_names_both_ways()
    {
        // Builds the map from KnownType attributes such as the one on Thing; unknown names and
        // unmarked types give null.
        var resolver = KnownTypeResolver.FromAttributes();
        Assert.Equal(typeof(Thing), resolver.NameToType("test-thing"));
        Assert.Equal("test-thing", resolver.TypeToName(typeof(Thing)));
        Assert.Null(resolver.NameToType("nothing"));
        Assert.Null(resolver.TypeToName(typeof(ModelTests)));
        var list = KnownTypeResolver.FromList(new[] { ("i", typeof(int)) });
        Assert.Equal(typeof(int), list.NameToType("i"));
        // A repeated name in the list throws ArgumentException.
        Assert.Throws<ArgumentException>(() => KnownTypeResolver.FromList(new[] { ("i", typeof(int)), ("i", typeof(long)) }));
    }

    private class Texts : LocalizationBase
    {
        /// <summary>
        /// Texts follow the order of the languages; in this test fr-FR, which matches neither, gets
        /// Hallo.
        /// </summary>
        public static string Hello => GetLocalizedText(new[] { "en", "nl" }, "Hello", "Hallo");
    }

    [Theory]
    [InlineData("nl-BE", "Hallo")]
    [InlineData("en-US", "Hello")]
    [InlineData("en", "Hello")]
    [InlineData("fr-FR", "Hallo")]
    public void Localized_text_follows_the_current_culture(string culture, string expected)
    {
        // The culture is restored in finally so the change does not leak into later tests on this
        // thread.
        var before = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo(culture);
            Assert.Equal(expected, Texts.Hello);
        }
        finally
        {
            CultureInfo.CurrentCulture = before;
        }
    }

    [Fact]
    public void Localized_texts_read_from_xml()
    {
        const string xml = "<Localization><Languages><Language Language=\"nl\"><Text Name=\"Hello\"><Text>Hallo</Text></Text></Language></Languages></Localization>";
        var texts = (LocalizedTextLanguages)new XmlSerializer(typeof(LocalizedTextLanguages)).Deserialize(new StringReader(xml))!;
        var language = Assert.Single(texts.Languages);
        Assert.Equal("nl", language.Language);
        Assert.Equal(("Hello", "Hallo"), (language.Texts[0].Name, language.Texts[0].Text));
    }

    [Fact]
    public void Time_helpers_round_limit_and_wrap()
    {
        var time = new DateTime(2024, 8, 15, 10, 47, 30);
        // Rounding goes down to the step: 10:47:30 with a 15-minute step gives 10:45, and
        // WithPrecision(3) on 15 August gives 1 July.
        Assert.Equal(new DateTime(2024, 8, 15, 10, 45, 0), time.WithPrecision(TimeSpan.FromMinutes(15)));
        Assert.Equal(new DateTime(2024, 7, 1), time.WithPrecision(3));
        // 15 August 2024 is a Thursday and its week starts on Monday the 12th, so the time of week
        // is 3 days plus 10:47:30.
        Assert.Equal(new DateTime(2024, 8, 12), time.GetDateOfWeek());
        Assert.Equal(new TimeSpan(3, 10, 47, 30), time.GetTimeOfWeek());
        // The second argument is the upper bound: a time after 1 January with no lower bound is
        // capped to 1 January.
        Assert.Equal(new DateTime(2024, 1, 1), time.Limit(null, new DateTime(2024, 1, 1)));
        var offset = new DateTimeOffset(time, TimeSpan.FromHours(2));
        Assert.Equal(new DateTimeOffset(2024, 8, 15, 10, 45, 0, TimeSpan.FromHours(2)), offset.WithPrecision(TimeSpan.FromMinutes(15)));
        Assert.Equal(TimeSpan.FromHours(1), offset.AddHours(1).GetDurationSince(offset));

        // A window that starts at 22:00 and lasts four hours wraps past midnight, so 01:00 and
        // 23:00 fall inside it and 03:00 does not.
        Assert.True(new TimeOnly(1, 0).IsWithin(new TimeOnly(22, 0), TimeSpan.FromHours(4)));
        Assert.True(new TimeOnly(23, 0).IsWithin(new TimeOnly(22, 0), TimeSpan.FromHours(4)));
        Assert.False(new TimeOnly(3, 0).IsWithin(new TimeOnly(22, 0), TimeSpan.FromHours(4)));
        Assert.False(new TimeOnly(12, 0).IsWithin(new TimeOnly(22, 0), new TimeOnly(2, 0)));
        Assert.True(new TimeOnly(12, 0).IsWithin(new TimeOnly(8, 0), new TimeOnly(17, 0)));
        // Duration runs forward across midnight, so 23:00 to 01:00 is two hours, and equal times
        // give a full day, not zero.
        Assert.Equal(TimeSpan.FromHours(2), new TimeOnly(23, 0).GetDurationUntil(new TimeOnly(1, 0)));
        Assert.Equal(TimeSpan.FromDays(1), new TimeOnly(5, 0).GetDurationUntil(new TimeOnly(5, 0)));
    }
}
