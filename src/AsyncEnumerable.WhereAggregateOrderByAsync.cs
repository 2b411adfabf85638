/*
 * Adds LINQ-style operators for asynchronous streams and async-key sorting for ordinary sequences.
 * Most methods take plain synchronous delegates, wrap each result in an already-completed
 * ValueTask and forward to the same-named overload whose delegates also receive a
 * CancellationToken, so each operator's logic lives in one place. The sorting methods await every
 * key one at a time in source order, then give the precomputed keys to the ordinary System.Linq
 * sort. The stream methods are async iterators that get their token from WithCancellation through
 * EnumeratorCancellation.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace System.Linq;

internal static partial class AsyncEnumerable
{
    /// <summary>
    /// Each synchronous selector is wrapped so it can be awaited; the discarded second argument is
    /// the token, which synchronous code cannot observe.
    /// </summary>
    public static IAsyncEnumerable<TResult> Join<T, TInner, TKey, TResult>(
        this IAsyncEnumerable<T> source,
        IAsyncEnumerable<TInner> inner,
        Func<T, TKey> outerKeySelector,
        Func<TInner, TKey> innerKeySelector,
        Func<T, TInner, TResult> resultSelector)
    {
        return source.Join(
            inner,
            (outerItem, _) => new ValueTask<TKey>(outerKeySelector(outerItem)),
            (innerItem, _) => new ValueTask<TKey>(innerKeySelector(innerItem)),
            (outerItem, innerItem, _) => new ValueTask<TResult>(resultSelector(outerItem, innerItem))
        );
    }

    /// <summary>
    /// Forwards to the overload that yields (outer, inner) tuples instead of a projected result.
    /// </summary>
    public static IAsyncEnumerable<(T, TInner)> Join<T, TInner, TKey>(
        this IAsyncEnumerable<T> source,
        IAsyncEnumerable<TInner> inner,
        Func<T, TKey> outerKeySelector,
        Func<TInner, TKey> innerKeySelector)
    {
        return source.Join(
            inner,
            (outerItem, _) => new ValueTask<TKey>(outerKeySelector(outerItem)),
            (innerItem, _) => new ValueTask<TKey>(innerKeySelector(innerItem))
        );
    }

    public static IAsyncEnumerable<(T, TInner)> Join<T, TInner, TKey>(
        this IAsyncEnumerable<T> source,
        IAsyncEnumerable<TInner> inner,
        Func<T, CancellationToken, ValueTask<TKey>> outerKeySelector,
        Func<TInner, CancellationToken, ValueTask<TKey>> innerKeySelector)
    {
        return source.Join(
            inner,
            outerKeySelector,
            innerKeySelector,
            (outerItem, innerItem, _) => new ValueTask<(T, TInner)>((outerItem, innerItem))
        );
    }

    public static IAsyncEnumerable<T> WhereAsync<T>(
        this IAsyncEnumerable<T> source,
        Func<T, bool> predicate)
    {
        return source.WhereAsync((item, _) => new ValueTask<bool>(predicate(item)));
    }

    public static IAsyncEnumerable<T> WhereAsync<T>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<bool>> predicate)
    {
        return Core();

        async IAsyncEnumerable<T> Core([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await foreach (var item in source.ConfigureAwait(false).WithCancellation(cancellationToken))
            {
                if (await predicate(item, cancellationToken).ConfigureAwait(false))
                    yield return item;
            }
        }
    }

    public static ValueTask<bool> AllAsync<T>(
        this IAsyncEnumerable<T> source,
        Func<T, bool> predicate,
        CancellationToken cancellationToken = default)
    {
        return source.AllAsync((item, _) => new ValueTask<bool>(predicate(item)), cancellationToken);
    }

    /// <summary>
    /// Returns at the first match without reading further items; an empty source gives false.
    /// </summary>
    public static async ValueTask<bool> AnyAsync<T>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<bool>> predicate,
        CancellationToken cancellationToken = default)
    {
        await foreach (var item in source.ConfigureAwait(false).WithCancellation(cancellationToken))
        {
            if (await predicate(item, cancellationToken).ConfigureAwait(false))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns at the first item that fails the predicate; an empty source gives true.
    /// </summary>
    public static async ValueTask<bool> AllAsync<T>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<bool>> predicate,
        CancellationToken cancellationToken = default)
    {
        await foreach (var item in source.ConfigureAwait(false).WithCancellation(cancellationToken))
        {
            if (!await predicate(item, cancellationToken).ConfigureAwait(false))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Both delegates are wrapped, and the token goes only to the forwarded call, because the
    /// wrapped delegates ignore their token argument.
    /// </summary>
    public static ValueTask<TResult> AggregateAsync<T, TAccumulate, TResult>(
        this IAsyncEnumerable<T> source,
        TAccumulate seed,
        Func<TAccumulate, T, TAccumulate> func,
        Func<TAccumulate, TResult> resultSelector,
        CancellationToken cancellationToken = default)
    {
        return source.AggregateAsync(
            seed,
            (acc, item, _) => new ValueTask<TAccumulate>(func(acc, item)),
            (acc, _) => new ValueTask<TResult>(resultSelector(acc)),
            cancellationToken
        );
    }

    public static async ValueTask<TResult> AggregateAsync<T, TAccumulate, TResult>(
        this IAsyncEnumerable<T> source,
        TAccumulate seed,
        Func<TAccumulate, T, CancellationToken, ValueTask<TAccumulate>> func,
        Func<TAccumulate, CancellationToken, ValueTask<TResult>> resultSelector,
        CancellationToken cancellationToken = default)
    {
        // Each step is awaited before the next item is read, so func sees the items in source
        // order.
        var accumulate = seed;
        await foreach (var item in source.ConfigureAwait(false).WithCancellation(cancellationToken))
            accumulate = await func(accumulate, item, cancellationToken).ConfigureAwait(false);

        return await resultSelector(accumulate, cancellationToken).ConfigureAwait(false);
    }

    public static ValueTask<IOrderedEnumerable<T>> OrderByAsync<T, TKey>(
        this IEnumerable<T> source,
        Func<T, TKey> keySelector,
        CancellationToken cancellationToken = default)
    {
        return source.OrderByAsync((item, _) => new ValueTask<TKey>(keySelector(item)), cancellationToken);
    }

    public static ValueTask<IOrderedEnumerable<T>> OrderByAsync<T, TKey>(
        this IEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<TKey>> keySelector,
        CancellationToken cancellationToken = default)
    {
        return source.OrderByAsync(keySelector, Comparer<TKey>.Default, cancellationToken);
    }

    /// <summary>
    /// Forwards to the overload below, which does the key precomputation with the supplied
    /// comparer.
    /// </summary>
    public static ValueTask<IOrderedEnumerable<T>> OrderByAsync<T, TKey>(
        this IEnumerable<T> source,
        Func<T, TKey> keySelector,
        IComparer<TKey> comparer,
        CancellationToken cancellationToken = default)
    {
        return source.OrderByAsync((item, _) => new ValueTask<TKey>(keySelector(item)), comparer, cancellationToken);
    }

    public static ValueTask<IOrderedEnumerable<T>> OrderByAsync<T, TKey>(
        this IEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<TKey>> keySelector,
        IComparer<TKey> comparer,
        CancellationToken cancellationToken = default)
    {
        // The local function does the awaiting, so the outer method only builds and returns its
        // ValueTask.
        return SortAsync(source, cancellationToken);

        async ValueTask<IOrderedEnumerable<T>> SortAsync(
            IEnumerable<T> items,
            CancellationToken cancellationToken)
        {
            // Keys are awaited strictly one after another in source order, so keys[i] always
            // belongs to the i-th item.
            var keys = new List<TKey>();

            // The source is enumerated here and again by OrderBy, so both passes must yield the
            // same items in the same order or keys get paired with the wrong items.
            foreach (var item in items)
                keys.Add(await keySelector(item, cancellationToken).ConfigureAwait(false));

            var index = 0;
            // This relies on OrderBy asking for each item's key once, in source order, on every
            // enumeration; the index wraps so each enumeration starts again at keys[0]. For
            // example, items a, b, c with keys 3, 1, 2 get keys[0], keys[1] and keys[2] in turn,
            // and the sorted result is b, c, a.
            return items.OrderBy(_ => keys[index++ % keys.Count], comparer);
        }
    }

    public static ValueTask<IOrderedEnumerable<T>> OrderByDescendingAsync<T, TKey>(
        this IEnumerable<T> source,
        Func<T, TKey> keySelector,
        CancellationToken cancellationToken = default)
    {
        return source.OrderByDescendingAsync((item, _) => new ValueTask<TKey>(keySelector(item)), cancellationToken);
    }

    public static ValueTask<IOrderedEnumerable<T>> OrderByDescendingAsync<T, TKey>(
        this IEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<TKey>> keySelector,
        CancellationToken cancellationToken = default)
    {
        return source.OrderByDescendingAsync(keySelector, Comparer<TKey>.Default, cancellationToken);
    }

    public static ValueTask<IOrderedEnumerable<T>> OrderByDescendingAsync<T, TKey>(
        this IEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<TKey>> keySelector,
        IComparer<TKey> comparer,
        CancellationToken cancellationToken = default)
    {
        // Same structure as the ascending version, differing only in the final OrderByDescending
        // call.
        return SortAsync(source, cancellationToken);

        async ValueTask<IOrderedEnumerable<T>> SortAsync(
            IEnumerable<T> items,
            CancellationToken cancellationToken)
        {
            var keys = new List<TKey>();

            foreach (var item in items)
                keys.Add(await keySelector(item, cancellationToken).ConfigureAwait(false));

            var index = 0;
            // With items a, b, c and keys 3, 1, 2, the descending order is a, c, b.
            return items.OrderByDescending(_ => keys[index++ % keys.Count], comparer);
        }
    }

    public static ValueTask<IOrderedEnumerable<T>> OrderByDescendingAsync<T, TKey>(
        this IEnumerable<T> source,
        Func<T, TKey> keySelector,
        IComparer<TKey> comparer,
        CancellationToken cancellationToken = default)
    {
        return source.OrderByDescendingAsync((item, _) => new ValueTask<TKey>(keySelector(item)), comparer, cancellationToken);
    }

    public static IAsyncEnumerable<T> PrependAsync<T>(
        this IAsyncEnumerable<T> source,
        T element)
    {
        // Nothing runs until the returned stream is enumerated, and the enumerating caller's token
        // reaches Core through EnumeratorCancellation.
        return Core();

        async IAsyncEnumerable<T> Core([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The element is yielded before the source is touched, so it appears even when the
            // source is empty or later throws.
            yield return element;

            await foreach (var item in source.ConfigureAwait(false).WithCancellation(cancellationToken))
                yield return item;
        }
    }

    public static IAsyncEnumerable<T> AsReversedAsync<T>(
        this IAsyncEnumerable<T> source)
    {
        return Core();

        async IAsyncEnumerable<T> Core([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The whole source is buffered before anything is yielded, so memory grows with its
            // length and nothing comes out until it completes; an empty source yields nothing.
            var buffer = await source.ToListAsync(cancellationToken).ConfigureAwait(false);

            for (var i = buffer.Count - 1; i >= 0; i--)
                yield return buffer[i];
        }
    }

    public static IAsyncEnumerable<TResult> SelectAsync<T, TResult>(
        this IAsyncEnumerable<T> source,
        Func<T, int, CancellationToken, ValueTask<TResult>> selector)
    {
        return Core();

        async IAsyncEnumerable<TResult> Core([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The counter is local to each enumeration, so every fresh enumeration starts again at
            // zero.
            var index = 0;
            await foreach (var item in source.ConfigureAwait(false).WithCancellation(cancellationToken))
            {
                yield return await selector(item, index, cancellationToken).ConfigureAwait(false);
                // The increment runs only after the consumer asks for the next item, so items x
                // and y are passed to the selector as (x, 0) and (y, 1).
                index++;
            }
        }
    }
}
