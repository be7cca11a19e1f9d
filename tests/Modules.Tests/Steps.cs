/*
 * Records step names from concurrent test tasks under a lock on the list, and lets a test poll a
 * fresh snapshot every 10 ms until a condition holds, failing after ten seconds.
 */
namespace Modules.Tests;

/// <summary>What the test's tasks did, in order; Until waits for a condition on it.</summary>
internal sealed class Steps
{
    private readonly List<string> Items = [];

    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    public void Add(string step)
    {
        lock (Items) Items.Add(step);
    }

    public string[] ToArray()
    {
        lock (Items) return Items.ToArray();
    }

    public int Count(string step) => ToArray().Count(s => s == step);

    public async Task Until(Func<string[], bool> condition)
    {
        var end = DateTime.UtcNow + Wait;
        while (!condition(ToArray()))
        {
            // The timeout message lists every recorded step, comma-joined, to show how far the
            // tasks got.
            if (DateTime.UtcNow > end) throw new TimeoutException(string.Join(",", ToArray()));
            await Task.Delay(10);
        }
    }

    public Task UntilCount(string step, int count) => Until(s => s.Count(x => x == step) >= count);

    /// <summary>An object whose disposal is a step.</summary>
    public IDisposable Disposable(string step) => new Disposer(() => Add(step));

    private sealed class Disposer(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
