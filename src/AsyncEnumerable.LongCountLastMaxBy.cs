/*
 * Provides awaitable LINQ-style operators over IAsyncEnumerable sequences: counting matches,
 * taking the last match and picking the item with the largest key. Every operator enumerates the
 * whole source once. It passes the caller's cancellation token both to the enumerator, through
 * WithCancellation, and to each awaited predicate or key selector. The synchronous LongCountAsync
 * overloads adapt their delegates and forward to the asynchronous-predicate version.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace System.Linq;

internal static partial class AsyncEnumerable
{
    /// <summary>
    /// Awaits the predicate once per item, in source order, and adds one for each true result.
    /// </summary>
    public static async ValueTask<long> LongCountAsync<T>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<bool>> predicate,
        CancellationToken cancellationToken)
    {
        MemberPolyfills_Net60_ArgumentNullException.ThrowIfNull(source);
        MemberPolyfills_Net60_ArgumentNullException.ThrowIfNull(predicate);
        long count = 0;
        await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            if (await predicate(item, cancellationToken).ConfigureAwait(false))
            {
                // The checked addition makes a count past long.MaxValue throw OverflowException
                // instead of wrapping to a negative number.
                count = checked(count + 1);
            }
        }
        return count;
    }

    public static async ValueTask<long> LongCountAsync<T>(this IAsyncEnumerable<T> source, Func<T, bool> predicate, CancellationToken cancellationToken)
    {
        // Wraps the synchronous predicate in an already-completed ValueTask and ignores the
        // per-item token.
        return await LongCountAsync(source, (item, _) => new ValueTask<bool>(predicate(item)), cancellationToken).ConfigureAwait(false);
    }

    public static async ValueTask<long> LongCountAsync<T>(
        this IAsyncEnumerable<T> source,
        CancellationToken cancellationToken)
    {
        // The always-true predicate counts every item, so an empty source yields 0.
        return await LongCountAsync(source, _ => true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The result is overwritten on every match, so the last match wins. The flag tells a matching
    /// default value apart from no match at all.
    /// </summary>
    public static async ValueTask<T> LastAsync<T>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<bool>> predicate,
        CancellationToken cancellationToken)
    {
        MemberPolyfills_Net60_ArgumentNullException.ThrowIfNull(source);
        MemberPolyfills_Net60_ArgumentNullException.ThrowIfNull(predicate);
        var found = false;
        var result = default(T)!;
        await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            if (await predicate(item, cancellationToken).ConfigureAwait(false))
            {
                result = item;
                found = true;
            }
        }
        // An empty source and a source with no matching item both end here.
        if (!found)
        {
            throw new InvalidOperationException("Sequence contains no matching element.");
        }
        return result;
    }

    public static async ValueTask<T> LastOrDefaultAsync<T>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<bool>> predicate,
        T defaultValue,
        CancellationToken cancellationToken)
    {
        MemberPolyfills_Net60_ArgumentNullException.ThrowIfNull(source);
        MemberPolyfills_Net60_ArgumentNullException.ThrowIfNull(predicate);
        var found = false;
        var result = default(T)!;
        await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            if (await predicate(item, cancellationToken).ConfigureAwait(false))
            {
                result = item;
                found = true;
            }
        }
        // For items 1, 2, 3 and an odd-number predicate, this returns 3. With no match it returns
        // the caller's defaultValue rather than default(T).
        return found ? result : defaultValue;
    }

    public static async ValueTask<T> MaxByAsync<T, TKey>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<TKey>> keySelector,
        CancellationToken cancellationToken,
        IComparer<TKey>? comparer)
    {
        MemberPolyfills_Net60_ArgumentNullException.ThrowIfNull(source);
        MemberPolyfills_Net60_ArgumentNullException.ThrowIfNull(keySelector);
        var found = false;
        var hasMax = false;
        T maxObj = default!;
        TKey maxKey = default!;
        await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            var key = await keySelector(item, cancellationToken).ConfigureAwait(false);
            // The first item is kept as a fallback, so if every key is null, the first item is
            // returned.
            if (!found)
            {
                maxObj = item;
                found = true;
            }
            // Null keys never become the maximum, so the comparer only ever sees non-null keys.
            if (key != null)
            {
                // Because the comparison is strictly greater, ties keep the earliest item: keys 2,
                // 5, 5 select the second item.
                if (!hasMax || (comparer ?? Comparer<TKey>.Default).Compare(key, maxKey) > 0)
                {
                    maxObj = item;
                    maxKey = key;
                    hasMax = true;
                }
            }
        }
        if (!found)
        {
            // An empty source throws only when T is a non-nullable value type. Otherwise it
            // returns null.
            if (default(T) != null)
            {
                throw new InvalidOperationException("Sequence contains no elements.");
            }
        }
        return maxObj;
    }

    /// <summary>
    /// Buffers every item, in source order, into a new list.
    /// </summary>
    public static async ValueTask<List<T>> ToListAsync<T>(
        this IAsyncEnumerable<T> source,
        CancellationToken cancellationToken = default)
    {
        MemberPolyfills_Net60_ArgumentNullException.ThrowIfNull(source);
        var list = new List<T>();
        await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            list.Add(item);
        return list;
    }

    /// <summary>
    /// Buffers every item into a new set that uses the comparer, so repeats are kept once.
    /// </summary>
    public static async ValueTask<HashSet<T>> ToHashSetAsync<T>(
        this IAsyncEnumerable<T> source,
        IEqualityComparer<T>? comparer = null,
        CancellationToken cancellationToken = default)
    {
        MemberPolyfills_Net60_ArgumentNullException.ThrowIfNull(source);
        var set = new HashSet<T>(comparer);
        await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            set.Add(item);
        return set;
    }
}
