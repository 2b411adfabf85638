// Runs a few of the operators over a small async stream and prints what comes back.
var numbers = new[] { 5, 3, 8, 1, 3 }.ToAsyncEnumerable();

var evens = await numbers.WhereAsync(n => n % 2 == 0).ToListAsync();
Console.WriteLine($"WhereAsync even: {string.Join(", ", evens)}");

// Each operator starts a fresh enumeration of numbers, since every ToAsyncEnumerable enumeration
// walks the array again from its start.
var ordered = await numbers.OrderBy((n, _) => new ValueTask<int>(n)).ToListAsync();
Console.WriteLine($"OrderBy: {string.Join(", ", ordered)}");

var batches = await numbers.Batch(2).Select(batch => $"[{string.Join(", ", batch)}]").ToListAsync();
Console.WriteLine($"Batch(2): {string.Join(" ", batches)}");

// Output keeps source order, then inner order: 1a, 1b, 2a, 2b.
var pairs = await new[] { 1, 2 }.ToAsyncEnumerable()
    .SelectMany(n => new[] { 'a', 'b' }, (n, letter) => $"{n}{letter}")
    .ToListAsync();
Console.WriteLine($"SelectMany: {string.Join(", ", pairs)}");

Console.WriteLine($"CountAsync: {await numbers.CountAsync()}");
// The decimal sum 20 over count 5 gives 4.
Console.WriteLine($"AverageAsync: {await numbers.Select(n => (decimal)n).AverageAsync()}");
// A null comparer falls back to the default one, so the item with key 8 wins.
Console.WriteLine($"MaxByAsync: {await numbers.MaxByAsync((n, _) => new ValueTask<int>(n), default, null)}");
