/*
 * Orders enabled items by Position, then Name, and emits each item only after the still-pending
 * items named in its Requirements, recursively.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Platform;

public static class IDependentObjectExtensions
{
    public static IEnumerable<TItem> OrderByRequirements<TItem>(this IEnumerable<TItem> items) where TItem : IDependentObject {
        List<TItem> todo = items.Where(i => i.IsEnabled).OrderBy(i => i.Position).ThenBy(i => i.Name).ToList();
        while(true) {
            TItem item = todo.FirstOrDefault();
            if(item == null)
                break;
            foreach(TItem result in todo.OrderByRequirements(item))
                yield return result;
        }
    }

    private static IEnumerable<TItem> OrderByRequirements<TItem>(this IList<TItem> items, TItem item) where TItem : IDependentObject {
        // Removing the item before searching breaks cycles, because a requirement already taken is
        // no longer found. Names of disabled or absent items are ignored.
        items.Remove(item);
        while(true) {
            TItem requiredItem = items.FirstOrDefault(i => item.Requirements.Contains(i.Name));
            if(requiredItem == null)
                break;
            foreach(TItem result in items.OrderByRequirements(requiredItem))
                yield return result;
        }
        yield return item;
    }
}
