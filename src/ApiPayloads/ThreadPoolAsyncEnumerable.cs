/*
 * Wraps an async sequence so that each step of the source runs on the thread pool, not on the
 * caller's context. Items are still yielded to the consumer one at a time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace ApiPayloads
{
    internal static class ThreadPoolAsyncEnumerable
    {
        public static async IAsyncEnumerable<T> EnumerateOnThreadPool<T>(
            this IAsyncEnumerable<T> source,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var enumerator = source.GetAsyncEnumerator(cancellationToken);
            try
            {
                // The step is passed CancellationToken.None so Task.Run cannot drop a started
                // step. Cancellation reaches the source through the enumerator instead.
                while (await Task.Run(() => enumerator.MoveNextAsync().AsTask(), CancellationToken.None))
                {
                    yield return enumerator.Current;
                }
            }
            finally
            {
                // Runs even when the consumer stops early or a step throws, so the source is
                // always disposed.
                await Task.Run(() => enumerator.DisposeAsync().AsTask(), CancellationToken.None);
            }
        }
    }
}
