/*
 * Shows the log entries of one bot in a grid sorted newest first and filtered by nine per-category
 * flags, which the filter flyout reads and writes. Entries go into a source cache keyed by entry
 * Id, first as an initial batch and then through a log notification callback. The grid connects to
 * that cache and reapplies Filter whenever any flag changes. Dispose tears down the grid and
 * unregisters the callback used at setup.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Bots;
using MITEVEX.Models.Interfaces.Algos.Bots;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.ViewModels.FilterFlyout;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Linq;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;


namespace MITEVEX.ViewModels.ViewModels.BotsProto
{
    public partial class BotFeedbackViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Keyed by entry Id, so an entry that arrives twice, for example in the initial batch and
        /// again as a notification, replaces the earlier row instead of adding a duplicate.
        /// </summary>
        private readonly SourceCache<UIBotLogEntry, Guid> _sourceCache = new(entry => entry.Id);
        private readonly IBot _bot;

        /// <summary>
        /// Bot info, bot feedback and bot leg feedback start hidden, and every later category
        /// starts shown.
        /// </summary>
        [ObservableProperty] public partial bool FilterIncludeBotInfo { get; set; }
        [ObservableProperty] public partial bool FilterIncludeBotFeedback { get; set; }
        [ObservableProperty] public partial bool FilterIncludeBotLegFeedback { get; set; }
        [ObservableProperty] public partial bool FilterIncludeTradeFeedback { get; set; } = true;
        [ObservableProperty] public partial bool FilterIncludeInfo { get; set; } = true;
        [ObservableProperty] public partial bool FilterIncludeWarning { get; set; } = true;
        [ObservableProperty] public partial bool FilterIncludeException { get; set; } = true;
        [ObservableProperty] public partial bool FilterIncludeNewFill { get; set; } = true;
        [ObservableProperty] public partial bool FilterIncludeUpdatedFill { get; set; } = true;

        public DataGridViewModel<UIBotLogEntry, Guid, UIBotLogEntryViewModel> DataGrid { get; }
        public FilterFlyoutViewModel FilterFlyoutViewModel { get; }

        public BotFeedbackViewModel(IBot bot)
        {
            _bot = bot;

            // WhenAnyValue emits each flag's current value on subscription, so this stream fires
            // nine times when it connects and once for each later flag change. The values are
            // discarded because Filter reads the flags directly.
            var filterChanges = Observable.Merge(
                    this.WhenAnyValue(vm => vm.FilterIncludeBotInfo),
                    this.WhenAnyValue(vm => vm.FilterIncludeBotFeedback),
                    this.WhenAnyValue(vm => vm.FilterIncludeBotLegFeedback),
                    this.WhenAnyValue(vm => vm.FilterIncludeTradeFeedback),
                    this.WhenAnyValue(vm => vm.FilterIncludeInfo),
                    this.WhenAnyValue(vm => vm.FilterIncludeWarning),
                    this.WhenAnyValue(vm => vm.FilterIncludeException),
                    this.WhenAnyValue(vm => vm.FilterIncludeNewFill),
                    this.WhenAnyValue(vm => vm.FilterIncludeUpdatedFill))
                .Select(_ => Unit.Default);

            DataGrid = UIBotLogEntryGridMetadata.CreateDataGrid()
                .Configure(x =>
                {
                    x.ShowHeader = false;
                    x.ShowToolbox = false;
                })
                .WithSort((UIBotLogEntryGridMetadata.Columns.DateTime, ListSortDirection.Descending))
                .WithFilter(Filter, filterChanges)
                .Connect(_sourceCache);

            // Each option pairs a label with a getter and setter over one flag. Toggling an option
            // in the flyout sets the property, and that property change refilters the grid through
            // filterChanges.
            FilterFlyoutViewModel = new FilterFlyoutViewModel(
            [
                new FilterOption("Bot Info", () => FilterIncludeBotInfo, value => FilterIncludeBotInfo = value),
                new FilterOption("Bot Feedback", () => FilterIncludeBotFeedback, value => FilterIncludeBotFeedback = value),
                new FilterOption("Bot Leg Feedback", () => FilterIncludeBotLegFeedback, value => FilterIncludeBotLegFeedback = value),
                new FilterOption("Trade Feedback", () => FilterIncludeTradeFeedback, value => FilterIncludeTradeFeedback = value),
                new FilterOption("Info", () => FilterIncludeInfo, value => FilterIncludeInfo = value),
                new FilterOption("Warning", () => FilterIncludeWarning, value => FilterIncludeWarning = value),
                new FilterOption("Exception", () => FilterIncludeException, value => FilterIncludeException = value),
                new FilterOption("New Fill", () => FilterIncludeNewFill, value => FilterIncludeNewFill = value),
                new FilterOption("Updated Fill", () => FilterIncludeUpdatedFill, value => FilterIncludeUpdatedFill = value)
            ]);

            // The task is not awaited, so updates resume before the entries load; entries added to
            // the cache later still reach the grid.
            DoInitialSetup();
            DataGrid.ResumeUpdates();
        }

        private bool Filter(UIBotLogEntry entry)
        {
            // Entry types without a flag fall to the default arm and are always shown.
            return entry.BotLogEntryType switch
            {
                BotLogEntryType.BotInfo => FilterIncludeBotInfo,
                BotLogEntryType.BotFeedback => FilterIncludeBotFeedback,
                BotLogEntryType.BotLegFeedback => FilterIncludeBotLegFeedback,
                BotLogEntryType.TradeFeedback => FilterIncludeTradeFeedback,
                BotLogEntryType.BotLog_Info => FilterIncludeInfo,
                BotLogEntryType.BotLog_Warning => FilterIncludeWarning,
                BotLogEntryType.BotLog_Exception => FilterIncludeException,
                BotLogEntryType.BotLog_NewFill => FilterIncludeNewFill,
                BotLogEntryType.BotLog_UpdatedFill => FilterIncludeUpdatedFill,
                _ => true
            };
        }

        private async Task DoInitialSetup()
        {
            // A bot in a terminal state loads its complete log from file; otherwise only its
            // recent entries are taken.
            var list = _bot.IsInTerminalState()
                    ? await _bot.GetAllLogEntriesFromFile()
                    : _bot.GetRecentBotLogEntries();
            
            _sourceCache.AddOrUpdate(list.Select(x => new UIBotLogEntry(x)));
            // The subscription to live entries starts only after the initial batch is in the
            // cache. OnBotLogs wraps each notification and upserts it.
            await _bot.SubscribeToLogNotifications(SWSubscribeType.Subscribe, OnBotLogs);
        }
        /// <summary>
        /// Completes synchronously; the returned task only satisfies the callback signature.
        /// </summary>
        private Task OnBotLogs(BotLogEntryDTO dto)
        {
            _sourceCache.AddOrUpdate(new UIBotLogEntry(dto));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Disposes the grid first, then unsubscribes the same OnBotLogs callback used at setup;
        /// the unsubscribe task is not awaited.
        /// </summary>
        public void Dispose()
        {
            DataGrid.Dispose();
            _bot.SubscribeToLogNotifications(SWSubscribeType.Unsubscribe, OnBotLogs);
        }
    }
}
