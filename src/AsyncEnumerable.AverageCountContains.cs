/*
 * Averages, counts and searches asynchronous sequences, with each call walking its source once
 * through an enumerator that carries the caller's cancellation token and is disposed on every
 * exit. The non-nullable averages project to nullable values and reuse the nullable overloads,
 * turning their null "nothing to average" result into an InvalidOperationException. The counting
 * overloads all funnel into the asynchronous-predicate version, wrapping simpler predicates.
 * ContainsAsync stops at the first element the comparer deems equal.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace System.Linq;

internal static partial class AsyncEnumerable
{
    public static async ValueTask<float> AverageAsync(
        this IAsyncEnumerable<float> source,
        CancellationToken cancellationToken = default)
    {
        // The projected values are never null, so a null average here can only mean the source was
        // empty.
        var average = await source.Select(item => (float?) item).AverageAsync(cancellationToken)
            .ConfigureAwait(false);

        if (average is null)
            throw new InvalidOperationException("Sequence contains no elements.");

        return average.Value;
    }

    public static async ValueTask<decimal> AverageAsync(
        this IAsyncEnumerable<decimal> source,
        CancellationToken cancellationToken = default)
    {
        var average = await source.Select(item => (decimal?) item).AverageAsync(cancellationToken)
            .ConfigureAwait(false);

        if (average is null)
            throw new InvalidOperationException("Sequence contains no elements.");

        return average.Value;
    }

    public static async ValueTask<float?> AverageAsync(
        this IAsyncEnumerable<float?> source,
        CancellationToken cancellationToken = default)
    {
        MemberPolyfills_Net60_ArgumentNullException.ThrowIfNull(source);

        // The float values are summed in double and narrowed only at the end, so many small floats
        // lose less precision; for 1, 2 and null the sum is 3, the count is 2 and the result is
        // 1.5f.
        double sum = 0;
        long count = 0;

        await using var enumerator = source
            .WithCancellation(cancellationToken)
            .ConfigureAwait(false)
            .GetAsyncEnumerator();

        while (await enumerator.MoveNextAsync())
        {
            // Null elements add to neither the sum nor the count, so a sequence holding only nulls
            // yields null, just as an empty one does.
            if (enumerator.Current is not { } value)
                continue;

            sum += value;
            count++;
        }

        return count > 0 ? (float?) (sum / count) : null;
    }

    public static async ValueTask<decimal?> AverageAsync(
        this IAsyncEnumerable<decimal?> source,
        CancellationToken cancellationToken = default)
    {
        MemberPolyfills_Net60_ArgumentNullException.ThrowIfNull(source);

        // The decimal sum is kept in decimal, so a total beyond decimal's range throws
        // OverflowException instead of losing precision.
        decimal sum = 0;
        long count = 0;

        await using var enumerator = source
            .WithCancellation(cancellationToken)
            .ConfigureAwait(false)
            .GetAsyncEnumerator();

        while (await enumerator.MoveNextAsync())
        {
            if (enumerator.Current is not { } value)
                continue;

            sum += value;
            count++;
        }

        return count > 0 ? sum / count : null;
    }

    public static async ValueTask<int> CountAsync<T>(
        this IAsyncEnumerable<T> source,
        CancellationToken cancellationToken = default)
    {
        // Every element matches this predicate, so the total is the length of the sequence.
        return await source.CountAsync(_ => true, cancellationToken)
            .ConfigureAwait(false);
    }

    public static async ValueTask<int> CountAsync<T>(
        this IAsyncEnumerable<T> source,
        Func<T, bool> predicate,
        CancellationToken cancellationToken = default)
    {
        // The synchronous result is wrapped in a completed ValueTask, and the token argument is
        // ignored.
        return await source.CountAsync((item, _) => new ValueTask<bool>(predicate(item)), cancellationToken)
            .ConfigureAwait(false);
    }

    public static async ValueTask<int> CountAsync<T>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<bool>> predicate,
        CancellationToken cancellationToken = default)
    {
        MemberPolyfills_Net60_ArgumentNullException.ThrowIfNull(source);
        MemberPolyfills_Net60_ArgumentNullException.ThrowIfNull(predicate);

        var count = 0;

        await using var enumerator = source
            .WithCancellation(cancellationToken)
            .ConfigureAwait(false)
            .GetAsyncEnumerator();

        while (await enumerator.MoveNextAsync())
        {
            // The predicate receives the same token that cancels the enumeration.
            var isMatch = await predicate(enumerator.Current, cancellationToken).ConfigureAwait(false);

            if (isMatch)
                checked
                {
                    count++;
                }
        }

        return count;
    }

    public static async ValueTask<bool> ContainsAsync<T>(
        this IAsyncEnumerable<T> source,
        T value,
        IEqualityComparer<T>? comparer = null,
        CancellationToken cancellationToken = default)
    {
        MemberPolyfills_Net60_ArgumentNullException.ThrowIfNull(source);

        await using var enumerator = source
            .WithCancellation(cancellationToken)
            .ConfigureAwait(false)
            .GetAsyncEnumerator();

        while (await enumerator.MoveNextAsync())
        {
            var item = enumerator.Current;

            // A null comparer falls back to the default equality for T, and the loop returns on
            // the first match without reading further elements.
            if ((comparer ?? EqualityComparer<T>.Default).Equals(item, value))
                return true;
        }

        return false;
    }
}
