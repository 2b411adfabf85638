/*
 * Tests the async-stream operators and the async-key sort of ordinary arrays. OperatorTests feeds
 * small inputs to each operator and checks the results and their order. RuleTests checks the
 * exceptions for null sources and for empty or unmatched input, and checks that a WithCancellation
 * token reaches the innermost source. Items and Done let synchronous lambdas drive the overloads
 * whose delegates take a CancellationToken. Assert.Equal compares the buffered sequences element
 * by element.
 */
using System.Runtime.CompilerServices;
using Xunit;

namespace AsyncEnumerable.Tests;

public class OperatorTests
{
    /// <summary>
    /// Several tests reuse one stream from Items across asserts, so they rely on each enumeration
    /// starting the array again.
    /// </summary>
    private static IAsyncEnumerable<T> Items<T>(params T[] items) => items.ToAsyncEnumerable();

    /// <summary>
    /// An already-completed ValueTask, so the token-taking delegates return at once and can ignore
    /// their token argument.
    /// </summary>
    private static ValueTask<TResult> Done<TResult>(TResult value) => new(value);

    [Fact]
    public async Task CastAndOfTypeTypeTheItems()
    {
        Assert.Equal(new[] { 1, 2 }, await Items<object>(1, 2).Cast<int>().ToListAsync());
        // Both "a" and null are dropped because neither is a boxed int, while Cast on the next
        // line throws at "a" during ToListAsync.
        Assert.Equal(new[] { 1, 2 }, await Items<object>(1, "a", null!, 2).OfType<int>().ToListAsync());
        await Assert.ThrowsAsync<InvalidCastException>(async () => await Items<object>(1, "a").Cast<int>().ToListAsync());
    }

    [Fact]
    public async Task DistinctByKeepsTheFirstItemPerKey()
    {
        var items = Items("a", "B", "A", "b", "c");
        // Under OrdinalIgnoreCase "A" repeats the key of "a" and "b" repeats "B", so the first
        // spelling seen wins. Note that DistinctByAsync takes the comparer before the selector.
        Assert.Equal(new[] { "a", "B", "c" }, await items.DistinctBy((s, _) => Done(s), StringComparer.OrdinalIgnoreCase).ToListAsync());
        Assert.Equal(new[] { "a", "B", "c" }, await items.DistinctByAsync(StringComparer.OrdinalIgnoreCase, s => s).ToListAsync());
        Assert.Equal(new[] { "a", "B", "c" }, await items.DistinctByAsync(StringComparer.OrdinalIgnoreCase, (s, _) => Done(s)).ToListAsync());
    }

    [Fact]
    public async Task ExceptDropsRepeatsButExceptByAsyncKeepsThem()
    {
        var source = Items(1, 2, 2, 3);
        var second = Items(1);
        // Except is expected to drop the repeated 2, but ExceptByAsync removes only keys found in
        // second and keeps both 2s.
        Assert.Equal(new[] { 2, 3 }, await source.Except(second, EqualityComparer<int>.Default, (x, _) => Done(x)).ToListAsync());
        Assert.Equal(new[] { 2, 2, 3 }, await source.ExceptByAsync(second, EqualityComparer<int>.Default, x => x).ToListAsync());
    }

    [Fact]
    public async Task ToAsyncEnumerableYieldsEveryItem()
    {
        Assert.Equal(new[] { 1, 2, 3 }, await new[] { 1, 2, 3 }.ToAsyncEnumerable().ToListAsync());
        Assert.Equal(new[] { 1, 2, 3 }, await Items(1, 2, 3).ToAsyncEnumerable(CancellationToken.None).ToListAsync());
    }

    [Fact]
    public async Task JoinPairsItemsWithEqualKeysAndSkipsNullKeys()
    {
        var people = Items("ann", "bob", "cy", null!);
        var pets = Items("ant", "ape", "bee", "nil");
        // Keys are 'a', 'b', 'c' and null for people, and 'a', 'a', 'b' and null for pets. "cy"
        // finds no pet, and the two null keys are not paired, so three pairs come out in outer
        // order and then inner order.
        Assert.Equal(
            new[] { "ann-ant", "ann-ape", "bob-bee" },
            await people.Join(pets, p => p?[0], q => q == "nil" ? null : q[0], (p, q) => $"{p}-{q}").ToListAsync());
        Assert.Equal(
            new[] { ("ann", "ant"), ("ann", "ape"), ("bob", "bee") },
            await people.Join(pets, p => p?[0], q => q == "nil" ? null : q[0]).ToListAsync());
    }

