/*
 * Joins two asynchronous streams on keys from awaited selectors, and puts one item before a
 * stream. Both methods return a local async iterator, so nothing runs until enumeration, and a
 * token given through WithCancellation reaches the iterator and every selector.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace System.Linq;

internal static partial class AsyncEnumerable
{
    public static IAsyncEnumerable<TResult> Join<T, TInner, TKey, TResult>(
        this IAsyncEnumerable<T> source, IAsyncEnumerable<TInner> inner, Func<T, CancellationToken, ValueTask<TKey>> outerKeySelector,
        Func<TInner, CancellationToken, ValueTask<TKey>> innerKeySelector, Func<T, TInner, CancellationToken, ValueTask<TResult>> resultSelector,
        IEqualityComparer<TKey>? comparer = null)
    {
        return JoinCore();

        async IAsyncEnumerable<TResult> JoinCore([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            List<(TKey Key, TInner Element)> innerItems = new List<(TKey, TInner)>();
            // The whole inner stream is read and keyed before the first source item is requested,
            // so an endless inner stream yields nothing.
            await foreach (var innerItem in inner.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                TKey innerKey = await innerKeySelector(innerItem, cancellationToken).ConfigureAwait(false);
                innerItems.Add((innerKey, innerItem));
            }

            // The lookup keeps each key's inner items in arrival order, so one source item's
            // results follow the inner stream's order, and a key with no match gives an empty
            // group.
            ILookup<TKey, TInner> innerLookup = innerItems.ToLookup(item => item.Key, item => item.Element, comparer);

            await foreach (var sourceItem in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                TKey outerKey = await outerKeySelector(sourceItem, cancellationToken).ConfigureAwait(false);
                // A null outer key yields nothing, even when inner items had null keys.
                if (outerKey == null)
                    continue;

                foreach (var matchingItem in innerLookup[outerKey])
                {
                    yield return await resultSelector(sourceItem, matchingItem, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }

    public static IAsyncEnumerable<T> Prepend<T>(this IAsyncEnumerable<T> source, T element)
    {
        return PrependCore();

        async IAsyncEnumerable<T> PrependCore([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // This item comes before the source is touched, so a consumer that stops after it
            // never enumerates the source.
            yield return element;

            await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                yield return item;
            }
        }
    }
}
