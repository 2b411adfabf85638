/*
 * Stand-in for the polyfill of .NET 6's ArgumentNullException.ThrowIfNull, which netstandard2.1
 * lacks and no served package provides under this name. Like the .NET 6 member, it throws
 * ArgumentNullException when the argument is null and does nothing otherwise.
 */
using System.Diagnostics.CodeAnalysis;

namespace System;

internal static class MemberPolyfills_Net60_ArgumentNullException
{
    public static void ThrowIfNull([NotNull] object? argument)
    {
        if (argument is null)
            throw new ArgumentNullException();
    }
}
