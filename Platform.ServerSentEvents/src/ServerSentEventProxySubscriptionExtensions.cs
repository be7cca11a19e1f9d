using Platform.ServerSentEvents.Models;

namespace Platform.ServerSentEvents;

/// <summary>
/// Provides extension methods for lists of proxy subscriptions.
/// </summary>
public static class ServerSentEventProxySubscriptionExtensions
{
    /// <summary>
    /// Reduces all subscriptions on the same server to one item.
    /// </summary>
    /// <param name="subscriptions"></param>
    /// <returns></returns>
    public static IEnumerable<ServerSentEventProxySubscription> Normalize(this IEnumerable<ServerSentEventProxySubscription> subscriptions)
    {
        // Subscriptions sharing an Id merge into one item whose servers are distinct and sorted
        // ordinally, and items are ordered by Id, so two normalized lists can be compared position
        // by position.
        return subscriptions
            .GroupBy(s => s.Id)
            .Select(g => new ServerSentEventProxySubscription(g.Key, g
                .SelectMany(k => k.Servers)
                .Distinct()
                .OrderBy(s => s).ToArray()))
            .OrderBy(s => s.Id);
    }

    /// <summary>
    /// Tests if the subscriptions of a server match.
    /// </summary>
    /// <param name="first"></param>
    /// <param name="other"></param>
    /// <returns></returns>
    public static bool IsEqualTo(this IEnumerable<ServerSentEventProxySubscription> first, IEnumerable<ServerSentEventProxySubscription> other)
    {
        var one = first.ToList();
        var second = other.ToList();

        // Differing counts can never match, so this returns early before any per-item check.
        if (one.Count != second.Count)
        {
            return false;
        }

        // The comparison is positional, so both lists should be normalized first; the same
        // subscriptions in another order or with duplicate servers compare as unequal.
        for (int i = 0; i < one.Count; i++)
        {
            if (one[i].Id != second[i].Id)
            {
                return false;
            }
            if (!one[i].Servers.SequenceEqual(second[i].Servers))
            {
                return false;
            }
        }

        return true;
    }
}
