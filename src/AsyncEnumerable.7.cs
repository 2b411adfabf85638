/*
 * Makes the ordered stream enumerable: each enumeration awaits the whole source into a list,
 * passes it to _sort, and yields the resulting sequence item by item.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace System.Linq;

internal static partial class AsyncEnumerable
{
    private sealed partial class OrderedAsyncEnumerable<T> : IOrderedAsyncEnumerable<T>
    {
        public async IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = new CancellationToken())
        {
            var items = await ToListAsync(source, cancellationToken).ConfigureAwait(false);
            // Ordering starts only after the source is fully buffered, so no item is yielded
            // before the source ends.
            var sortedSource = await _sort(items, cancellationToken).ConfigureAwait(false);

            using var sortedSourceEnumerator = sortedSource.GetEnumerator();
            while (sortedSourceEnumerator.MoveNext())
            {
                var item = sortedSourceEnumerator.Current;
                yield return item;
            }
        }
    }
}
