/*
 * Wraps asynchronous sequences in lazy enumerables that join two sources, swap an empty source for
 * a single fallback value, or drop elements whose asynchronously computed key repeats. Nothing
 * runs until a consumer enumerates, and each enumeration passes its cancellation token to every
 * source and to the key selector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace System.Linq;

// Allows enumerating asynchronous enumerables with LINQ internally without doing it manually.
internal static partial class AsyncEnumerable
{
    // LINQ's "Concat" over IAsyncEnumerable.
    // Lazily enumerates the first async enumerable and then the second one.
    private sealed class ConcatAsyncEnumerable<T>(
        IAsyncEnumerable<T> source,
        IAsyncEnumerable<T> second
    ) : IAsyncEnumerable<T>
    {
        /// <summary>
        /// Each call starts a fresh pass over both sources, so enumerating the result twice
        /// enumerates the sources twice.
        /// </summary>
        public async IAsyncEnumerator<T> GetAsyncEnumerator(
            CancellationToken cancellationToken = default
        )
        {
            await foreach (
                var element in source.WithCancellation(cancellationToken).ConfigureAwait(false)
            )
                yield return element;

            // The second source starts only after the first finishes; if the first throws or is
            // cancelled, the second is never enumerated.
            await foreach (
                var element in second.WithCancellation(cancellationToken).ConfigureAwait(false)
            )
                yield return element;
        }
    }

    // LINQ's "DefaultIfEmpty" over IAsyncEnumerable.
    // Always returns at least one element which is either the element itself or the default value.
    private sealed class DefaultIfEmptyAsyncEnumerable<T>(
        IAsyncEnumerable<T> source,
        T defaultValue
    ) : IAsyncEnumerable<T>
    {
        public async IAsyncEnumerator<T> GetAsyncEnumerator(
            CancellationToken cancellationToken = default
        )
        {
            // The flag is local to each enumeration, so a source yielding 1, 2 gives 1, 2, and an
            // empty source gives only defaultValue.
            var hasElement = false;
            await foreach (
                var element in source.WithCancellation(cancellationToken).ConfigureAwait(false)
            )
            {
                hasElement = true;
                yield return element;
            }

            if (!hasElement)
                yield return defaultValue;
        }
    }

    // LINQ's "DistinctBy" over IAsyncEnumerable.
    // Uses the provided key selector function for determining element equality.
    // Supports an asynchronous key selector function.
    private sealed class DistinctByAsyncEnumerable<T, TKey>(
        IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<TKey>> keySelector,
        IEqualityComparer<TKey> comparer
    ) : IAsyncEnumerable<T>
    {
        public async IAsyncEnumerator<T> GetAsyncEnumerator(
            CancellationToken cancellationToken = default
        )
        {
            // The set is new for each enumeration and holds every distinct key until that
            // enumeration ends.
            var seenKeys = new HashSet<TKey>(comparer);
            await foreach (
                var element in source.WithCancellation(cancellationToken).ConfigureAwait(false)
            )
            {
                // The key selector is awaited once per element, in order, before the next element
                // is pulled from the source.
                var elementKey = await keySelector(element, cancellationToken).ConfigureAwait(false);
                // Add returns false for a key the comparer already holds, so only the first
                // element per key is yielded; keys a, b, a keep the first two elements.
                if (seenKeys.Add(elementKey))
                    yield return element;
            }
        }
    }
}
