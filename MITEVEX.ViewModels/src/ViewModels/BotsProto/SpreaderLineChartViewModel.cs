/*
 * Keeps a capped list of spread points for one bot and mirrors it into a chart session built by a
 * factory. AttachChartAsync creates the session under a one-slot gate, then pushes the bot name,
 * all points, the theme and the point cap. After that, OnFeedbackSnapshotAsync appends each
 * matching snapshot both locally and to the session. The point list is shared by feedback calls,
 * session data requests, bot switches and the cap setter, so every access to it takes _pointsLock.
 * StopAsync cancels pending attaches, unsubscribes from settings changes and disposes the session
 * under the same gate.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Models.DTO.Algo.Bots.Spreader;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces.Algos.Bots;
using MITEVEX.TradingView;
using System.Linq;
using System.Threading;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

public partial class SpreaderLineChartViewModel : MITEVEX.Core.ViewModels.ViewModels.ViewModelBase, ISpreaderLineChartDataSource
{
    private const string ChartUrl = "https://tv.spreadcharts.example/spreader/spreaderlinechart.html";
    /// <summary>
    /// Cap on kept points until SetMaxPointsAsync replaces it.
    /// </summary>
    private const int DefaultMaxPoints = 2000;
    private readonly object _pointsLock = new();
    /// <summary>
    /// Serializes AttachChartAsync and StopAsync, so creating and disposing the session never
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim _chartGate = new(1, 1);
    /// <summary>
    /// Cancelled by StopAsync and never recreated, so any later AttachChartAsync throws
    /// OperationCanceledException at the gate wait, before its error handling runs.
    /// </summary>
    private readonly CancellationTokenSource _chartLifetimeCancellation = new();

    private ISpreaderLineChartSession? _session;
    /// <summary>
    /// Thinning replaces this list instead of editing it, so readers copy it under the lock rather
    /// than keeping a reference.
    /// </summary>
    private List<SpreaderLineChartPoint> _points = new();
    private string _displayName = "Spread";
    /// <summary>
    /// Feedback snapshots whose guid differs from this are dropped; while it is Guid.Empty, bot
    /// metadata is not pushed.
    /// </summary>
    private Guid _botGuid;
    private int _maxPoints = DefaultMaxPoints;
    private bool _isDarkTheme;

    [ObservableProperty]
    public partial bool IsChartLoaded { get; set; }

    [ObservableProperty]
    public partial bool HasBot { get; private set; }

    [ObservableProperty]
    public partial bool ChartError { get; private set; }

    [ObservableProperty]
    public partial string ChartErrorText { get; set; } = "The spread line chart failed to start.";

    public SpreaderLineChartViewModel()
    {
        // The theme is read once here; later changes arrive through OnUISettingsChanged.
        var uiSettings = MITEVEX.ViewModels.Services.DesktopServices.UISettingsService.GetUISettingsClone();
        _isDarkTheme = uiSettings.DarkTheme;
        MITEVEX.ViewModels.Services.DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.OnSaveSettings, OnUISettingsChanged);
    }

    public Task InitializeAsync()
    {
        return Task.CompletedTask;
    }

    public async Task AttachChartAsync(
        ISpreaderChartSessionFactory sessionFactory,
        string nativeLibraryPath,
        string compilationCacheDirectory,
        CancellationToken cancellationToken = default)
    {
        // Either StopAsync or the caller's token can abort the gate wait and the session
        // initialization.
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            _chartLifetimeCancellation.Token,
            cancellationToken);

        await _chartGate.WaitAsync(linkedCancellation.Token);

        try
        {
            // Disposes any earlier session and clears IsChartLoaded before the replacement exists.
            await DisposeChartSessionAsync();

            var session = sessionFactory.CreateLineChartSession();

            // Stored before initialization so the push helpers, which all read _session, and the
            // sender check in OnChartDiagnostic already refer to this session.
            _session = session;
            if (session is ITradingViewDiagnosticsSource diagnostics)
                diagnostics.Diagnostic += OnChartDiagnostic;

            await session.InitializeAsync(ChartUrl, nativeLibraryPath, compilationCacheDirectory, this, linkedCancellation.Token);
            // Each helper returns without effect when _session is null; only PushAllDataAsync
            // swallows its own errors, so the others fall into the catch below.
            await PushBotMetadataAsync();
            await PushAllDataAsync();
            await PushThemeAsync();
            await PushMaxPointsAsync();

            await PlatformServices.Dispatcher.InvokeAsync(() =>
            {
                IsChartLoaded = true;
                ChartError = false;
                return true;
            });
        }
        catch (Exception ex)
        {
            await MITEVEX.Utilities.GlobalServices.Logger.Error_UI(ex, nameof(AttachChartAsync));
            await PlatformServices.Dispatcher.InvokeAsync(() =>
            {
                IsChartLoaded = false;
                ChartErrorText = "The spread line chart failed to start.\n" + ex.Message;
                ChartError = true;
                return true;
            });
            // Rethrown after the error state is shown so the caller also sees the failure; the
            // finally block still releases the gate.
            throw;
        }
        finally
        {
            _chartGate.Release();
        }
    }

    private void OnChartDiagnostic(object? sender, TradingViewDiagnosticEventArgs record)
    {
        // Non-terminal diagnostics leave the view state unchanged.
        if (record.IsTerminal is false)
        {
            return;
        }

        PlatformServices.Dispatcher.Post(() =>
        {
            // Compared on the UI thread against the current session, so a terminal diagnostic from
            // an already replaced session does not mark the new one as failed.
            if (sender != _session)
            {
                return;
            }

            IsChartLoaded = false;
            ChartErrorText = "The chart runtime failed. See Logs for details.";
            ChartError = true;
        });
    }

    /// <summary>
    /// Sets the same error state as the AttachChartAsync catch block, but directly on the calling
    /// thread and without awaiting the log write.
    /// </summary>
    public void ReportChartStartupError(Exception error)
    {
        IsChartLoaded = false;
        ChartErrorText = "The spread line chart failed to start." + Environment.NewLine + error.Message;
        ChartError = true;
        MITEVEX.Utilities.GlobalServices.Logger.Error_UI(error, nameof(ReportChartStartupError));
    }

    public async Task AttachBotAsync(ISpreaderBot bot, string displayName)
    {
        try
        {
            _botGuid = bot.GetBotGuid();
            // A blank or whitespace name falls back to "Spread".
            _displayName = string.IsNullOrWhiteSpace(displayName) ? "Spread" : displayName;

            // Old points are dropped so the new bot's series does not continue the previous one.
            lock (_pointsLock)
            {
                _points.Clear();
            }

            PlatformServices.Dispatcher.Post(() =>
            {
                HasBot = true;
            });

            if (_session is not null)
            {
                await _session.ResetAsync();
            }

            await PushBotMetadataAsync();
        }
        catch (Exception ex)
        {
            await MITEVEX.Utilities.GlobalServices.Logger.Error_UI(ex, nameof(AttachBotAsync));
        }
    }

    public async Task OnFeedbackSnapshotAsync(SpreaderBotFeedbackDTO snapshot)
    {
        // Checked before the try block, so snapshots from other bots cost nothing and are never
        // logged.
        if (snapshot.BotGuid != _botGuid)
        {
            return;
        }

        try
        {
            var point = new SpreaderLineChartPoint(
                Time: ToUnixTimeMillisecondsUtc(snapshot.UpdatedDateTimeUTC),
                SpreadBidPriceInBps: snapshot.SpreadBidPriceInBps,
                SpreadOfferPriceInBps: snapshot.SpreadOfferPriceInBps,
                SpreadAtWhichToBuyTakerTaker: snapshot.SpreadAtWhichToBuyTakerTaker,
                SpreadAtWhichToSellTakerTaker: snapshot.SpreadAtWhichToSellTakerTaker);

            lock (_pointsLock)
            {
                // When full, keeps indices 0, 2, 4 and so on, halving density across the whole
                // history. For example, at cap 2000 with 2000 points, 1000 remain, then the append
                // makes 1001. At cap 1, the list is cleared and holds only the new point.
                if (_points.Count >= _maxPoints)
                {
                    if (_maxPoints == 1)
                    {
                        _points.Clear();
                    }
                    else
                    {
                        _points = _points.Where((_, index) => index % 2 == 0).ToList();
                    }
                }

                _points.Add(point);
            }

            // Only the new point goes to the session. The thinned list is sent only when
            // PushAllDataAsync runs.
            if (_session is not null)
            {
                await _session.AddPointAsync(ToChartPoint(point));
            }
        }
        catch (Exception ex)
        {
            // Failures are logged as a warning and do not reach the caller.
            await MITEVEX.Utilities.GlobalServices.Logger.LogWarningMessageOnce(
                $"There was an error updating the spread line chart for bot {snapshot.BotGuid}. " +
                $"Message: {ex.Message}");
        }
    }

    public async Task StopAsync()
    {
        // Cancelled before waiting on the gate, so an attach holding the gate can abort instead of
        // making this wait for it.
        _chartLifetimeCancellation.Cancel();
        MITEVEX.ViewModels.Services.DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.OnUnsubscribe, OnUISettingsChanged);

        await _chartGate.WaitAsync();

        try
        {
            // With Guid.Empty, later snapshots carrying any real bot guid are dropped.
            _botGuid = Guid.Empty;

            lock (_pointsLock)
            {
                _points.Clear();
            }

            await DisposeChartSessionAsync();
        }
        finally
        {
            _chartGate.Release();
        }
    }

    public async Task SetMaxPointsAsync(int maxPoints)
    {
        lock (_pointsLock)
        {
            // Zero or negative input becomes 1.
            _maxPoints = Math.Max(1, maxPoints);

            // Halves until the list fits. For example, 2000 points with cap 300 go 2000, 1000,
            // 500, 250. An odd count such as 5 keeps 3. At cap 1, only the last point remains,
            // which ends the loop.
            while (_points.Count > _maxPoints)
            {
                if (_maxPoints == 1)
                {
                    _points = new List<SpreaderLineChartPoint>(1)
                    {
                        _points[^1],
                    };
                    continue;
                }

                _points = _points.Where((_, index) => index % 2 == 0).ToList();
            }
        }

        // Sends only the new cap; the trimmed points are not resent here.
        await PushMaxPointsAsync();
    }

    private async Task PushBotMetadataAsync()
    {
        if (_session is null || _botGuid == Guid.Empty)
        {
            return;
        }

        await _session.SetBotAsync(_displayName);
    }

    /// <summary>
    /// Called through the data-source interface passed to the session at initialization; the token
    /// is not used.
    /// </summary>
    async ValueTask ISpreaderLineChartDataSource.RequestDataAsync(CancellationToken cancellationToken)
    {
        await PushAllDataAsync();
    }

    private async Task PushAllDataAsync()
    {
        try
        {
            List<SpreaderLineChartPoint> copy;

            lock (_pointsLock)
            {
                // Copied so the session call runs without holding the lock.
                copy = _points.ToList();
            }

            if (_session is not null)
            {
                await _session.SetDataAsync(copy.Select(ToChartPoint).ToArray());
            }
        }
        catch (Exception ex)
        {
            await MITEVEX.Utilities.GlobalServices.Logger.Error_UI(ex, nameof(PushAllDataAsync));
        }
    }

    private async Task PushThemeAsync()
    {
        if (_session is null)
        {
            return;
        }

        await _session.SetThemeAsync(_isDarkTheme ? "Dark" : "Light");
    }

    private async Task PushMaxPointsAsync()
    {
        if (_session is null)
        {
            return;
        }

        await _session.SetMaxPointsAsync(_maxPoints);
    }

    private async Task DisposeChartSessionAsync()
    {
        // Cleared before the await, so code that runs during disposal sees no session.
        var session = _session;
        _session = null;

        IsChartLoaded = false;

        if (session is not null)
        {
            await session.DisposeAsync();
        }
    }

    private async Task OnUISettingsChanged(UISettingsDTO uiSettings)
    {
        try
        {
            // An unchanged theme causes no push.
            if (_isDarkTheme == uiSettings.DarkTheme)
            {
                return;
            }

            _isDarkTheme = uiSettings.DarkTheme;
            await PushThemeAsync();
        }
        catch (Exception ex)
        {
            await MITEVEX.Utilities.GlobalServices.Logger.Error_UI(ex, nameof(OnUISettingsChanged));
        }
    }

    private static TradingViewSpreaderLinePoint ToChartPoint(SpreaderLineChartPoint point)
    {
        // Decimal values become doubles; null values stay null.
        return new TradingViewSpreaderLinePoint(
            point.Time,
            point.SpreadBidPriceInBps is null ? null : (double)point.SpreadBidPriceInBps.Value,
            point.SpreadOfferPriceInBps is null ? null : (double)point.SpreadOfferPriceInBps.Value,
            point.SpreadAtWhichToBuyTakerTaker is null ? null : (double)point.SpreadAtWhichToBuyTakerTaker.Value,
            point.SpreadAtWhichToSellTakerTaker is null ? null : (double)point.SpreadAtWhichToSellTakerTaker.Value);
    }

    private static long ToUnixTimeMillisecondsUtc(DateTime dateTime)
    {
        // Unspecified times are taken as already UTC, not converted; Local times are shifted by
        // the machine offset.
        var utcDateTime = dateTime.Kind switch
        {
            DateTimeKind.Utc => dateTime,
            DateTimeKind.Local => dateTime.ToUniversalTime(),
            _ => DateTime.SpecifyKind(dateTime, DateTimeKind.Utc),
        };

        // A UTC DateTime yields a zero-offset DateTimeOffset, so the result counts milliseconds
        // since 1970-01-01 UTC.
        return new DateTimeOffset(utcDateTime).ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Stored values stay decimal here and are converted to double only in ToChartPoint.
    /// </summary>
    private sealed record SpreaderLineChartPoint(
        long Time,
        decimal? SpreadBidPriceInBps,
        decimal? SpreadOfferPriceInBps,
        decimal? SpreadAtWhichToBuyTakerTaker,
        decimal? SpreadAtWhichToSellTakerTaker);
}
