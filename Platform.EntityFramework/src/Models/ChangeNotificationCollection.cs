/*
 * Groups change notifications with the DbContext they came from and a free-form tag, as an
 * ObservableAsyncArgument subtype with settable properties.
 */
using Microsoft.EntityFrameworkCore;
using Platform.Implementation;

namespace Platform.EntityFramework.Models
{
    public class ChangeNotificationCollection : ObservableAsyncArgument
    {
        public DbContext              Context       { get; set; }
        public string                 Tag           { get; set; }
        public ChangeNotification[] Notifications { get; set; }
    }
}
