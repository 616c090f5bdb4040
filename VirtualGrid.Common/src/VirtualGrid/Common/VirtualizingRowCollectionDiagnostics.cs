/*
 * Holds a diagnostics switch and a key formatter. Because of [Conditional("DEBUG")], calls to
 * either Log overload are removed from builds without the DEBUG symbol, so their arguments are not
 * evaluated there.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using DynamicData;

namespace VirtualGrid.Common;

internal static class VirtualizingRowCollectionDiagnostics
{
    public static bool EnableDiagnostics { get; set; } = false;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("DEBUG")]
    public static void Log(string message)
    {
        if (!EnableDiagnostics) return;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("DEBUG")]
    public static void Log(Func<string> messageBuilder)
    {
        if (!EnableDiagnostics) return;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static string FormatKey(object key)
    {
        // Keeps at most the first 8 characters: "abcdefghij" becomes "abcdefgh", while shorter
        // strings pass through whole.
        var s = key.ToString() ?? "";
        return s.Length > 8 ? s[..8] : s;
    }
}
