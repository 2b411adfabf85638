/*
 * Each method returns a lazy async stream from a local iterator, so nothing runs until enumeration
 * starts, and a token passed through WithCancellation reaches every step. The two filters await a
 * key for each item in source order and track keys in a HashSet that is created fresh for each
 * enumeration.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace System.Linq;

internal static partial class AsyncEnumerable
{
    internal static IAsyncEnumerable<T> DistinctBy<T, TKey>(this IAsyncEnumerable<T> source, Func<T, CancellationToken, ValueTask<TKey>> keySelector, IEqualityComparer<TKey> comparer)
    {
        // Core is called without a token; [EnumeratorCancellation] binds the token the consumer
        // supplies.
        return Core();

        async IAsyncEnumerable<T> Core([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // With a case-insensitive comparer, keys "A" and "a" count as one, so only the first
            // such item passes.
            HashSet<TKey> keySet = new HashSet<TKey>(comparer);
            await using ConfiguredCancelableAsyncEnumerable<T>.Enumerator enumerator = source.WithCancellation(cancellationToken).ConfigureAwait(false).GetAsyncEnumerator();
            while (await enumerator.MoveNextAsync())
            {
                T item = enumerator.Current;
                TKey key = await keySelector(item, cancellationToken).ConfigureAwait(false);
                if (keySet.Add(key))
                {
                    yield return item;
                }
            }
        }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    internal static IAsyncEnumerable<T> Except<T, TKey>(this IAsyncEnumerable<T> source, IAsyncEnumerable<TKey> second, IEqualityComparer<TKey> comparer, Func<T, CancellationToken, ValueTask<TKey>> keySelector)
    {
        return Core();

        async IAsyncEnumerable<T> Core([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // All of the second stream is read into the set before any source item is fetched.
            HashSet<TKey> keySet = await second.ToHashSetAsync(comparer, cancellationToken).ConfigureAwait(false);
            await using ConfiguredCancelableAsyncEnumerable<T>.Enumerator enumerator = source.WithCancellation(cancellationToken).ConfigureAwait(false).GetAsyncEnumerator();
            while (await enumerator.MoveNextAsync())
            {
                T item = enumerator.Current;
                TKey key = await keySelector(item, cancellationToken).ConfigureAwait(false);
                // Add also records each yielded key, so repeats within the source are dropped too;
                // e.g. second {1} and source keys 1,2,2 yield one item.
                if (keySet.Add(key))
                {
                    yield return item;
                }
            }
        }
    }

    internal static IAsyncEnumerable<T> ToAsyncEnumerable<T>(this IEnumerable<T> source)
    {
        return Core();

        async IAsyncEnumerable<T> Core([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            using IEnumerator<T> enumerator = source.GetEnumerator();
            while (enumerator.MoveNext())
            {
                T item = enumerator.Current;
                // The item is already fetched, but a cancelled token stops it from being yielded.
                cancellationToken.ThrowIfCancellationRequested();
                yield return item;
            }
        }
    }
}
