/*
 * Notification argument, built on ObservableAsyncArgument, that carries a DbContext and a string
 * tag.
 */
using Microsoft.EntityFrameworkCore;
using Platform.Services;

namespace Platform.EntityFramework.Models
{
    public class ChangingNotification : ObservableAsyncArgument
    {
        public DbContext Context { get; set; }

        public string Tag { get; set; }
    }
}