    [Fact]
    public async Task PrependAppendBatchAndConcatKeepOrder()
    {
        Assert.Equal(new[] { 0, 1, 2 }, await Items(1, 2).Prepend(0).ToListAsync());
        Assert.Equal(new[] { 0, 1, 2 }, await Items(1, 2).PrependAsync(0).ToListAsync());
        Assert.Equal(new[] { 1, 2, 3 }, await Items(1, 2).Append(3).ToListAsync());
        Assert.Equal(new[] { 1, 2, 3, 4 }, await Items(1, 2).Concat(Items(3, 4)).ToListAsync());
        // Five items in batches of two leave 5 alone in the last batch.
        var batches = await Items(1, 2, 3, 4, 5).Batch(2).ToListAsync();
        Assert.Equal(new[] { new[] { 1, 2 }, new[] { 3, 4 }, new[] { 5 } }, batches);
    }

    [Fact]
    public async Task AverageAsyncSkipsNullsAndReturnsNullWhenNothingIsLeft()
    {
        Assert.Equal(1.5f, await Items(1f, 2f).AverageAsync());
        Assert.Equal(2.5m, await Items(2m, 3m).AverageAsync());
        // The null is skipped, so the average is (1 + 2) / 2 and not divided by three. A source of
        // only nulls gives null, where an empty non-nullable source throws in RuleTests.
        Assert.Equal(1.5f, await Items<float?>(1f, null, 2f).AverageAsync());
        Assert.Null(await Items<decimal?>(null, null).AverageAsync());
    }

    [Fact]
    public async Task CountAsyncAndLongCountAsyncCountMatches()
    {
        var items = Items(1, 2, 3, 4);
        Assert.Equal(4, await items.CountAsync());
        // Even items are 2 and 4, only 4 is above 3, and 3 and 4 are above 2.
        Assert.Equal(2, await items.CountAsync(x => x % 2 == 0));
        Assert.Equal(1, await items.CountAsync((x, _) => Done(x > 3)));
        Assert.Equal(4L, await items.LongCountAsync(CancellationToken.None));
        Assert.Equal(2L, await items.LongCountAsync(x => x > 2, CancellationToken.None));
    }

    [Fact]
    public async Task ContainsAsyncUsesTheComparer()
    {
        Assert.True(await Items("a", "b").ContainsAsync("b"));
        // Without a comparer the match is case-sensitive.
        Assert.False(await Items("a", "b").ContainsAsync("B"));
        Assert.True(await Items("a", "b").ContainsAsync("B", StringComparer.OrdinalIgnoreCase));
    }

    [Fact]
    public async Task LastAsyncAndLastOrDefaultAsyncTakeTheLastMatch()
    {
        var items = Items(1, 2, 3, 4);
        // The odd items are 1 and 3, so the last match is 3. When nothing exceeds 9, the supplied
        // default -1 comes back instead of an exception.
        Assert.Equal(3, await items.LastAsync((x, _) => Done(x % 2 == 1), CancellationToken.None));
        Assert.Equal(3, await items.LastOrDefaultAsync((x, _) => Done(x % 2 == 1), -1, CancellationToken.None));
        Assert.Equal(-1, await items.LastOrDefaultAsync((x, _) => Done(x > 9), -1, CancellationToken.None));
    }

    [Fact]
    public async Task MaxByAsyncKeepsTheEarliestOfTiedKeys()
    {
        // Keys are 2, 5, 5 and 1, so b and c tie and the earlier b is kept. The reversed comparer
        // on the next line makes the smallest key, 1, the maximum, giving d.
        var items = Items(("a", 2), ("b", 5), ("c", 5), ("d", 1));
        Assert.Equal(("b", 5), await items.MaxByAsync((x, _) => Done(x.Item2), CancellationToken.None, null));
        Assert.Equal(("d", 1), await items.MaxByAsync((x, _) => Done(x.Item2), CancellationToken.None, Comparer<int>.Create((a, b) => b.CompareTo(a))));
    }

    [Fact]
    public async Task AppendOrDefaultAsyncAddsTheDefaultOnlyToAnEmptySource()
    {
        Assert.Equal(new[] { 1, 2 }, await Items(1, 2).AppendOrDefaultAsync(9).ToListAsync());
        Assert.Equal(new[] { 9 }, await Items<int>().AppendOrDefaultAsync(9).ToListAsync());
    }

