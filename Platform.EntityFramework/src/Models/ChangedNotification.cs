/*
 * Notification argument, built on ObservableAsyncArgument, that carries a DbContext, a string tag
 * and an array of entity/state items.
 */
using Microsoft.EntityFrameworkCore;
using Platform.Services;

namespace Platform.EntityFramework.Models
{
    public class ChangedNotification : ObservableAsyncArgument
    {
        public DbContext Context { get; set; }

        public string Tag { get; set; }

        public ChangedNotificationItem[] Notifications { get; set; }
    }
}
