/*
 * Checks that a second Attach of the same entity, and a Detach of an unattached one, throw exactly
 * System.Exception, and that an entity can be attached again after Detach.
 */
using Platform.Blazor.ChangeTracker;

namespace Components.Tests;

public class ChangeTrackerTests
{
    [Fact]
    public void An_entity_is_attached_once_until_it_is_detached()
    {
        var tracker = new ChangeTracker();
        var entity = new object();

        Assert.Throws<Exception>(() => tracker.Detach(entity));
        Assert.Same(entity, tracker.Attach(entity).CurrentEntry);
        Assert.Throws<Exception>(() => tracker.Attach(entity));

        tracker.Detach(entity);
        Assert.Throws<Exception>(() => tracker.Detach(entity));
        Assert.NotNull(tracker.Attach(entity));
    }
}
