/*
 * Holds process-wide state for the embedded native chart engine: one diagnostic sink, one
 * configuration and one shared startup task, all guarded by a single lock. Diagnostics must be
 * installed first, because both session factories read the sink and throw when it is missing.
 * StartAsync builds the configuration from environment variables with local fallbacks, creates the
 * compilation cache directory and prewarms the native library, handing every caller the same task.
 * A faulted or canceled start is replaced on the next call, while the configuration built the
 * first time is kept.
 */
using MITEVEX.TradingView;
using MITEVEX.TradingView.Native;
using SytaZa.Backends.Avalonia.Native;

namespace MITEVEX.Views.Views.DMA.Chart;

/// <summary>Process-scoped native engine startup and session composition.</summary>
public static class TradingViewProductRuntime
{
    private static readonly object StartupGate = new();
    private static Task<TradingViewProductConfiguration>? _startupTask;
    private static TradingViewProductConfiguration? _configuration;
    private static ITradingViewDiagnosticSink? _diagnostics;

    /// <summary>Installs the diagnostic sink used by product TradingView components.</summary>
    public static void ConfigureDiagnostics(ITradingViewDiagnosticSink diagnostics)
    {
        ArgumentNullException.ThrowIfNull(diagnostics);
        lock (StartupGate)
        {
            // Calling again with the same instance passes; only a second, different sink is
            // rejected.
            if (_diagnostics is not null && !ReferenceEquals(_diagnostics, diagnostics))
            {
                throw new InvalidOperationException("TradingView diagnostics are already configured for this application.");
            }
            _diagnostics = diagnostics;
        }
    }

    private static ITradingViewDiagnosticSink Diagnostics => _diagnostics
        ?? throw new InvalidOperationException("Configure TradingView diagnostics during application startup before creating charts.");

    /// <summary>Starts the embedded engine once and surfaces startup faults to every caller.</summary>
    public static Task<TradingViewProductConfiguration> StartAsync()
    {
        lock (StartupGate)
        {
            // A task that is still running or has succeeded is shared; a faulted or canceled one
            // is dropped so this call starts a retry.
            if (_startupTask is null || _startupTask.IsFaulted || _startupTask.IsCanceled)
            {
                // The ??= operator keeps the first configuration across retries, so the
                // environment variables are read only once.
                _configuration ??= CreateConfiguration();
                _startupTask = StartCoreAsync(_configuration);
            }
            return _startupTask;
        }
    }

    public static ITradingViewChartSessionFactory CreateSessionFactory() => new NativeTradingViewChartSessionFactory(ownsRuntime: true, Diagnostics);
    public static ISpreaderChartSessionFactory CreateSpreaderSessionFactory() => new NativeSpreaderChartSessionFactory(Diagnostics);
    public static async Task FlushDiagnosticsAsync()
    {
        // With no sink installed there is nothing to flush, so this returns at once instead of
        // throwing as Diagnostics does.
        if (_diagnostics is not { } diagnostics) return;
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        // A flush still running after two seconds is canceled, and that cancellation is swallowed
        // rather than passed to the caller.
        try { await diagnostics.FlushAsync(deadline.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    private static async Task<TradingViewProductConfiguration> StartCoreAsync(TradingViewProductConfiguration configuration)
    {
        // The cache directory is created before the native library is prewarmed; CreateDirectory
        // does nothing when the directory already exists.
        Directory.CreateDirectory(configuration.CompilationCacheDirectory);
        await NativeSytaZaRuntime.PrewarmAsync(configuration.NativeLibraryPath).ConfigureAwait(false);
        return configuration;
    }

    private static TradingViewProductConfiguration CreateConfiguration()
        => new(Environment.GetEnvironmentVariable("IXNOREN_TRADINGVIEW_DOCUMENT_URL") ?? "https://tv.chartdesk.example/tp-v3/index.html",
            Environment.GetEnvironmentVariable("SYTAZA_NATIVE_ENGINE_LIBRARY") ?? Path.Combine(AppContext.BaseDirectory, NativeLibraryFileName()),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChartDesk", "TradingView", "v8-cache"));

    private static string NativeLibraryFileName()
    {
        // Windows gets a .dll, macOS a lib-prefixed .dylib, and any other OS falls back to a
        // lib-prefixed .so.
        if (global::System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(global::System.Runtime.InteropServices.OSPlatform.Windows)) return "sytaza_native_engine.dll";
        return global::System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(global::System.Runtime.InteropServices.OSPlatform.OSX) ? "libsytaza_native_engine.dylib" : "libsytaza_native_engine.so";
    }
}

/// <summary>Production resources consumed by chart documents.</summary>
public sealed record TradingViewProductConfiguration(
    string DocumentUrl,
    string NativeLibraryPath,
    string CompilationCacheDirectory);