    [Fact]
    public async Task AnyAsyncAllAsyncAndWhereAsyncTestEachItem()
    {
        var items = Items(1, 2, 3);
        Assert.True(await items.AnyAsync(x => x == 2));
        Assert.False(await items.AnyAsync((x, _) => Done(x > 3)));
        Assert.True(await items.AllAsync(x => x > 0));
        // The item 3 fails x < 3, so AllAsync returns false.
        Assert.False(await items.AllAsync((x, _) => Done(x < 3)));
        Assert.Equal(new[] { 1, 3 }, await items.WhereAsync(x => x % 2 == 1).ToListAsync());
        Assert.Equal(new[] { 2 }, await items.WhereAsync((x, _) => Done(x % 2 == 0)).ToListAsync());
    }

    [Fact]
    public async Task AggregateAsyncFoldsInSourceOrderThenSelects()
    {
        Assert.Equal("<abc>", await Items("a", "b", "c").AggregateAsync("", (acc, s) => acc + s, acc => $"<{acc}>"));
        // The fold runs 0 * 10 + 1 = 1, then 1 * 10 + 2 = 12, and the result selector gives 12 *
        // 10 = 120.
        Assert.Equal(120, await Items(1, 2).AggregateAsync(0, (acc, x, _) => Done(acc * 10 + x), (acc, _) => Done(acc * 10)));
    }

    [Fact]
    public async Task OrderByAsyncSortsOrdinarySequencesByAwaitedKeys()
    {
        var items = new[] { "a", "b", "c" };
        var keys = new Dictionary<string, int> { ["a"] = 3, ["b"] = 1, ["c"] = 2 };
        // Keys 3, 1 and 2 for a, b and c sort ascending as b, c, a.
        Assert.Equal(new[] { "b", "c", "a" }, await items.OrderByAsync(s => keys[s]));
        Assert.Equal(new[] { "b", "c", "a" }, await items.OrderByAsync((s, _) => Done(keys[s])));
        Assert.Equal(new[] { "a", "c", "b" }, await items.OrderByDescendingAsync(s => keys[s]));
        Assert.Equal(new[] { "a", "c", "b" }, await items.OrderByDescendingAsync((s, _) => Done(keys[s])));
        // A reversed comparer makes the ascending overload produce the descending order.
        Assert.Equal(new[] { "a", "c", "b" }, await items.OrderByAsync(s => keys[s], Comparer<int>.Create((x, y) => y.CompareTo(x))));

        // The sorted result can be enumerated more than once.
        var ascending = await items.OrderByAsync(s => keys[s]);
        var descending = await items.OrderByDescendingAsync(s => keys[s]);
        // Enumerating the sorted result twice runs OrderBy's key lookups twice. The wrapping index
        // in OrderByAsync sends the second pass back to keys[0], so both halves match.
        Assert.Equal(new[] { "b", "c", "a", "b", "c", "a" }, ascending.Concat(ascending));
        Assert.Equal(new[] { "a", "c", "b", "a", "c", "b" }, descending.Concat(descending));
    }

    [Fact]
    public async Task AsReversedAsyncAndSelectAsyncWalkTheSource()
    {
        Assert.Equal(new[] { 3, 2, 1 }, await Items(1, 2, 3).AsReversedAsync().ToListAsync());
        // The index starts at 0, so x gets 0 and y gets 1.
        Assert.Equal(new[] { "x0", "y1" }, await Items("x", "y").SelectAsync((s, i, _) => Done($"{s}{i}")).ToListAsync());
        Assert.Equal(new[] { 2, 4 }, await Items(1, 2).Select(x => x * 2).ToListAsync());
    }

    [Fact]
    public async Task ToListAsyncAndToHashSetAsyncBufferTheItems()
    {
        Assert.Equal(new[] { 2, 1, 2 }, await Items(2, 1, 2).ToListAsync());
        // "A" equals "a" under the comparer, so the set holds two items.
        var set = await Items("a", "A", "b").ToHashSetAsync(StringComparer.OrdinalIgnoreCase);
        Assert.Equal(2, set.Count);
        Assert.Contains("B", set);
    }

    [Fact]
    public async Task OrderByAndOrderByDescendingSortAnAsyncStream()
    {
        // Lengths are 2, 1, 3 and 2.
        var items = Items("bb", "a", "ccc", "dd");
        IOrderedAsyncEnumerable<string> ordered = items.OrderBy((s, _) => Done(s.Length));
        // bb and dd tie at length 2 and keep their source order.
        Assert.Equal(new[] { "a", "bb", "dd", "ccc" }, await ordered.ToListAsync());
        // The tie keeps bb before dd in descending order as well.
        Assert.Equal(new[] { "ccc", "bb", "dd", "a" }, await items.OrderByDescending((s, _) => Done(s.Length)).ToListAsync());
        Assert.Equal(new[] { "ccc", "bb", "dd", "a" }, await items.OrderBy((s, _) => Done(s.Length), Comparer<int>.Create((x, y) => y.CompareTo(x))).ToListAsync());
    }

