/*
 * Checks the time-related services from Platform.Services: clock, stopwatch moment, counter,
 * timestamps, sleep, timer and random draws. Most tests resolve each service from a fresh
 * ServicesProvider container that is disposed at the end of the test. The ordering test instead
 * builds TimestampService directly over a scripted clock, so every reading it sees is fixed.
 */
using Microsoft.Extensions.DependencyInjection;
using Platform.Services;

namespace Services.Tests;

public class TimeServiceTests
{
    /// <summary>
    /// Returns the given readings one per read of Now and then repeats the last one, because
    /// Math.Min clamps the index. Example: with readings (a, b), successive reads give a, b, b, b.
    /// </summary>
    private sealed class ScriptedClock(params DateTimeOffset[] readings) : IClockService
    {
        private int Index;
        public DateTimeOffset Now => readings[Math.Min(Index++, readings.Length - 1)];
    }

    [Fact]
    public void ClockStopwatchAndCounter_ReadTheCurrentTimeAndCountFromZero()
    {
        using var provider = ServicesProvider.Create();
        var before = DateTimeOffset.Now;
        var now = provider.GetRequiredService<IClockService>().Now;
        var moment = provider.GetRequiredService<IStopwatchService>().GetMoment();
        var counter = provider.GetRequiredService<ICounterService>();

        // before and the second DateTimeOffset.Now bracket the resolve and the reads, so both the
        // clock value and the moment's time must fall inside the test's own wall-clock window.
        Assert.InRange(now, before, DateTimeOffset.Now);
        Assert.InRange(moment.DateTime, before, DateTimeOffset.Now);
        Assert.True(moment.Elapsed >= TimeSpan.Zero);
        // The counter is expected to start at 0 and advance by one on each read of Value, so three
        // reads give 0, 1, 2.
        Assert.Equal(new long[] { 0, 1, 2 }, new[] { counter.Value, counter.Value, counter.Value });
    }

    [Fact]
    public void Timestamps_AreStrictlyIncreasing_WhenTheClockRepeatsOrGoesBack()
    {
        var t = new DateTimeOffset(2024, 1, 1, 10, 0, 0, TimeSpan.Zero);
        // The readings are t, t again, five ticks before t, and one second after t.
        var service = new TimestampService(new ScriptedClock(t, t, t.AddTicks(-5), t.AddSeconds(1)));

        var stamps = Enumerable.Range(0, 4).Select(_ => service.GetNextTimestamp()).ToArray();

        // Trace of the expected stamps: the first reading t is kept. The repeated t becomes t+1
        // tick. The reading of t-5 ticks is behind the last stamp, so it becomes t+2 ticks. The
        // reading of t+1s is ahead of the last stamp and is kept as read.
        Assert.Equal(new[] { t, t.AddTicks(1), t.AddTicks(2), t.AddSeconds(1) }, stamps);
    }

    [Fact]
    public void Timestamps_FromTheContainer_AreUnique()
    {
        using var provider = ServicesProvider.Create();
        var service = provider.GetRequiredService<ITimestampService>();

        var stamps = Enumerable.Range(0, 1000).Select(_ => service.GetNextTimestamp()).ToArray();

        // Sorting and then removing duplicates gives back the same sequence only if it was already
        // ascending with no repeats, so this checks strict increase over 1000 calls.
        Assert.Equal(stamps.OrderBy(s => s).Distinct(), stamps);
    }

    [Fact]
    public async Task Sleep_EndsAsCancelled_WhenTheTokenIsCancelled()
    {
        using var provider = ServicesProvider.Create();
        var sleep = provider.GetRequiredService<ISleepService>();

        // The token is cancelled before the call, so the one-minute sleep is expected to end at
        // once. ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => sleep.SleepAsync(TimeSpan.FromMinutes(1), new CancellationToken(true)));
    }

    [Fact]
    public async Task Timer_PublishesElapsedEventsToSubscribers()
    {
        using var provider = ServicesProvider.Create();
        var timer = provider.GetRequiredService<ITimerService>();
        // TrySetResult is used because the timer may fire many times, and a second SetResult would
        // throw.
        var tick = new TaskCompletionSource();
        // Subscribing before Start means the first elapsed event cannot be missed.
        using var subscription = timer.Subscribe(new Observer(() => tick.TrySetResult()));

        timer.Interval = TimeSpan.FromMilliseconds(10);
        timer.Start();

        // WhenAny returns whichever task finishes first, so a timer that never fires fails after 5
        // seconds instead of hanging the test.
        Assert.Same(tick.Task, await Task.WhenAny(tick.Task, Task.Delay(5000)));
        timer.Stop();
    }

    private sealed class Observer(Action onNext) : IObserver<System.Timers.ElapsedEventArgs>
    {
        public void OnCompleted() { }
        public void OnError(Exception error) { }
        public void OnNext(System.Timers.ElapsedEventArgs value) => onNext();
    }

    [Fact]
    public void Random_MaximumIsInclusive()
    {
        using var provider = ServicesProvider.Create();
        var random = provider.GetRequiredService<IRandomService>();
        // Next(0, 1) is expected to produce both 0 and 1 over 200 draws, so the upper bound counts
        // as a possible result.
        var draws = Enumerable.Range(0, 200).Select(_ => random.Next(0, 1)).ToHashSet();

        Assert.Equal(new HashSet<int> { 0, 1 }, draws);
        // Equal bounds leave that single value as the only result.
        Assert.Equal(5, random.Next(5, 5));
        // InRange is inclusive at both ends, so Next(3) may return 3 and NextDouble may return 1.
        Assert.All(Enumerable.Range(0, 200).Select(_ => random.Next(3)), v => Assert.InRange(v, 0, 3));
        Assert.All(Enumerable.Range(0, 200).Select(_ => random.NextDouble()), v => Assert.InRange(v, 0d, 1d));
    }

    [Fact]
    public void Random_WideRange_StaysWithinItsBounds()
    {
        using var provider = ServicesProvider.Create();
        var random = provider.GetRequiredService<IRandomService>();

        // This range holds int.MaxValue + 11 values, more than an int can count, yet every draw
        // must still land between the bounds.
        Assert.All(Enumerable.Range(0, 200).Select(_ => random.Next(-10, int.MaxValue)), v => Assert.InRange(v, -10, int.MaxValue));
    }
}
