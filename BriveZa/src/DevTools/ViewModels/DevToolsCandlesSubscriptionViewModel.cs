/*
 * Drives a developer tool tab that fetches market candles for one chosen instrument, either once
 * over REST or continuously through a live subscription, and shows what arrived. Choosing an
 * instrument resolves an exchange connection through ISubWay, reloads the intervals that
 * connection supports and first tears down any live subscription. The REST path parses optional
 * UTC bounds, requests candle history, then checks the sorted result for duplicate and missing
 * start times and whether its first and last starts equal the requested bounds. The live path
 * registers OnCandleReceived and keeps the connection and subscription in fields, so the same pair
 * is later used to unsubscribe on toggle, instrument change or dispose.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DMA.Header;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using Interval = MITEVEX.Models.EngineModels.Interval;

namespace BriveZa.DevTools.ViewModels;

public partial class DevToolsCandlesSubscriptionViewModel : ViewModelBase, IDisposable
{
    private readonly ISubWay _subWay;
    /// <summary>
    /// Disposed in Dispose; until then it keeps reacting to instrument changes.
    /// </summary>
    private readonly IDisposable _selectedInstrumentSubscription;

    /// <summary>
    /// Remembered at subscribe time so unsubscribing goes to the same connection and subscription
    /// object even after the selected instrument has changed; both are null whenever no live
    /// subscription is held.
    /// </summary>
    private IBob? _subscribedBob;
    private SWCandleSubscription? _subscribedSubscription;
    private int _tabNumber = 1;
    /// <summary>
    /// Incremented on every interval load; a load applies its result only if it is still the
    /// latest, so a slow earlier request cannot overwrite a newer one.
    /// </summary>
    private int _supportedIntervalsLoadCounter;

    [ObservableProperty] private Interval _selectedCandleInterval = Interval.M15;
    [ObservableProperty] private string _subscribeButtonText = "Subscribe";
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private string _lastCandleTime = string.Empty;
    [ObservableProperty] private string _lastCandleOpen = string.Empty;
    [ObservableProperty] private string _lastCandleHigh = string.Empty;
    [ObservableProperty] private string _lastCandleLow = string.Empty;
    [ObservableProperty] private string _lastCandleClose = string.Empty;
    [ObservableProperty] private string _lastCandleVolume = string.Empty;
    [ObservableProperty] private string _lastCandleInterval = string.Empty;
    [ObservableProperty] private string _tabTitle = string.Empty;
    [ObservableProperty] private bool _useCustomRestStartUtc;
    /// <summary>
    /// The default is 24 hours before construction time; the text is read only when
    /// UseCustomRestStartUtc is set.
    /// </summary>
    [ObservableProperty] private string _restStartUtcText = DateTime.UtcNow.AddHours(-24).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    [ObservableProperty] private bool _useCustomRestEndUtc;
    [ObservableProperty] private string _restEndUtcText = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    [ObservableProperty] private string _requestedStartUtcText = string.Empty;
    [ObservableProperty] private string _requestedEndUtcText = string.Empty;
    [ObservableProperty] private string _firstCandleStartUtcText = string.Empty;
    [ObservableProperty] private string _lastCandleStartUtcText = string.Empty;
    [ObservableProperty] private bool _dataIsComplete;
    [ObservableProperty] private string _dataIsCompleteText = string.Empty;
    [ObservableProperty] private bool _firstStartMatchesInput;
    [ObservableProperty] private bool _lastStartMatchesInputEnd;
    [ObservableProperty] private IBrush _dataIsCompleteBrush = Brushes.Gray;
    [ObservableProperty] private IBrush _firstStartMatchesBrush = Brushes.Gray;
    [ObservableProperty] private IBrush _lastStartMatchesBrush = Brushes.Gray;
    [ObservableProperty] private int _candleCount;
    [ObservableProperty] private MarketCandleDTO? _lastCandle;
    [ObservableProperty] private bool _isSubscribed;
    [ObservableProperty] private bool _isCandleIntervalSelectionEnabled;

    public MITEVEX.ViewModels.ViewModels.DMA.Header.InstrumentSelectionButtonViewModel InstrumentSelection { get; }
    public ObservableCollection<Interval> SupportedCandleIntervals { get; } = [];

    public DevToolsCandlesSubscriptionViewModel(
        ISubWay subWay,
        InstrumentSelectionService selectionService,
        ApiKeyWithExchangeSource apiKeyViewModelProvider,
        DataGridConfigurationManager dataGridConfigurationManager)
    {
        _subWay = subWay;

        InstrumentSelection = new MITEVEX.ViewModels.ViewModels.DMA.Header.InstrumentSelectionButtonViewModel(
            selectionService,
            apiKeyViewModelProvider,
            dataGridConfigurationManager);

        // Skip(1) drops the value WhenAnyValue emits immediately on subscription, so only real
        // instrument changes trigger a reset; the constructor loads intervals for the initial
        // instrument itself. The async lambda is not awaited by Rx, so exceptions are caught and
        // logged inside it.
        _selectedInstrumentSubscription = this.WhenAnyValue(x => x.InstrumentSelection.SelectedInstrument!)
            .Skip(1)
            .Do(async (_) => { try { await ClearForInstrumentChange(); } catch (Exception e) { await GlobalServices.Logger.Error_UI(e); } })
            .Subscribe();

        UpdateTabTitle();
        // Fire-and-forget: the constructor cannot await, and failures are caught inside the load
        // method and shown in Status.
        _ = LoadSupportedIntervalsForSelectedInstrument();
    }

    public void SetTabNumber(int number)
    {
        _tabNumber = number;
        UpdateTabTitle();
    }

    /// <summary>
    /// Generated hook that runs whenever IsSubscribed changes, keeping the "(live)" title suffix
    /// and the interval picker lock in step with the subscription state.
    /// </summary>
    partial void OnIsSubscribedChanged(bool value)
    {
        UpdateTabTitle();
        UpdateIntervalSelectionState();
    }

    /// <summary>
    /// Resets every result field to its empty state, including the gray indicator brushes; Status
    /// is left untouched so callers decide what message to show.
    /// </summary>
    private void ClearData()
    {
        CandleCount = 0;
        LastCandle = null;
        LastCandleTime = string.Empty;
        LastCandleOpen = string.Empty;
        LastCandleHigh = string.Empty;
        LastCandleLow = string.Empty;
        LastCandleClose = string.Empty;
        LastCandleVolume = string.Empty;
        LastCandleInterval = string.Empty;
        RequestedStartUtcText = string.Empty;
        RequestedEndUtcText = string.Empty;
        FirstCandleStartUtcText = string.Empty;
        LastCandleStartUtcText = string.Empty;
        DataIsComplete = false;
        DataIsCompleteText = string.Empty;
        FirstStartMatchesInput = false;
        LastStartMatchesInputEnd = false;
        DataIsCompleteBrush = Brushes.Gray;
        FirstStartMatchesBrush = Brushes.Gray;
        LastStartMatchesBrush = Brushes.Gray;
    }

    /// <summary>
    /// Any live subscription is torn down before intervals reload, because the new instrument may
    /// live on another connection and the old callback would otherwise keep reporting the previous
    /// symbol.
    /// </summary>
    private async Task ClearForInstrumentChange()
    {
        try
        {
            if (IsSubscribed)
                await UnsubscribeActiveSubscription();

            ClearData();
            Status = string.Empty;
            await LoadSupportedIntervalsForSelectedInstrument();
            UpdateTabTitle();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    [RelayCommand]
    private async Task GetViaRest()
    {
        var selectedInstrument = InstrumentSelection.SelectedInstrument;
        if (selectedInstrument == null)
        {
            Status = "Select an instrument first.";
            return;
        }

        // Results are cleared before validation, so a failed input check leaves empty fields
        // rather than data from an earlier request.
        ClearData();
        try
        {
            var ok = TryGetSelectedInterval(out var selectedInterval);
            if (!ok)
                return;

            var bob = await _subWay.GetBob(selectedInstrument.ExchangeName, selectedInstrument.Site);
            if (bob == null)
            {
                Status = "Could not retrieve Bob for the selected instrument.";
                return;
            }

            // The end is resolved before the start because the default start is computed from the
            // end.
            var okEnd = TryGetRestEndUtc(out var endUtc);
            if (!okEnd)
                return;

            var okStart = TryGetRestStartUtc(endUtc, out var startUtc);
            if (!okStart)
                return;

            var result = await bob.GetMarketCandleHistory(
                selectedInstrument.SymbolSW,
                selectedInterval,
                startUtc,
                endUtc);

            // CandleCount is the raw count returned, duplicates included; the quality check below
            // reports them separately.
            CandleCount = result.Count;
            RequestedStartUtcText = startUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            RequestedEndUtcText = endUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            EvaluateRestResponse(result, startUtc, endUtc, selectedInterval);
            Status = $"REST returned {result.Count.ToString(CultureInfo.InvariantCulture)} candle(s).";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    [RelayCommand]
    private async Task ToggleSubscription()
    {
        // Clearing runs for both directions, so unsubscribing also blanks the last candle shown.
        ClearData();
        if (IsSubscribed)
        {
            try
            {
                await UnsubscribeActiveSubscription();
                Status = "Unsubscribed.";
            }
            catch (Exception ex)
            {
                Status = ex.Message;
            }

            return;
        }

        var selectedInstrument = InstrumentSelection.SelectedInstrument;
        if (selectedInstrument == null)
        {
            Status = "Select an instrument first.";
            return;
        }

        try
        {
            var ok = TryGetSelectedInterval(out var selectedInterval);
            if (!ok)
                return;

            var bob = await _subWay.GetBob(selectedInstrument.ExchangeName, selectedInstrument.Site);
            if (bob == null)
            {
                Status = "Could not retrieve Bob for the selected instrument.";
                return;
            }

            // The fields and IsSubscribed are set only after the subscribe call returns, so if it
            // throws the view model stays unsubscribed and only Status shows the error.
            var subscription = GetSubscription(selectedInstrument.SymbolSW, selectedInterval);
            await bob.SubscribeToSWMarketCandles(SWSubscribeType.Subscribe, subscription, OnCandleReceived);
            _subscribedBob = bob;
            _subscribedSubscription = subscription;
            IsSubscribed = true;
            SubscribeButtonText = "Unsubscribe";
            Status = $"Subscribed to {subscription}.";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Returns false only when no intervals are supported. Otherwise an unsupported selection is
    /// replaced by the first list entry and written back to SelectedCandleInterval, so the picker
    /// shows the interval actually requested.
    /// </summary>
    private bool TryGetSelectedInterval(out Interval selectedInterval)
    {
        selectedInterval = SelectedCandleInterval;
        if (SupportedCandleIntervals.Count ==  0)
        {
            Status = "No supported candle intervals found for this instrument's exchange.";
            return false;
        }

        if (!SupportedCandleIntervals.Contains(selectedInterval))
            selectedInterval = SupportedCandleIntervals[0];

        SelectedCandleInterval = selectedInterval;
        return true;
    }

    /// <summary>
    /// Without a custom start the window is exactly one day before the end, e.g. end 2020-01-02
    /// 00:00:00 gives start 2020-01-01 00:00:00. A custom start must parse in the fixed format and
    /// be strictly earlier than the end, so equal bounds are rejected.
    /// </summary>
    private bool TryGetRestStartUtc(DateTime end, out DateTime start)
    {
        if (!UseCustomRestStartUtc)
        {
            start = end.AddDays(-1);
            return true;
        }

        // AssumeUniversal with AdjustToUniversal yields a value of kind Utc, so the text is read
        // as UTC and not shifted by the local time zone.
        if (!DateTime.TryParseExact(
                RestStartUtcText.Trim(),
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out start))
        {
            Status = "Invalid start time. Use UTC format yyyy-MM-dd HH:mm:ss.";
            return false;
        }

        if (start >= end)
        {
            Status = "Start time must be earlier than end time.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Without a custom end the current UTC time is used, with sub-second precision; a custom end
    /// is only checked for format here.
    /// </summary>
    private bool TryGetRestEndUtc(out DateTime end)
    {
        if (!UseCustomRestEndUtc)
        {
            end = DateTime.UtcNow;
            return true;
        }

        if (!DateTime.TryParseExact(
                RestEndUtcText.Trim(),
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out end))
        {
            Status = "Invalid end time. Use UTC format yyyy-MM-dd HH:mm:ss.";
            return false;
        }

        return true;
    }

    private SWCandleSubscription GetSubscription(string symbolSW, Interval interval) =>
        new()
        {
            SymbolSW = symbolSW,
            Interval = interval
        };

    /// <summary>
    /// May run off the UI thread, so every property update is posted to the main thread scheduler.
    /// The subscription is read into a local once, so the checks and the error message use the same
    /// snapshot even if it is cleared concurrently.
    /// </summary>
    private Task OnCandleReceived(MarketCandleDTO candle)
    {
        var subscription = _subscribedSubscription;
        if (!IsSubscribed || subscription == null)
        {
            RxApp.MainThreadScheduler.Schedule(
                () => { Status = $"Error: Received candle {candle.SymbolSW} {candle.Interval}, but no live subscription is active."; });
            return Task.CompletedTask;
        }

        // Candles for a different symbol or interval are reported as an error and not counted.
        if (candle.SymbolSW != subscription.SymbolSW || candle.Interval != subscription.Interval)
        {
            RxApp.MainThreadScheduler.Schedule(
                () => { Status = $"Error: Subscription mismatch. Expected {subscription.SymbolSW} {subscription.Interval}, received {candle.SymbolSW} {candle.Interval}."; });
            return Task.CompletedTask;
        }

        RxApp.MainThreadScheduler.Schedule(
            () =>
            {
                CandleCount++;
                SetLastCandle(candle);
                Status = $"Last candle received at {DateTime.UtcNow:HH:mm:ss} UTC. Interval: {candle.Interval}.";
            });
        return Task.CompletedTask;
    }

    /// <summary>
    /// The finally block resets the state even when the unsubscribe call throws; the exception
    /// still reaches the caller, which shows it in Status or ignores it on dispose.
    /// </summary>
    private async Task UnsubscribeActiveSubscription()
    {
        try
        {
            if (_subscribedBob != null && _subscribedSubscription != null)
                await _subscribedBob.SubscribeToSWMarketCandles(SWSubscribeType.Unsubscribe, _subscribedSubscription, OnCandleReceived);
        }
        finally
        {
            _subscribedBob = null;
            _subscribedSubscription = null;
            IsSubscribed = false;
            SubscribeButtonText = "Subscribe";
        }
    }

    /// <summary>
    /// Numbers are formatted with the invariant culture, so the decimal separator does not depend
    /// on the machine locale.
    /// </summary>
    private void SetLastCandle(MarketCandleDTO candle)
    {
        LastCandle = candle;
        LastCandleTime = EnsureUtc(candle.StartDateTimeUTC).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        LastCandleOpen = candle.Open.ToString(CultureInfo.InvariantCulture);
        LastCandleHigh = candle.High.ToString(CultureInfo.InvariantCulture);
        LastCandleLow = candle.Low.ToString(CultureInfo.InvariantCulture);
        LastCandleClose = candle.Close.ToString(CultureInfo.InvariantCulture);
        LastCandleVolume = candle.Volume.ToString(CultureInfo.InvariantCulture);
        LastCandleInterval = candle.Interval.ToString();
    }

    private void EvaluateRestResponse(
        IReadOnlyList<MarketCandleDTO> candles,
        DateTime requestedStartUtc,
        DateTime requestedEndUtc,
        Interval selectedInterval)
    {
        // An empty response is always marked incomplete, and the start-match brushes stay gray
        // because there is nothing to compare.
        if (candles.Count == 0)
        {
            DataIsComplete = false;
            DataIsCompleteText = "No candles returned.";
            DataIsCompleteBrush = Brushes.IndianRed;
            FirstStartMatchesBrush = Brushes.Gray;
            LastStartMatchesBrush = Brushes.Gray;
            return;
        }

        // Candles are sorted by normalized start time, so the first and last entries are the
        // earliest and latest regardless of the order the server returned them in.
        var ordered = candles.OrderBy(c => EnsureUtc(c.StartDateTimeUTC)).ToList();
        var first = ordered[0];
        var last = ordered[^1];
        SetLastCandle(last);

        var firstStartUtc = EnsureUtc(first.StartDateTimeUTC);
        var lastStartUtc = EnsureUtc(last.StartDateTimeUTC);
        var firstStartText = firstStartUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        var lastStartText = lastStartUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        // Counts distinct start times that occur more than once, not surplus candles: three
        // candles all starting at 10:00 give 1.
        var duplicateCount = ordered
            .GroupBy(c => EnsureUtc(c.StartDateTimeUTC))
            .Count(g => g.Count() > 1);

        var intervalTicks = selectedInterval.GetEstimatedTicks();
        var interval = TimeSpan.FromTicks(intervalTicks);
        var seenStarts = ordered.Select(c => EnsureUtc(c.StartDateTimeUTC)).ToHashSet();
        var missingCount = 0;
        // Walks a fixed step from the first start and counts each expected next start that is
        // absent. For M15 with starts 10:00, 10:15 and 10:45: 10:15 is found, 10:30 is missing,
        // 10:45 is found, then the loop stops at 10:45, giving Missing 1. Starts before the first
        // or after the last returned candle are not counted.
        for (var exp = firstStartUtc; exp < lastStartUtc; exp = exp.Add(interval))
        {
            if (!seenStarts.Contains(exp.Add(interval)))
                missingCount++;
        }

        var dataComplete = duplicateCount == 0 && missingCount == 0;
        DataIsComplete = dataComplete;
        DataIsCompleteText = $"Duplicates: {duplicateCount}, Missing: {missingCount}";
        DataIsCompleteBrush = dataComplete ? Brushes.LimeGreen : Brushes.IndianRed;

        var reqStart = EnsureUtc(requestedStartUtc);
        var reqEnd = EnsureUtc(requestedEndUtc);
        // Exact equality to the tick, so a requested bound that falls between candle starts never
        // matches.
        FirstStartMatchesInput = firstStartUtc == reqStart;
        LastStartMatchesInputEnd = lastStartUtc == reqEnd;

        if (!FirstStartMatchesInput)
            firstStartText += $" (expected {reqStart.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)})";
        if (!LastStartMatchesInputEnd)
            lastStartText += $" (expected {reqEnd.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)})";

        FirstCandleStartUtcText = firstStartText;
        LastCandleStartUtcText = lastStartText;
        FirstStartMatchesBrush = FirstStartMatchesInput ? Brushes.LimeGreen : Brushes.IndianRed;
        LastStartMatchesBrush = LastStartMatchesInputEnd ? Brushes.LimeGreen : Brushes.IndianRed;
    }

    /// <summary>
    /// Local values are converted to UTC, while Unspecified values are only relabeled as UTC
    /// without shifting the clock time, so all comparisons above use one kind.
    /// </summary>
    private static DateTime EnsureUtc(DateTime value)
    {
        return value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };
    }

    private void UpdateTabTitle()
    {
        var symbol = InstrumentSelection.SelectedInstrument?.SymbolSW;
        // For example tab 3 with symbol S gives "3: S", or "3: S (live)" while subscribed; with no
        // symbol it gives "Subscription 3".
        var baseTitle = string.IsNullOrWhiteSpace(symbol) ? $"Subscription {_tabNumber}" : $"{_tabNumber}: {symbol}";
        TabTitle = IsSubscribed ? $"{baseTitle} (live)" : baseTitle;
    }

    private async Task LoadSupportedIntervalsForSelectedInstrument()
    {
        // The id is taken before the first await; a load that started earlier but finishes later
        // sees a larger counter and is discarded. For example, loads 1 and 2 start, load 1
        // finishes last: 1 differs from 2, so only load 2 is applied.
        var loadId = ++_supportedIntervalsLoadCounter;
        var selectedInstrument = InstrumentSelection.SelectedInstrument;
        if (selectedInstrument == null)
        {
            // A missing instrument empties the list, which in turn disables the interval picker.
            ApplySupportedIntervals(loadId, []);
            return;
        }

        try
        {
            var bob = await _subWay.GetBob(selectedInstrument.ExchangeName, selectedInstrument.Site);
            var supported = bob.GetSupportedCandleIntervals(selectedInstrument.Instrument);
            ApplySupportedIntervals(loadId, supported);
        }
        catch (Exception ex)
        {
            // On failure the list is emptied so an earlier exchange's intervals are not offered
            // for the new instrument.
            ApplySupportedIntervals(loadId, []);
            Status = ex.Message;
        }
    }

    private void ApplySupportedIntervals(int loadId, List<Interval> supportedIntervals)
    {
        if (loadId != _supportedIntervalsLoadCounter)
            return;

        var ordered = OrderIntervals(supportedIntervals);
        // The bound collection is refilled in place rather than replaced, since the property has
        // no setter and the view stays bound to this instance.
        SupportedCandleIntervals.Clear();
        foreach (var interval in ordered)
            SupportedCandleIntervals.Add(interval);

        // The current choice is kept if it is still supported; otherwise M15 is preferred, then
        // the first entry. Nothing changes when the list is empty.
        if (SupportedCandleIntervals.Count > 0 && !SupportedCandleIntervals.Contains(SelectedCandleInterval))
            SelectedCandleInterval = SupportedCandleIntervals.Contains(Interval.M15) ? Interval.M15 : SupportedCandleIntervals[0];

        UpdateIntervalSelectionState();
    }

    /// <summary>
    /// Removes Unknown entries and duplicates; the result keeps the hash set's enumeration order
    /// and is not sorted.
    /// </summary>
    private static List<Interval> OrderIntervals(List<Interval> supportedIntervals)
    {
        var fromProvider = supportedIntervals
            .Where(x => x != Interval.Unknown)
            .Distinct()
            .ToHashSet();

        if (fromProvider.Count == 0)
            return [];

        return fromProvider.ToList();
    }

    private void UpdateIntervalSelectionState()
    {
        // The picker is locked while subscribed, so the displayed interval always matches the live
        // subscription, and it is locked when nothing is supported.
        IsCandleIntervalSelectionEnabled = !IsSubscribed && SupportedCandleIntervals.Count > 0;
    }

    public void Dispose()
    {
        // Dispose is synchronous, so the unsubscribe is started without awaiting; the Rx
        // subscription and instrument selection are disposed right away, without waiting for it to
        // finish.
        if (IsSubscribed)
            _ = TryUnsubscribeForDispose();

        _selectedInstrumentSubscription.Dispose();
        InstrumentSelection.Dispose();
    }

    /// <summary>
    /// Errors are swallowed because nothing remains to report them to once the tab is being
    /// disposed.
    /// </summary>
    private async Task TryUnsubscribeForDispose()
    {
        try
        {
            await UnsubscribeActiveSubscription();
        }
        catch
        {
            // ignored on dispose
        }
    }
}
