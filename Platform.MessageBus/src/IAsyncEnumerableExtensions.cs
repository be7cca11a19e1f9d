/*
 * Passes incoming messages through one by one, but stops with a MessageBusRemoteErrorException at
 * the first message whose header names an error type.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Platform.MessageBus.Models;

namespace Platform.MessageBus
{
    internal static class IAsyncEnumerableExtensions
    {
        public static async IAsyncEnumerable<IncomingMessage> ThrowOnErrorResponse(this IAsyncEnumerable<IncomingMessage> stream, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // The caller's token reaches the source stream through WithCancellation, because of
            // the EnumeratorCancellation attribute.
            await foreach (var item in stream.WithCancellation(cancellationToken))
            {
                var messageHeader = item.MessageHeader;
                // A missing header or an empty error type counts as success, and the message is
                // yielded.
                if (!string.IsNullOrEmpty(messageHeader?.ErrorType))
                {
                    throw new MessageBusRemoteErrorException(messageHeader.ErrorType, messageHeader.ErrorMessage);
                }

                yield return item;
            }
        }
    }
}
