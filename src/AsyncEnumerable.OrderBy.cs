/*
 * Makes the ordered stream enumerable: each enumeration awaits the whole source into a list,
 * passes it to _sort, and yields the resulting sequence item by item.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace System.Linq;

// An async stream whose items come out sorted; OrderBy and OrderByDescending return it.
internal interface IOrderedAsyncEnumerable<out T> : IAsyncEnumerable<T>
{
}

internal static partial class AsyncEnumerable
{
    public static IOrderedAsyncEnumerable<T> OrderBy<T, TKey>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<TKey>> keySelector,
        IComparer<TKey>? comparer = null)
    {
        return new OrderedAsyncEnumerable<T>(
            source,
            (items, cancellationToken) => items.OrderByAsync(keySelector, comparer ?? Comparer<TKey>.Default, cancellationToken)
        );
    }

    public static IOrderedAsyncEnumerable<T> OrderByDescending<T, TKey>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<TKey>> keySelector,
        IComparer<TKey>? comparer = null)
    {
        return new OrderedAsyncEnumerable<T>(
            source,
            (items, cancellationToken) => items.OrderByDescendingAsync(keySelector, comparer ?? Comparer<TKey>.Default, cancellationToken)
        );
    }

    private sealed class OrderedAsyncEnumerable<T>(
        IAsyncEnumerable<T> source,
        Func<IEnumerable<T>, CancellationToken, ValueTask<IOrderedEnumerable<T>>> sort
    ) : IOrderedAsyncEnumerable<T>
    {
        private readonly Func<IEnumerable<T>, CancellationToken, ValueTask<IOrderedEnumerable<T>>> _sort = sort;

        public async IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        {
            var items = await ToListAsync(source, cancellationToken).ConfigureAwait(false);
            // Ordering starts only after the source is fully buffered, so no item is yielded
            // before the source ends.
            var sortedSource = await _sort(items, cancellationToken).ConfigureAwait(false);

            using var sortedSourceEnumerator = sortedSource.GetEnumerator();
            while (sortedSourceEnumerator.MoveNext())
                yield return sortedSourceEnumerator.Current;
        }
    }
}
