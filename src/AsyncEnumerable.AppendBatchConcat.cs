/*
 * Extension methods that wrap an async sequence, each returning a local iterator that passes the
 * enumeration's cancellation token into every awaited source.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace System.Linq;

// Decorations and helpers around IAsyncEnumerable<T>.

internal static partial class AsyncEnumerable
{
    // Appends an element to the end of the sequence.
    public static IAsyncEnumerable<T> Append<T>(this IAsyncEnumerable<T> source, T element)
    {
        // No work, including reading source, happens until the result is enumerated.
        return Iterate();

        // EnumeratorCancellation receives the token passed to WithCancellation on the result.
        async IAsyncEnumerable<T> Iterate([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await foreach (var i in source.WithCancellation(cancellationToken).ConfigureAwait(false))
                yield return i;

            yield return element;
        }
    }

    // Batches sequence items by at most N in each batch.
    public static IAsyncEnumerable<T[]> Batch<T>(this IAsyncEnumerable<T> source, int size)
    {
        return Iterate();

        async IAsyncEnumerable<T[]> Iterate([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var buffer = new List<T>();

            await foreach (var i in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                buffer.Add(i);

                // With size 3, items a–e give [a,b,c] then [d,e]; a size of zero or less gives one
                // item per batch.
                if (buffer.Count >= size)
                {
                    // ToArray copies first, so Clear does not empty the yielded batch.
                    yield return buffer.ToArray();
                    buffer.Clear();
                }
            }

            // Emits the trailing partial batch; an empty source yields none.
            if (buffer.Count > 0)
                yield return buffer.ToArray();
        }
    }

    // Concatenates one sequence with another.
    // Also known as UNION ALL in SQL.
    public static IAsyncEnumerable<T> Concat<T>(this IAsyncEnumerable<T> source, IAsyncEnumerable<T> second)
    {
        return Iterate();

        async IAsyncEnumerable<T> Iterate([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await foreach (var i in source.WithCancellation(cancellationToken).ConfigureAwait(false))
                yield return i;

            // second is read only after source completes, never if source throws.
            await foreach (var i in second.WithCancellation(cancellationToken).ConfigureAwait(false))
                yield return i;
        }
    }
}
