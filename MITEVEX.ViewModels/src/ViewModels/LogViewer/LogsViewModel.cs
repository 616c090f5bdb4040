/*
 * Backs a log viewer panel: a keyed cache of at most 100 recent non-Trace log entries feeds a
 * filtered, time-sorted, multi-select grid. The constructor loads history first, then subscribes
 * to the logger's live events, batching them every 250 ms and adding them on the main thread.
 * AddLogs keeps a queue of keys in arrival order so the oldest entries are evicted once the count
 * passes 100. Search text refilters the grid after a 300 ms pause. Selection and double-tap set
 * SelectedRow, which the dialog command reads. StopAsync disposes everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.Logging;
using MITEVEX.ViewModels.Services;
using MITEVEX.Utilities;
using ReactiveUI;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.LogViewer;

public partial class LogsViewModel : ViewModelBase, IDisposable, IDockableContent
{
    /// <summary>
    /// Cap on cached rows; the history load and each live batch are trimmed to it before AddLogs
    /// evicts older keys.
    /// </summary>
    private const int _maxLogRows = 100;
    /// <summary>
    /// Search terms are matched against the time in this format, so a term like "12:05" finds
    /// entries by clock time.
    /// </summary>
    private const string _timeStampFormat = "HH:mm:ss.fff";

    private readonly SourceCache<LogItemViewModel, Guid> _logs = new(log => log.Id);
    /// <summary>
    /// Keys in arrival order, oldest at the front; it must hold exactly the keys in _logs for
    /// eviction to stay correct.
    /// </summary>
    private readonly Queue<Guid> _logOrder = [];
    private readonly CompositeDisposable _disposables = [];
    private bool _isDisposed;

    [ObservableProperty] public partial string SearchText { get; set; } = "";
    [ObservableProperty] private LogItemViewModel? _selectedRow;
    [ObservableProperty] public partial bool IsPinned { get; set; }
    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private bool _showPinButton = true;
    public DataGridViewModel<LogItemViewModel, Guid, LogItemViewModelViewModel> DataGrid { get; }
    public global::System.Windows.Input.ICommand ToggleIsPinnedCommand { get; }

    public LogsViewModel()
    {
        // History is added before the live subscription, so older entries are queued first and
        // evicted first.
        PopulateHistory();

        ToggleIsPinnedCommand = ReactiveCommand.Create<bool>(() => IsPinned = !IsPinned);

        Observable.FromEventPattern<SWLogEvent>(GlobalServices.Logger, nameof(GlobalServices.Logger.OnLog))
            .Where(x => x.EventArgs.LogLevel != LoggerLevel.Trace)
            .Select(x => x.EventArgs)
            .Buffer(TimeSpan.FromMilliseconds(250))
            .Where(batch => batch.Count > 0)
            .Select(batch =>
            {
                // A burst larger than the cap keeps only its newest 100; e.g. 130 events skip the
                // first 30, which would be evicted at once anyway.
                var entries = batch.Count > _maxLogRows ? batch.Skip(batch.Count - _maxLogRows) : batch;
                return entries
                    .Select(e => new LogItemViewModel(e.LogLevel, e.TimeStamp, e.Message))
                    .ToList();
            })
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(batch =>
            {
                // A failing batch is logged here instead of the exception propagating out of the
                // subscriber.
                try
                {
                    AddLogs(batch);
                }
                catch (Exception e)
                {
                    _ = GlobalServices.Logger.Error_UI(e);
                }
            })
            .DisposeWith(_disposables);

        // Only signals the grid to refilter once typing pauses; the value is discarded because
        // MatchesSearch reads SearchText directly.
        var filterChanged = this.WhenAnyValue(vm => vm.SearchText)
            .Throttle(TimeSpan.FromMilliseconds(300))
            .DistinctUntilChanged()
            .Select(_ => Unit.Default)
            .ObserveOn(RxApp.MainThreadScheduler);

        DataGrid = LogItemGridMetadata
            .CreateDataGrid()
            .Configure(settings =>
            {
                settings.ShowHeader = false;
                settings.ShowToolbox = false;
                settings.UserCanGroupColumns = false;
                settings.UserCanArrangeColumns = false;
                settings.ShowColumnSeparators = false;
                settings.IsRowSmall = true;
            })
            .WithSort((LogItemGridMetadata.Columns.TimeStamp, global::System.ComponentModel.ListSortDirection.Descending))
            .WithFilter(MatchesSearch, filterChanged)
            .WithSelectionMode(VirtualGrid.Common.GridSelectionMode.MultiSelect)
            .Connect(_logs);

        DataGrid.SelectionChanged += OnSelectionChanged;
        DataGrid.RowDoubleTapped += OnRowDoubleTapped;
        DataGrid.ResumeUpdates();
    }

    [RelayCommand]
    private async Task LogItemDialog()
    {
        try
        {
            if (SelectedRow == null) return;

            // The dialog gets a fresh copy rather than the grid row, so it carries its own Id.
            var row = new LogItemViewModel(SelectedRow.Severity, SelectedRow.TimeStamp, SelectedRow.Message);

            await Services.DesktopServices.WindowDialogService.ShowDialog(new WindowDialogConfig
            {
                Content = row,
                YesText = "Close",
                InitialSize = new DialogSize(370d, 485d),
                MinimumSize = new DialogSize(300d, 400d)
            });
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e);
        }
    }

    [RelayCommand]
    private async Task CopySelected()
    {
        try
        {
            var rows = DataGrid
                .SelectedRows
                .Select(row => row.Row)
                .Where(row => row != null)
                .ToList();

            // With nothing selected the clipboard is left unchanged.
            if (rows == null || rows.Count == 0) return;

            var stringBuilder = new StringBuilder();
            foreach (var row in rows)
            {
                // One line per selected row in SelectedRows order; the full Message is copied, not
                // the 700-char display copy.
                stringBuilder.AppendLine($"Severity: {row.Severity}, Time: {row.TimeStamp}, Message: {row.Message}");
            }

            var clipboardService = GetService<IClipboardService>();
            // If no clipboard service is available, the copy is skipped without error.
            if (clipboardService != null)
            {
                await clipboardService.SetTextAsync(stringBuilder.ToString());
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e);
        }
    }

    public void Dispose()
    {
        // Repeated calls, e.g. StopAsync after Dispose, do nothing.
        if (_isDisposed) return;

        _isDisposed = true;

        DataGrid.SelectionChanged -= OnSelectionChanged;
        DataGrid.RowDoubleTapped -= OnRowDoubleTapped;
        DataGrid.Dispose();

        // Ends the live log subscription before the cache it writes into is disposed.
        _disposables.Dispose();
        _logs.Dispose();
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public Task StartAsync() => Task.CompletedTask;

    public Task StopAsync()
    {
        Dispose();
        return Task.CompletedTask;
    }

    private void PopulateHistory()
    {
        var historical = GlobalServices.Logger.GetHistoricalLogEventArgs()
            .Where(x => x.LogLevel != LoggerLevel.Trace)
            .TakeLast(_maxLogRows)
            .Select(x => new LogItemViewModel(x.LogLevel, x.TimeStamp, x.Message))
            .ToList();

        AddLogs(historical);
    }

    private void AddLogs(IEnumerable<LogItemViewModel> logs)
    {
        var added = logs.ToList();
        if (added.Count == 0) return;

        var keysToRemove = new List<Guid>();

        // Example: with 100 keys queued and a batch of 3, each enqueue brings the count to 101 and
        // dequeues one, so the 3 oldest keys are removed.
        foreach (var log in added)
        {
            _logOrder.Enqueue(log.Id);

            while (_logOrder.Count > _maxLogRows)
            {
                keysToRemove.Add(_logOrder.Dequeue());
            }
        }

        // Adds and removals go in one edit, so the grid receives them as a single change set.
        _logs.Edit(updater =>
        {
            updater.AddOrUpdate(added);
            updater.RemoveKeys(keysToRemove);
        });
    }

    private bool MatchesSearch(LogItemViewModel log)
    {
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            return true;
        }

        // Splits on whitespace, but a double-quoted phrase stays one term with its quotes trimmed;
        // e.g. error "disk full" gives the terms error and disk full.
        var terms = Regex.Matches(SearchText, @"(?<match>""[^""]+""|\S+)")
            .Select(match => match.Groups["match"].Value.Trim('"'));

        // Every term must match, each case-insensitively against the message, the severity name or
        // the HH:mm:ss.fff time.
        return terms.All(term =>
            log.Message.Contains(term, StringComparison.OrdinalIgnoreCase) ||
            log.Severity.ToString().Contains(term, StringComparison.OrdinalIgnoreCase) ||
            log.TimeStamp.ToString(_timeStampFormat, global::System.Globalization.CultureInfo.InvariantCulture)
                .Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    private void OnSelectionChanged(object? sender, EventArgs e)
    {
        try
        {
            // With multi-select, the last entry of SelectedRows becomes SelectedRow; an empty
            // selection sets it to null.
            SelectedRow = DataGrid.SelectedRows.LastOrDefault()?.Row;
        }
        catch (Exception ex)
        {
            _ = GlobalServices.Logger.Error_UI(ex);
        }
    }

    private void OnRowDoubleTapped(object? sender, RowDoubleTappedEventArgs e)
    {
        try
        {
            // If the tapped row's model is not a log item, the previous SelectedRow is kept and
            // the dialog still opens for it.
            if (e.Row.Model is LogItemViewModel row)
            {
                SelectedRow = row;
            }

            LogItemDialogCommand.Execute(null);
        }
        catch (Exception ex)
        {
            _ = GlobalServices.Logger.Error_UI(ex);
        }
    }

    partial void OnIsPinnedChanged(bool value)
    {
        // Unpinning also closes the panel; pinning leaves IsOpen unchanged.
        if (!value)
        {
            IsOpen = false;
        }
    }
}
