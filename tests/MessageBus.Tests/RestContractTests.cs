/*
 * Checks the query key of a REST subscription request and the tag and origin filtering of a change
 * stream. ChangeSubscription answers the initial load with an empty collection instead of asking a
 * master, which is why the test can pass null as the master.
 */
using System.Reactive.Subjects;
using Platform.MessageBus;
using Platform.MessageBus.CodeGen;
using Platform.MessageBus.Rest;

namespace MessageBus.Tests;

/// <summary>
/// A REST change stream as a master reads it, its initial load answered locally.
/// </summary>
public class ChangeSubscription : MessageBusSubscriptionEnumerable<MessageBusRestSubscriptionRequest, MessageBusRestChangeCollection, ChangeSubscription>
{
    public ChangeSubscription(IMessageBusTopicMaster master, MessageBusRestSubscriptionRequest request, IObservable<MessageBusRestChangeCollection> changes) : base(master, "Changes", request, changes) { }

    protected override Task<MessageBusRestChangeCollection> GetResultsAsync(CancellationToken cancellationToken) => Task.FromResult(new MessageBusRestChangeCollection());
}

public class RestContractTests
{
    [Fact]
    public void QueryKey_NamesChangesAndWhere_AndStaysAsFirstBuilt()
    {
        // The expected key lists the data flag and then the where pairs, with the null value shown
        // as "none".
        const string key = "data:True;where:Name=a,Kind=none;";
        var request = new MessageBusRestSubscriptionRequest(("Name", "a"), ("Kind", null!)) { IncludeChanges = true };

        Assert.Equal(key, request.GetQueryKey());
        // After the first GetQueryKey call, changing Where leaves the returned key unchanged.
        request.Where["Name"] = "b";
        Assert.Equal(key, request.GetQueryKey());
        // A request without conditions gives a null key.
        Assert.Null(new MessageBusRestSubscriptionRequest().GetQueryKey());
    }

    [Fact]
    public async Task ChangeStream_IsFilteredByTagAndOrigin()
    {
        var changes = new Subject<MessageBusRestChangeCollection>();
        // The request asks for tag "mine" and origin "Shop::".
        var request = new MessageBusRestSubscriptionRequest("mine") { Origins = new[] { "Shop::" } };
        var subscription = new ChangeSubscription(null!, request, changes);
        await subscription.LoadAsync(default);
        await using var items = subscription.GetAsyncEnumerator();

        // Of the three changes, the first has the wrong tag and the second the wrong origin. The
        // third, tagged "MINE" from "Shop:pc:2", passes, so tag matching ignores case here.
        changes.OnNext(new MessageBusRestChangeCollection { Tag = "other", Origin = "Shop:pc:1" });
        changes.OnNext(new MessageBusRestChangeCollection { Tag = "mine", Origin = "Stock:pc:1" });
        changes.OnNext(new MessageBusRestChangeCollection { Tag = "MINE", Origin = "Shop:pc:2" });
        // WaitAsync limits the wait for the first passing change to ten seconds.
        Assert.True(await items.MoveNextAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));

        Assert.Equal("Shop:pc:2", items.Current.Origin);
    }
}
