/*
 * Turns a stream of object items into a typed stream, either casting every item or keeping only
 * items of the wanted type. Each method returns a local async iterator, so nothing runs until
 * enumeration starts, and a token given through WithCancellation on the result reaches the source
 * via EnumeratorCancellation.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace System.Linq;

[ExcludeFromCodeCoverage]
internal static partial class AsyncEnumerable
{
    public static IAsyncEnumerable<TResult> Cast<TResult>(
        this IAsyncEnumerable<object> source
    )
    {
        return CastCore();

        async IAsyncEnumerable<TResult> CastCore(
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await foreach (var element in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                // An item of another type throws InvalidCastException here, which ends the stream
                // at that item.
                yield return (TResult)element;
            }
        }
    }

    public static IAsyncEnumerable<TResult> OfType<TResult>(
        this IAsyncEnumerable<object> source
    )
    {
        return OfTypeCore();

        async IAsyncEnumerable<TResult> OfTypeCore(
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await foreach (var element in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                // The type pattern is false for null, so null items are dropped even when TResult
                // is a reference type.
                if (element is TResult elementTyped)
                    yield return elementTyped;
            }
        }
    }
}
