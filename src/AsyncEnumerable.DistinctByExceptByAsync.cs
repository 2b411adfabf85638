/*
 * Extension methods that run lazily over asynchronous streams. Every method passes its
 * cancellation token to the source's enumeration and to any key selector. The methods that return
 * streams use local iterator functions, so nothing is read until the caller enumerates the result.
 * Each enumeration creates its own flag or set, so enumerating twice gives the same behaviour both
 * times.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace System.Linq
{
    internal static partial class AsyncEnumerable
    {
        /// <summary>
        /// Wraps the source so the given token applies to it; because of EnumeratorCancellation, a
        /// token the caller later supplies through WithCancellation is combined with this one.
        /// </summary>
        public static async IAsyncEnumerable<T> ToAsyncEnumerable<T>(
            this IAsyncEnumerable<T> source,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken
        )
        {
            await foreach (var element in source.WithCancellation(cancellationToken).ConfigureAwait(false))
                yield return element;
        }

        public static IAsyncEnumerable<T> AppendOrDefaultAsync<T>(
            this IAsyncEnumerable<T> source,
            T defaultValue
        )
        {
            // The iterator starts with a fresh flag on each enumeration, so an empty source yields
            // the default every time it is enumerated.
            async IAsyncEnumerable<T> AppendOrDefaultCoreAsync(
                [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default
            )
            {
                var hasYielded = false;

                await foreach (var element in source.WithCancellation(cancellationToken).ConfigureAwait(false))
                {
                    hasYielded = true;
                    yield return element;
                }

                // Only a source that yielded nothing reaches here with the flag false: [] becomes
                // [defaultValue], while [1, 2] stays [1, 2].
                if (!hasYielded)
                    yield return defaultValue;
            }

            return AppendOrDefaultCoreAsync();
        }

        /// <summary>
        /// Wraps the synchronous predicate in an already-completed ValueTask and ignores the token
        /// argument the async-predicate overload passes to it.
        /// </summary>
        public static ValueTask<bool> AnyAsync<T>(
            this IAsyncEnumerable<T> source,
            Func<T, bool> predicate,
            CancellationToken cancellationToken = default
        ) => source.AnyAsync(
            (item, _) => new ValueTask<bool>(predicate(item)),
            cancellationToken
        );

        public static IAsyncEnumerable<T> DistinctByAsync<T, TKey>(
            this IAsyncEnumerable<T> source,
            IEqualityComparer<TKey> comparer,
            Func<T, TKey> keySelector
        ) => source.DistinctByAsync(
            comparer,
            (item, _) => new ValueTask<TKey>(keySelector(item))
        );

        public static IAsyncEnumerable<T> DistinctByAsync<T, TKey>(
            this IAsyncEnumerable<T> source,
            IEqualityComparer<TKey> comparer,
            Func<T, CancellationToken, ValueTask<TKey>> keySelector
        )
        {
            async IAsyncEnumerable<T> DistinctByCoreAsync(
                [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default
            )
            {
                // The set of seen keys belongs to one enumeration and uses the caller's comparer
                // to decide which keys are equal.
                var visited = new HashSet<TKey>(comparer);

                await foreach (var element in source.WithCancellation(cancellationToken).ConfigureAwait(false))
                {
                    var key = await keySelector(element, cancellationToken).ConfigureAwait(false);

                    // Add returns false for a key already present, so the first item with each key
                    // wins: keys a, b, a yield only the first two items.
                    if (!visited.Add(key)) continue;

                    yield return element;
                }
            }

            return DistinctByCoreAsync();
        }

        public static IAsyncEnumerable<T> ExceptByAsync<T, TKey>(
            this IAsyncEnumerable<T> source,
            IAsyncEnumerable<TKey> second,
            IEqualityComparer<TKey> comparer,
            Func<T, TKey> keySelector
        ) => source.ExceptByAsync(
            second,
            comparer,
            (item, _) => new ValueTask<TKey>(keySelector(item))
        );

        public static IAsyncEnumerable<T> ExceptByAsync<T, TKey>(
            this IAsyncEnumerable<T> source,
            IAsyncEnumerable<TKey> second,
            IEqualityComparer<TKey> comparer,
            Func<T, CancellationToken, ValueTask<TKey>> keySelector
        )
        {
            async IAsyncEnumerable<T> ExceptByCoreAsync(
                [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default
            )
            {
                // The whole second stream is awaited into a set before the first source item is
                // requested.
                var buffer = await second.ToHashSetAsync(comparer, cancellationToken).ConfigureAwait(false);

                await foreach (var element in source.WithCancellation(cancellationToken).ConfigureAwait(false))
                {
                    var key = await keySelector(element, cancellationToken).ConfigureAwait(false);

                    // Source items are not de-duplicated here; every item whose key is missing
                    // from the set is yielded, repeats included.
                    if (buffer.Contains(key)) continue;

                    yield return element;
                }
            }

            return ExceptByCoreAsync();
        }
    }
}
