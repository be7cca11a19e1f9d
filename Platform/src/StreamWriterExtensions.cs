/*
 * Adds a cancellable flush to StreamWriter by calling its non-public FlushAsyncInternal method
 * through reflection.
 */
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Platform
{
   public static class StreamWriterExtensions
   {
      public static Task FlushAsync(this StreamWriter writer, CancellationToken cancellationToken)
      {
         // Passes two true flags and the token, then casts the returned object to Task.
         return (Task)writer.GetType().GetMethod("FlushAsyncInternal", BindingFlags.Instance|BindingFlags.NonPublic)
            .Invoke(writer, new object[] { true, true, cancellationToken });
      }
   }
}
