/*
 * Adapts plain, indexed and cancellable selectors into one shape that takes an item, its index and
 * a token and returns a ValueTask, so the flattening classes can call any of them the same way.
 * The two SelectMany classes pair each source item with its position, get an inner collection for
 * it, then run the result selector on every inner item. All fields must be set before Enumerate is
 * called.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace System.Linq;

internal static partial class AsyncEnumerable
{
    /// <summary>
    /// Wraps a synchronous (item, index) selector in an already-completed ValueTask and ignores the
    /// token.
    /// </summary>
    private sealed class IndexedSelectorAdapter<T, TResult>
    {
        public Func<T, int, TResult> selector;

        internal ValueTask<TResult> Invoke(T item, int index, CancellationToken _)
        {
            return new ValueTask<TResult>(selector(item, index));
        }
    }

    /// <summary>
    /// Drops the index and passes the token on to an already asynchronous selector.
    /// </summary>
    private sealed class CancellableSelectorAdapter<T, TResult>
    {
        public Func<T, CancellationToken, ValueTask<TResult>> selector;

        internal ValueTask<TResult> Invoke(T item, int _, CancellationToken ct)
        {
            return selector(item, ct);
        }
    }

    /// <summary>
    /// Ignores both index and token and calls the selector with the item alone.
    /// </summary>
    private sealed class PlainSelectorAdapter<T, TResult>
    {
        public Func<T, TResult> selector;

        internal ValueTask<TResult> Invoke(T item, int index, CancellationToken cancellationToken)
        {
            return new ValueTask<TResult>(selector(item));
        }
    }

    public static IAsyncEnumerable<TResult> Select<T, TResult>(
        this IAsyncEnumerable<T> source,
        Func<T, TResult> selector)
    {
        return source.SelectAsync(new PlainSelectorAdapter<T, TResult> { selector = selector }.Invoke);
    }

    /// <summary>
    /// Pairs each item with its position; SelectAsync counts from 0 afresh for every enumeration.
    /// </summary>
    private static IAsyncEnumerable<(int Index, T Item)> Index<T>(IAsyncEnumerable<T> source)
    {
        return source.SelectAsync((item, index, _) => new ValueTask<(int Index, T Item)>((index, item)));
    }

    public static IAsyncEnumerable<TResult> SelectMany<T, TCollection, TResult>(
        this IAsyncEnumerable<T> source,
        Func<T, IEnumerable<TCollection>> collectionSelector,
        Func<T, TCollection, TResult> resultSelector)
    {
        return new SyncCollectionSelectMany<T, TCollection, TResult>
        {
            source = source,
            collectionSelector = new PlainSelectorAdapter<T, IEnumerable<TCollection>> { selector = collectionSelector }.Invoke,
            resultSelector = (item, collectionItem, _) => new ValueTask<TResult>(resultSelector(item, collectionItem)),
        }.Enumerate();
    }

    public static IAsyncEnumerable<TResult> SelectMany<T, TCollection, TResult>(
        this IAsyncEnumerable<T> source,
        Func<T, int, IEnumerable<TCollection>> collectionSelector,
        Func<T, TCollection, TResult> resultSelector)
    {
        return new SyncCollectionSelectMany<T, TCollection, TResult>
        {
            source = source,
            collectionSelector = new IndexedSelectorAdapter<T, IEnumerable<TCollection>> { selector = collectionSelector }.Invoke,
            resultSelector = (item, collectionItem, _) => new ValueTask<TResult>(resultSelector(item, collectionItem)),
        }.Enumerate();
    }

    public static IAsyncEnumerable<TResult> SelectMany<T, TCollection, TResult>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<IEnumerable<TCollection>>> collectionSelector,
        Func<T, TCollection, CancellationToken, ValueTask<TResult>> resultSelector)
    {
        return new SyncCollectionSelectMany<T, TCollection, TResult>
        {
            source = source,
            collectionSelector = new CancellableSelectorAdapter<T, IEnumerable<TCollection>> { selector = collectionSelector }.Invoke,
            resultSelector = resultSelector,
        }.Enumerate();
    }

    public static IAsyncEnumerable<TResult> SelectMany<T, TCollection, TResult>(
        this IAsyncEnumerable<T> source,
        Func<T, int, IAsyncEnumerable<TCollection>> collectionSelector,
        Func<T, TCollection, TResult> resultSelector)
    {
        return new AsyncCollectionSelectMany<T, TCollection, TResult>
        {
            source = source,
            collectionSelector = collectionSelector,
            resultSelector = (item, collectionItem, _) => new ValueTask<TResult>(resultSelector(item, collectionItem)),
        }.Enumerate();
    }

    private sealed class SyncCollectionSelectMany<T, TCollection, TResult>
    {
        public IAsyncEnumerable<T> source;
        public Func<T, int, CancellationToken, ValueTask<IEnumerable<TCollection>>> collectionSelector;
        public Func<T, TCollection, CancellationToken, ValueTask<TResult>> resultSelector;

        internal async IAsyncEnumerable<TResult> Enumerate([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // WithCancellation carries Enumerate's token, combined with any token given to
            // GetAsyncEnumerator, into the indexed walk of the source.
            await foreach ((int index, T item) in Index(source).WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                IEnumerable<TCollection> collection = await collectionSelector(item, index, cancellationToken).ConfigureAwait(false);

                using IEnumerator<TCollection> enumerator = collection.GetEnumerator();
                // The inner collection is walked synchronously, and an empty one yields nothing
                // for that item.
                while (enumerator.MoveNext())
                {
                    TCollection collectionItem = enumerator.Current;
                    // Each result is awaited before it is yielded, so output keeps source order,
                    // then inner order.
                    yield return await resultSelector(item, collectionItem, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }

    private sealed class AsyncCollectionSelectMany<T, TCollection, TResult>
    {
        public IAsyncEnumerable<T> source;
        public Func<T, int, IAsyncEnumerable<TCollection>> collectionSelector;
        public Func<T, TCollection, CancellationToken, ValueTask<TResult>> resultSelector;

        internal async IAsyncEnumerable<TResult> Enumerate([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await foreach ((int index, T item) in Index(source).WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                // The inner async stream gets the same token, so cancelling stops both loops.
                await foreach (TCollection collectionItem in collectionSelector(item, index).WithCancellation(cancellationToken).ConfigureAwait(false))
                {
                    yield return await resultSelector(item, collectionItem, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