    [Fact]
    public async Task SelectManyFlattensInSourceThenInnerOrder()
    {
        var items = Items("a", "b");
        var indexes = new List<int>();
        Assert.Equal(
            new[] { "a1", "a2", "b1", "b2" },
            await items.SelectMany(s => new[] { 1, 2 }, (s, n) => $"{s}{n}").ToListAsync());
        // "a" has index 0 and gives Repeat(0, 1), so one a0. "b" has index 1 and gives Repeat(1,
        // 2), so two b1. The indexes list shows the collection selector ran once per source item.
        Assert.Equal(
            new[] { "a0", "b1", "b1" },
            await items.SelectMany((s, i) => { indexes.Add(i); return Enumerable.Repeat(i, i + 1); }, (s, n) => $"{s}{n}").ToListAsync());
        Assert.Equal(new[] { 0, 1 }, indexes);
        Assert.Equal(
            new[] { "a1", "a2", "b1", "b2" },
            await items.SelectMany((s, _) => Done<IEnumerable<int>>(new[] { 1, 2 }), (s, n, _) => Done($"{s}{n}")).ToListAsync());
        // Same case, with the inner collection given as an async stream.
        Assert.Equal(
            new[] { "a0", "b1", "b1" },
            await items.SelectMany((s, i) => Enumerable.Repeat(i, i + 1).ToAsyncEnumerable(), (s, n) => $"{s}{n}").ToListAsync());
    }
}

public class RuleTests
{
    [Fact]
    public async Task ANullSourceThrowsArgumentNullException()
    {
        IAsyncEnumerable<int> nothing = null!;
        // The null is only seen inside the awaited lambda, so ThrowsAsync catches the exception
        // whether it is thrown at the call or at the await.
        await Assert.ThrowsAsync<ArgumentNullException>(async () => await nothing.CountAsync());
        await Assert.ThrowsAsync<ArgumentNullException>(async () => await nothing.LongCountAsync(CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentNullException>(async () => await nothing.ContainsAsync(1));
        await Assert.ThrowsAsync<ArgumentNullException>(async () => await nothing.LastAsync((_, _) => new ValueTask<bool>(true), CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentNullException>(async () => await nothing.MaxByAsync((x, _) => new ValueTask<int>(x), CancellationToken.None, null));
        await Assert.ThrowsAsync<ArgumentNullException>(async () => await ((IAsyncEnumerable<float?>)null!).AverageAsync());
    }

    [Fact]
    public async Task NoMatchOrNothingToAverageThrowsInvalidOperationException()
    {
        var items = new[] { 1, 2 }.ToAsyncEnumerable();
        // No item exceeds 5, so LastAsync throws rather than returning a default.
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await items.LastAsync((x, _) => new ValueTask<bool>(x > 5), CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await new float[0].ToAsyncEnumerable().AverageAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await new decimal[0].ToAsyncEnumerable().AverageAsync());
        // An empty source has no maximum, so MaxByAsync throws.
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await new int[0].ToAsyncEnumerable().MaxByAsync((x, _) => new ValueTask<int>(x), CancellationToken.None, null));
    }

    [Fact]
    public async Task ATokenGivenThroughWithCancellationReachesTheSource()
    {
        using var cts = new CancellationTokenSource();
        CancellationToken seen = default;
        // Source records whatever token its enumerator receives. Task.Yield makes it suspend once
        // before yielding.
        async IAsyncEnumerable<int> Source([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            seen = cancellationToken;
            await Task.Yield();
            yield return 1;
        }

        // Each stream is built with no token. Only WithCancellation on the outer stream supplies
        // one, so a match proves the operator chain passed it through to Source.
        var streams = new[]
        {
            Source().Select(x => x),
            Source().WhereAsync(x => true),
            Source().OrderBy((x, _) => new ValueTask<int>(x)),
            Source().SelectMany(x => new[] { x }, (x, y) => y),
            Source().Concat(Source()).AsReversedAsync(),
        };
        foreach (var stream in streams)
        {
            // Resetting between streams stops a token left by an earlier stream from making a
            // later assert pass.
            seen = default;
            await foreach (var _ in stream.WithCancellation(cts.Token)) { }
            Assert.Equal(cts.Token, seen);
        }

        // After Cancel, a canceled token passed straight to ToListAsync must raise an
        // OperationCanceledException or a subtype, which ThrowsAnyAsync accepts.
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => await new[] { 1 }.ToAsyncEnumerable().ToListAsync(cts.Token));
    }
}
