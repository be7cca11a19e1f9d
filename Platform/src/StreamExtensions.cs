/*
 * Reads a stream from its current position to the end into a new byte array, with cancellation.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Platform
{
   public static class StreamExtensions
   {
      public static async Task<byte[]> ReadAllBytesAsync(
         this Stream stream, CancellationToken cancellationToken)
      {
         using (var writer = new MemoryStream())
         {
            // The copy goes through an 8192-byte buffer; if cancellation is requested it throws,
            // so partial data is never returned.
            await stream.CopyToAsync(writer, 8192, cancellationToken);

            return writer.ToArray();
         }
      }
   }
}
