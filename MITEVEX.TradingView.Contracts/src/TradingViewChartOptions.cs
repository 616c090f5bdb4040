/*
 * Immutable settings for creating a chart. Only DocumentUrl must be set; every other property has
 * a default from its initializer, such as the dark theme, a resolution string of "60", empty
 * overrides and no broker.
 */
using System.Collections.Generic;

namespace MITEVEX.TradingView;

public sealed record TradingViewChartOptions
{
    public TradingViewEngineMode EngineMode { get; init; } = TradingViewEngineMode.Native;
    public required string DocumentUrl { get; init; }
    public string? CompilationCacheDirectory { get; init; }
    public string? NativeLibraryPath { get; init; }
    public TradingViewSymbol InitialSymbol { get; init; }
    public string InitialResolution { get; init; } = "60";
    public TradingViewTheme Theme { get; init; } = TradingViewTheme.Dark;
    public ITradingViewBroker? Broker { get; init; }
    public IReadOnlyDictionary<string, object?> Overrides { get; init; } = new Dictionary<string, object?>();
    /// <summary>
    /// Defaults to 60 seconds. MemoryGuard gets its own options record with 512 MiB and 768 MiB
    /// limits and three samples.
    /// </summary>
    public TimeSpan InitializationTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public TradingViewMemoryGuardOptions MemoryGuard { get; init; } = new();
    public bool CaptureConsoleMessages { get; init; } = true;
}
