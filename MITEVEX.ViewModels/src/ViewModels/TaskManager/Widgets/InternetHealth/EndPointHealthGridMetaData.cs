/*
 * Builds the data grid for the per-endpoint network health table by tying rows of the endpoint
 * health record, keyed by their endpoint string, to eight display columns, row view models and
 * options for the virtualised row collection. The private static one-line methods pull each cell
 * value out of a record; the Columns descriptors wrap them with headers, sort, aggregation and
 * cell-editor settings. CreateGrid builds the grid itself, and the CreateDataGrid overloads wrap
 * it in a view model whose GridFactory calls back into CreateGrid. The row configurator and toggle
 * command reach every row through the options' RowViewModelFactory.
 */
using System;
using System.Collections.Generic;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth;

/// <summary>
/// The attribute ties this class to the endpoint health record. The private methods marked with
/// GridColumn below supply the cell values that the Columns descriptors read, so a column's header,
/// grouping and default visibility here have to match its descriptor further down.
/// </summary>
[global::VirtualGrid.Common.VirtualGridMetadata(typeof(global::MITEVEX.Models.DTO.System.EndPointHealth), GenerateViewModel = true)]
public class EndPointHealthGridMetaData
{
    /// <summary>
    /// The endpoint string is the row key. CreateGrid keys the grid with item =&gt; item.EndPoint
    /// and Columns.Key returns this column, so changing the key means changing all three places
    /// together.
    /// </summary>
    [global::VirtualGrid.Common.KeyColumn]
    [global::VirtualGrid.Common.GridColumn("Endpoint", AllowGroup = false, VisibleByDefault = true)]
    private static string EndPoint(global::MITEVEX.Models.DTO.System.EndPointHealth dto) => dto.EndPoint;

    /// <summary>
    /// The only column hidden by default, which is why Columns.Visible leaves it out while
    /// Columns.All keeps it.
    /// </summary>
    [global::VirtualGrid.Common.GridColumn("ExchangeName", AllowGroup = false, VisibleByDefault = false)]
    private static global::MITEVEX.WebService.Models.ExchangeName? ExchangeName(global::MITEVEX.Models.DTO.System.EndPointHealth dto) => dto.ExchangeName;

    /// <summary>
    /// The status is turned into text here, so this column sorts and aggregates its string form
    /// rather than the underlying value.
    /// </summary>
    [global::VirtualGrid.Common.GridColumn("Last Status", AllowGroup = false, VisibleByDefault = true)]
    private static string LastStatus(global::MITEVEX.Models.DTO.System.EndPointHealth dto) => dto.LastStatus.ToString();

    /// <summary>
    /// Null passes through as null, so a row with no measurement yet shows an empty decimal cell
    /// instead of zero.
    /// </summary>
    [global::VirtualGrid.Common.GridColumn("Last Round Trip (ms)", AllowGroup = false, VisibleByDefault = true)]
    private static decimal? LastRoundTripTime(global::MITEVEX.Models.DTO.System.EndPointHealth dto) => dto.LastRoundTripTime;

    /// <summary>
    /// The only column with a sentiment. Its descriptor calls RoundTripSentimentCalculator with the
    /// row's record and this column's value.
    /// </summary>
    [global::VirtualGrid.Common.GridColumn("Avg Round Trip (ms)", SentimentCalculatorType = typeof(EndPointHealthGridMetaData), SentimentCalculatorMethodName = nameof(RoundTripSentimentCalculator), AllowGroup = false, VisibleByDefault = true)]
    private static decimal? AvgRoundTripTime(global::MITEVEX.Models.DTO.System.EndPointHealth dto) => dto.AvgRoundTripTime;

    [global::VirtualGrid.Common.GridColumn("Jitter", AllowGroup = false, VisibleByDefault = true)]
    private static decimal? Jitter(global::MITEVEX.Models.DTO.System.EndPointHealth dto) => dto.Jitter;

    [global::VirtualGrid.Common.GridColumn("Packet Loss (%)", AllowGroup = false, VisibleByDefault = true)]
    private static decimal? PacketLoss(global::MITEVEX.Models.DTO.System.EndPointHealth dto) => dto.PacketLoss;

    /// <summary>
    /// The method and column are named WorstRoundTrip, but the record property it reads is
    /// WorstRoundTripTime.
    /// </summary>
    [global::VirtualGrid.Common.GridColumn("Worst Round Trip (ms)", AllowGroup = false, VisibleByDefault = true)]
    private static decimal? WorstRoundTrip(global::MITEVEX.Models.DTO.System.EndPointHealth dto) => dto.WorstRoundTripTime;

    /// <summary>
    /// Grades an average round trip in milliseconds into three bands, with the upper bounds left
    /// out. For example, 99.9 gives Great, 100 and 299.99 give Caution, and 300 or more gives Bad.
    /// </summary>
    public static global::VirtualGrid.Common.Sentiment RoundTripSentimentCalculator(global::MITEVEX.Models.DTO.System.EndPointHealth? dto, decimal? avgRoundTrip)
    {
        // Either a missing record or a missing value gives None, so rows that are not loaded yet
        // or not yet measured get no colour instead of a misleading grade.
        if (dto is null || avgRoundTrip is null) return global::VirtualGrid.Common.Sentiment.None;
        // Each comparison uses a strict less-than, so a value exactly on a boundary falls into the
        // worse band.
        return avgRoundTrip < 100 ? global::VirtualGrid.Common.Sentiment.Great : avgRoundTrip < 300 ? global::VirtualGrid.Common.Sentiment.Caution : global::VirtualGrid.Common.Sentiment.Bad;
    }

    /// <summary>
    /// Builds a fresh options object on each call, with pages of 60 rows and at most 3 tracked
    /// pages unless the caller passes other values. Each call returns a new instance, so callers
    /// can change it without affecting other grids.
    /// </summary>
    public static global::VirtualGrid.Common.VirtualizingRowCollectionOptions<global::MITEVEX.Models.DTO.System.EndPointHealth, string, EndPointHealthViewModel> CreateDefaultRowCollectionOptions(
        global::System.Reactive.Concurrency.IScheduler? notificationScheduler = null,
        global::System.Windows.Input.ICommand? toggleGroupCommand = null,
        global::System.Action<EndPointHealthViewModel>? configureRow = null,
        int pageSize = 60,
        int maxTrackedPages = 3)
    {
        // The notification scheduler is picked in order: the argument, then the shared
        // DataGridDefaults scheduler, then Scheduler.Immediate, so the value is never null even
        // when no default has been configured.
        return new global::VirtualGrid.Common.VirtualizingRowCollectionOptions<global::MITEVEX.Models.DTO.System.EndPointHealth, string, EndPointHealthViewModel>
        {
            // The row factory ignores the projection it is given and builds an empty row view
            // model each time, setting only the toggle command and running configureRow. Filling
            // the row from the record is left to the grid.
            PageSize = pageSize,
            MaxTrackedPages = maxTrackedPages,
            NotificationScheduler = notificationScheduler
                ?? global::VirtualGrid.Avalonia.ViewModels.DataGridDefaults.NotificationScheduler
                ?? global::System.Reactive.Concurrency.Scheduler.Immediate,
            RowViewModelFactory = projection => CreateRowViewModel(toggleGroupCommand, configureRow)
        };
    }

    /// <summary>
    /// An expression-bodied property, so each read builds a new options object; cache the result if
    /// the same instance is needed twice.
    /// </summary>
    public static global::VirtualGrid.Common.VirtualizingRowCollectionOptions<global::MITEVEX.Models.DTO.System.EndPointHealth, string, EndPointHealthViewModel> DefaultRowCollectionOptions => CreateDefaultRowCollectionOptions();

    /// <summary>
    /// Builds the grid over a DynamicData source cache. It adds a toggle command or row
    /// configurator on top of options the caller passed in, then installs every column from
    /// Columns.All. Null options, schedulers, key selectors and comparers are passed on as given,
    /// except options, which falls back to the defaults.
    /// </summary>
    public static global::VirtualGrid.Common.VirtualGrid<global::MITEVEX.Models.DTO.System.EndPointHealth, string, EndPointHealthViewModel> CreateGrid(
        global::DynamicData.ISourceCache<global::MITEVEX.Models.DTO.System.EndPointHealth, string> sourceCache,
        global::VirtualGrid.Common.VirtualizingRowCollectionOptions<global::MITEVEX.Models.DTO.System.EndPointHealth, string, EndPointHealthViewModel>? options = null,
        global::System.Reactive.Concurrency.IScheduler? projectionScheduler = null,
        global::System.Windows.Input.ICommand? toggleGroupCommand = null,
        global::System.Action<EndPointHealthViewModel>? configureRow = null,
        Func<string, string>? keyStringSelector = null,
        IEqualityComparer<string>? keyComparer = null)
    {
        // Checked first so a missing cache fails here with its own parameter name rather than
        // somewhere inside the grid's constructor.
        if (sourceCache is null) throw new ArgumentNullException(nameof(sourceCache));

        // When no options are given, the toggle command and configurator go straight into the
        // default row factory, and the wrapping below is skipped.
        var effectiveOptions = options ?? CreateDefaultRowCollectionOptions(toggleGroupCommand: toggleGroupCommand, configureRow: configureRow);
        // Options from the caller are left untouched when there is nothing to add. When there is a
        // toggle command or configurator, a copy is made so the caller's object is not changed.
        if (options is not null && (toggleGroupCommand is not null || configureRow is not null))
        {
            // Copies each listed setting one by one from the caller's options; only the row
            // factory is replaced.
            effectiveOptions = new global::VirtualGrid.Common.VirtualizingRowCollectionOptions<global::MITEVEX.Models.DTO.System.EndPointHealth, string, EndPointHealthViewModel>
            {
                PageSize = options.PageSize,
                FocusPageRadius = options.FocusPageRadius,
                MaxConcurrentPageLoads = options.MaxConcurrentPageLoads,
                MaxTrackedPages = options.MaxTrackedPages,
                DiagnosticsSink = options.DiagnosticsSink,
                NotificationScheduler = options.NotificationScheduler,
                PlaceholderFactory = options.PlaceholderFactory,
                PageHydrator = options.PageHydrator,
                TraceSink = options.TraceSink,
                RowViewModelFactory = projection =>
                {
                    // The caller's own factory still builds the row first, so any setup it does
                    // stays in place.
                    var row = options.RowViewModelFactory(projection);
                    // The toggle command is set only when the row has none yet. A command set by
                    // the caller's factory wins over the one passed to CreateGrid.
                    if (toggleGroupCommand is not null && row.ToggleGroupCommand is null) row.ToggleGroupCommand = toggleGroupCommand;
                    // Runs after the toggle command is assigned, so the configurator sees the
                    // final command and can still replace it.
                    configureRow?.Invoke(row);
                    return row;
                }
            };
        }

        // The key selector has to return the same string the source cache uses as its key.
        // Otherwise rows and cache entries would not line up.
        var grid = new global::VirtualGrid.Common.VirtualGrid<global::MITEVEX.Models.DTO.System.EndPointHealth, string, EndPointHealthViewModel>(
            sourceCache,
            item => item.EndPoint,
            projectionScheduler,
            effectiveOptions,
            keyStringSelector,
            keyComparer);

        // Columns are set after the grid is built, and this overload always installs the full
        // list. Which columns are visible is managed by the view model overloads.
        grid.SetDisplayColumns(global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthGridMetaData.Columns.All);
        return grid;
    }

    /// <summary>
    /// Returns a view model that is already connected to the cache. Settings passed here take
    /// precedence over those the view model hands to its GridFactory, and configureRow becomes the
    /// view model's row configurator.
    /// </summary>
    public static global::VirtualGrid.Avalonia.ViewModels.DataGridViewModel<global::MITEVEX.Models.DTO.System.EndPointHealth, string, EndPointHealthViewModel> CreateDataGrid(
        global::DynamicData.ISourceCache<global::MITEVEX.Models.DTO.System.EndPointHealth, string> sourceCache,
        global::VirtualGrid.Common.VirtualizingRowCollectionOptions<global::MITEVEX.Models.DTO.System.EndPointHealth, string, EndPointHealthViewModel>? options = null,
        global::System.Reactive.Concurrency.IScheduler? projectionScheduler = null,
        global::System.Action<EndPointHealthViewModel>? configureRow = null,
        Func<string, string>? keyStringSelector = null,
        IEqualityComparer<string>? keyComparer = null)
    {
        // Checked before any view model is built, so a null cache leaves nothing half set up.
        if (sourceCache is null) throw new ArgumentNullException(nameof(sourceCache));

        // Starts from the parameterless overload for the default column lists, then replaces its
        // GridFactory with one that honours this overload's arguments.
        var viewModel = CreateDataGrid();
        // Settings given to this overload take precedence over the ones the view model hands to
        // the factory.
        viewModel.GridFactory = (cache, toggleCommand, factoryOptions, factoryScheduler, factoryKeySelector, factoryComparer) =>
            CreateGrid(
                cache,
                options ?? factoryOptions,
                projectionScheduler ?? factoryScheduler,
                toggleCommand,
                viewModel.RowConfigurator,
                keyStringSelector ?? factoryKeySelector,
                keyComparer ?? factoryComparer);
        // The factory reads viewModel.RowConfigurator each time it runs, not when it is assigned,
        // so this configurator reaches rows even though it is set after the factory.
        viewModel.SetRowConfigurator(configureRow);
        // All columns are registered, but only the Visible subset is shown at first, so the
        // exchange column starts hidden and can still be turned on.
        viewModel.WithColumns(global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthGridMetaData.Columns.All, global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthGridMetaData.Columns.Visible);
        // Connect is the last step, after the factory, configurator and columns are all in place.
        viewModel.Connect(sourceCache);
        return viewModel;
    }

    /// <summary>
    /// Builds a view model that is not connected to any cache, with default column lists and a
    /// GridFactory that passes every argument from the view model straight to CreateGrid. Callers
    /// must connect it themselves.
    /// </summary>
    public static global::VirtualGrid.Avalonia.ViewModels.DataGridViewModel<global::MITEVEX.Models.DTO.System.EndPointHealth, string, EndPointHealthViewModel> CreateDataGrid()
    {
        // The default lists are set in the initializer, so they exist before anything can use the
        // GridFactory.
        var viewModel = new global::VirtualGrid.Avalonia.ViewModels.DataGridViewModel<global::MITEVEX.Models.DTO.System.EndPointHealth, string, EndPointHealthViewModel>
        {
            DefaultAllColumns = global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthGridMetaData.Columns.All,
            DefaultVisibleColumns = global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthGridMetaData.Columns.Visible
        };
        // The lambda captures the view model itself, so the toggle command comes from the view
        // model's call and the row configurator is read fresh on each call.
        viewModel.GridFactory = (cache, toggleCommand, options, projectionScheduler, keyStringSelector, keyComparer) =>
            CreateGrid(
                cache,
                options,
                projectionScheduler,
                toggleCommand,
                viewModel.RowConfigurator,
                keyStringSelector,
                keyComparer);

        return viewModel;
    }

    /// <summary>
    /// Convenience overload for UI use: notifications run on the shared DataGridDefaults scheduler
    /// and projection runs on the ReactiveUI main-thread scheduler.
    /// </summary>
    public static global::VirtualGrid.Avalonia.ViewModels.DataGridViewModel<global::MITEVEX.Models.DTO.System.EndPointHealth, string, EndPointHealthViewModel> CreateDataGrid(
        global::DynamicData.ISourceCache<global::MITEVEX.Models.DTO.System.EndPointHealth, string> sourceCache,
        global::System.Action<EndPointHealthViewModel> configureRow)
    {
        // If DataGridDefaults.NotificationScheduler is null, CreateDefaultRowCollectionOptions
        // checks the same default again and then falls back to Scheduler.Immediate.
        var options = CreateDefaultRowCollectionOptions(global::VirtualGrid.Avalonia.ViewModels.DataGridDefaults.NotificationScheduler, configureRow: configureRow);
        // Because these options are not null, the main overload uses them rather than any options
        // the view model offers, and its own argument checks still run.
        return CreateDataGrid(
            sourceCache,
            options,
            global::ReactiveUI.RxApp.MainThreadScheduler,
            configureRow);
    }

    /// <summary>
    /// Used by the default row factory and callable on its own. The returned row holds no record
    /// data, only the toggle command and whatever configureRow sets.
    /// </summary>
    public static global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthViewModel CreateRowViewModel(
        global::System.Windows.Input.ICommand? toggleGroupCommand = null,
        global::System.Action<global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthViewModel>? configureRow = null)
    {
        // The toggle command is set in the initializer, before configureRow runs, so the
        // configurator can read or override it.
        var row = new global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthViewModel
        {
            ToggleGroupCommand = toggleGroupCommand
        };
        // With a null configurator the row is returned as built.
        configureRow?.Invoke(row);
        return row;
    }

    /// <summary>
    /// Public typed accessors that read each column's value from a row view model rather than from
    /// the record. Each field refers to the same delegate instance held in Delegates.
    /// </summary>
    public static class ColumnAccessors
    {
        /// <summary>
        /// Nested static fields: reading this field first initialises Delegates, so these fields
        /// are never null when read.
        /// </summary>
        public static readonly Func<global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthViewModel, string> EndPoint = Delegates.EndPoint;
        public static readonly Func<global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthViewModel, global::MITEVEX.WebService.Models.ExchangeName?> ExchangeName = Delegates.ExchangeName;
        public static readonly Func<global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthViewModel, string> LastStatus = Delegates.LastStatus;
        public static readonly Func<global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthViewModel, decimal?> LastRoundTripTime = Delegates.LastRoundTripTime;
        public static readonly Func<global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthViewModel, decimal?> AvgRoundTripTime = Delegates.AvgRoundTripTime;
        public static readonly Func<global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthViewModel, decimal?> Jitter = Delegates.Jitter;
        public static readonly Func<global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthViewModel, decimal?> PacketLoss = Delegates.PacketLoss;
        public static readonly Func<global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthViewModel, decimal?> WorstRoundTrip = Delegates.WorstRoundTrip;

        /// <summary>
        /// The Columns descriptors refer to these delegates directly as their
        /// ViewModelAccessorDelegate, so ColumnAccessors and Columns share the same instances.
        /// </summary>
        public static class Delegates
        {
            public static readonly Func<global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthViewModel, string> EndPoint =
                (vm) => vm.EndPoint;

            public static readonly Func<global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthViewModel, global::MITEVEX.WebService.Models.ExchangeName?> ExchangeName =
                (vm) => vm.ExchangeName;

            public static readonly Func<global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthViewModel, string> LastStatus =
                (vm) => vm.LastStatus;

            public static readonly Func<global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthViewModel, decimal?> LastRoundTripTime =
                (vm) => vm.LastRoundTripTime;

            public static readonly Func<global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthViewModel, decimal?> AvgRoundTripTime =
                (vm) => vm.AvgRoundTripTime;

            public static readonly Func<global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthViewModel, decimal?> Jitter =
                (vm) => vm.Jitter;

            public static readonly Func<global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthViewModel, decimal?> PacketLoss =
                (vm) => vm.PacketLoss;

            public static readonly Func<global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthViewModel, decimal?> WorstRoundTrip =
                (vm) => vm.WorstRoundTrip;
        }
    }

    /// <summary>
    /// Sort helpers for enum columns. The exchange column uses this one as its EnumComparer, which
    /// orders values by their member name instead of their number.
    /// </summary>
    private static class EnumComparers
    {
        /// <summary>
        /// Null sorts before any value, and two nulls count as equal. For example, null against a
        /// value gives -1, a value against null gives 1, and null against null gives 0.
        /// </summary>
        public static int Compare_SW_WebService_Models_ExchangeName_(
            MITEVEX.WebService.Models.ExchangeName? left,
            MITEVEX.WebService.Models.ExchangeName? right)
        {
            if (left is null) return right is null ? 0 : -1;
            if (right is null) return 1;

            // Ordinal comparison goes by character code. Uppercase letters come before lowercase
            // ones, so a name that starts with a lowercase letter sorts after every name that
            // starts with an uppercase letter.
            return string.CompareOrdinal(
                GetEnumText_SW_WebService_Models_ExchangeName(left.Value),
                GetEnumText_SW_WebService_Models_ExchangeName(right.Value));
        }

        /// <summary>
        /// Maps each declared member to its own name as fixed text, so the sort order does not
        /// depend on how the enum formats itself.
        /// </summary>
        private static string GetEnumText_SW_WebService_Models_ExchangeName(
            MITEVEX.WebService.Models.ExchangeName value)
        {
            // A value that is not one of the listed members falls to the last arm. Enum.ToString
            // then returns its numeric text, so such values still sort, by their digits.
            return value switch
            {
                MITEVEX.WebService.Models.ExchangeName.All => "All",
                MITEVEX.WebService.Models.ExchangeName.AltCoinTrader => "AltCoinTrader",
                MITEVEX.WebService.Models.ExchangeName.Backtesting => "Backtesting",
                MITEVEX.WebService.Models.ExchangeName.Binance => "Binance",
                MITEVEX.WebService.Models.ExchangeName.BitMEX => "BitMEX",
                MITEVEX.WebService.Models.ExchangeName.Bitfinex => "Bitfinex",
                MITEVEX.WebService.Models.ExchangeName.Bitget => "Bitget",
                MITEVEX.WebService.Models.ExchangeName.Bybit => "Bybit",
                MITEVEX.WebService.Models.ExchangeName.CoinGecko => "CoinGecko",
                MITEVEX.WebService.Models.ExchangeName.Coinbase => "Coinbase",
                MITEVEX.WebService.Models.ExchangeName.CustomBalance => "CustomBalance",
                MITEVEX.WebService.Models.ExchangeName.Deribit => "Deribit",
                MITEVEX.WebService.Models.ExchangeName.Etherscan => "Etherscan",
                MITEVEX.WebService.Models.ExchangeName.FTX => "FTX",
                MITEVEX.WebService.Models.ExchangeName.FTXUS => "FTXUS",
                MITEVEX.WebService.Models.ExchangeName.FXCM => "FXCM",
                MITEVEX.WebService.Models.ExchangeName.GateIO => "GateIO",
                MITEVEX.WebService.Models.ExchangeName.HTX => "HTX",
                MITEVEX.WebService.Models.ExchangeName.Hyperliquid => "Hyperliquid",
                MITEVEX.WebService.Models.ExchangeName.KrakenFutures => "KrakenFutures",
                MITEVEX.WebService.Models.ExchangeName.KrakenSpot => "KrakenSpot",
                MITEVEX.WebService.Models.ExchangeName.Lighter => "Lighter",
                MITEVEX.WebService.Models.ExchangeName.Luno => "Luno",
                MITEVEX.WebService.Models.ExchangeName.None => "None",
                MITEVEX.WebService.Models.ExchangeName.OKX => "OKX",
                MITEVEX.WebService.Models.ExchangeName.Reserved1DontUse => "Reserved1DontUse",
                MITEVEX.WebService.Models.ExchangeName.Reserved2DontUse => "Reserved2DontUse",
                MITEVEX.WebService.Models.ExchangeName.Reserved3DontUse => "Reserved3DontUse",
                MITEVEX.WebService.Models.ExchangeName.Reserved4DontUse => "Reserved4DontUse",
                MITEVEX.WebService.Models.ExchangeName.Reserved5DontUse => "Reserved5DontUse",
                MITEVEX.WebService.Models.ExchangeName.Reserved6DontUse => "Reserved6DontUse",
                MITEVEX.WebService.Models.ExchangeName.Reserved7DontUse => "Reserved7DontUse",
                MITEVEX.WebService.Models.ExchangeName.Reserved8DontUse => "Reserved8DontUse",
                MITEVEX.WebService.Models.ExchangeName.Reserved9DontUse => "Reserved9DontUse",
                MITEVEX.WebService.Models.ExchangeName.SimExchange => "SimExchange",
                MITEVEX.WebService.Models.ExchangeName.Trezor => "Trezor",
                MITEVEX.WebService.Models.ExchangeName.UPbit => "UPbit",
                MITEVEX.WebService.Models.ExchangeName.VALR => "VALR",
                MITEVEX.WebService.Models.ExchangeName.Zerion => "Zerion",
                MITEVEX.WebService.Models.ExchangeName.dYdX => "dYdX",
                _ => value.ToString() ?? string.Empty
            };
        }
    }

    /// <summary>
    /// Aggregation for the exchange column when rows are rolled up: a single shared value, or
    /// nothing.
    /// </summary>
    private static class EnumAggregators
    {
        /// <summary>
        /// Gives the common value when every item is equal, and default (null) otherwise. For
        /// example, [A, A, A] gives A, [A, B] gives null, and an empty sequence gives null.
        /// </summary>
        public static MITEVEX.WebService.Models.ExchangeName? Aggregate_SW_WebService_Models_ExchangeName_(
            global::System.Collections.Generic.IEnumerable<MITEVEX.WebService.Models.ExchangeName?> values)
        {
            // The enumerator is disposed when the method returns, including the early returns
            // inside the loop.
            using var enumerator = values.GetEnumerator();
            // With no items at all, the method returns null right away.
            if (!enumerator.MoveNext()) return default;

            // The first item is the reference value, and every later item is compared to it.
            var first = enumerator.Current;
            while (enumerator.MoveNext())
            {
                // The default comparer for the nullable enum treats null and a value as different,
                // so a mix of null and A gives null.
                if (!global::System.Collections.Generic.EqualityComparer<MITEVEX.WebService.Models.ExchangeName?>.Default.Equals(first, enumerator.Current))
                    return default;
            }

            // Reached only when no item differed, including when there was only one item.
            return first;
        }
    }

    /// <summary>
    /// Descriptors for each grid column, plus lists of them. Static fields start up in the order
    /// they are written, so All, Visible and Sortable have to stay below the columns they list, or
    /// those entries would be null.
    /// </summary>
    public static class Columns
    {
        /// <summary>
        /// Each descriptor takes a name, a selector that calls the matching private method on the
        /// record, and a flag. Exportable is false on every column, which is why the Exportable
        /// list is empty.
        /// </summary>
        public static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, string, string> EndPoint = new(
            "EndPoint",
            model => global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthGridMetaData.EndPoint(model),
            true)
        {
            ColumnIndex = 0,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = global::VirtualGrid.Common.AggregationHelpers.Aggregate<string>,
            ColumnHeader = "Endpoint",
            BindingMember = "EndPoint",
            MemberPath = "EndPoint",
            ViewModelAccessorDelegate = global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthGridMetaData.ColumnAccessors.Delegates.EndPoint,
            ViewModelPropertyName = "EndPoint",
            AutoCellWrapperFactory = DataGrid.Cells.EndPointHealthAutoCellViewModel.Create
        };

        /// <summary>
        /// The only enum column. IsEnum is paired with the name-based comparer, and the aggregator
        /// gives a value only when every row shares it.
        /// </summary>
        public static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, string, global::MITEVEX.WebService.Models.ExchangeName?> ExchangeName = new(
            "ExchangeName",
            model => global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthGridMetaData.ExchangeName(model),
            true)
        {
            ColumnIndex = 1,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = true,
            EnumComparer = EnumComparers.Compare_SW_WebService_Models_ExchangeName_,
            Aggregation = EnumAggregators.Aggregate_SW_WebService_Models_ExchangeName_,
            ColumnHeader = "ExchangeName",
            BindingMember = "ExchangeName",
            MemberPath = "ExchangeName",
            ViewModelAccessorDelegate = global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthGridMetaData.ColumnAccessors.Delegates.ExchangeName,
            ViewModelPropertyName = "ExchangeName",
            AutoCellWrapperFactory = DataGrid.Cells.EndPointHealthAutoCellViewModel.Create
        };

        /// <summary>
        /// Aggregates as a string column, like the endpoint, because its value was turned into text
        /// by LastStatus.
        /// </summary>
        public static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, string, string> LastStatus = new(
            "LastStatus",
            model => global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthGridMetaData.LastStatus(model),
            true)
        {
            ColumnIndex = 2,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = global::VirtualGrid.Common.AggregationHelpers.Aggregate<string>,
            ColumnHeader = "Last Status",
            BindingMember = "LastStatus",
            MemberPath = "LastStatus",
            ViewModelAccessorDelegate = global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthGridMetaData.ColumnAccessors.Delegates.LastStatus,
            ViewModelPropertyName = "LastStatus",
            AutoCellWrapperFactory = DataGrid.Cells.EndPointHealthAutoCellViewModel.Create
        };

        /// <summary>
        /// The decimal columns turn off aggregation and set no Aggregation delegate. Each adds a
        /// decimal settings view model that is created fresh for each column, plus the matching
        /// cell wrapper.
        /// </summary>
        public static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, string, decimal?> LastRoundTripTime = new(
            "LastRoundTripTime",
            model => global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthGridMetaData.LastRoundTripTime(model),
            true)
        {
            ColumnIndex = 3,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            ColumnHeader = "Last Round Trip (ms)",
            BindingMember = "LastRoundTripTime",
            MemberPath = "LastRoundTripTime",
            ViewModelAccessorDelegate = global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthGridMetaData.ColumnAccessors.Delegates.LastRoundTripTime,
            ViewModelPropertyName = "LastRoundTripTime",
            CellSettingsType = typeof(global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.DecimalColumnSettingsViewModel),
            CellSettingsFactory = () => new global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.DecimalColumnSettingsViewModel(),
            CellWrapperFactory = DataGrid.Cells.DecimalCellWithSettings.Create,
            AutoCellWrapperFactory = DataGrid.Cells.EndPointHealthAutoCellViewModel.Create
        };

        /// <summary>
        /// Same decimal setup as the other number columns, plus a sentiment. The first argument is
        /// ignored, the projection's Row is passed as the record, and the cell value is graded by
        /// RoundTripSentimentCalculator.
        /// </summary>
        public static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, string, decimal?> AvgRoundTripTime = new(
            "AvgRoundTripTime",
            model => global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthGridMetaData.AvgRoundTripTime(model),
            true)
        {
            ColumnIndex = 4,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            SentimentCalculator = (_, projection, value) =>
                global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthGridMetaData.RoundTripSentimentCalculator(
                    projection.Row,
                    value),
            ColumnHeader = "Avg Round Trip (ms)",
            BindingMember = "AvgRoundTripTime",
            MemberPath = "AvgRoundTripTime",
            ViewModelAccessorDelegate = global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthGridMetaData.ColumnAccessors.Delegates.AvgRoundTripTime,
            ViewModelPropertyName = "AvgRoundTripTime",
            CellSettingsType = typeof(global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.DecimalColumnSettingsViewModel),
            CellSettingsFactory = () => new global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.DecimalColumnSettingsViewModel(),
            CellWrapperFactory = DataGrid.Cells.DecimalCellWithSettings.Create,
            AutoCellWrapperFactory = DataGrid.Cells.EndPointHealthAutoCellViewModel.Create
        };

        /// <summary>
        /// The header has no unit, unlike the round-trip columns, but the cell uses the same
        /// decimal settings and wrapper.
        /// </summary>
        public static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, string, decimal?> Jitter = new(
            "Jitter",
            model => global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthGridMetaData.Jitter(model),
            true)
        {
            ColumnIndex = 5,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            ColumnHeader = "Jitter",
            BindingMember = "Jitter",
            MemberPath = "Jitter",
            ViewModelAccessorDelegate = global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthGridMetaData.ColumnAccessors.Delegates.Jitter,
            ViewModelPropertyName = "Jitter",
            CellSettingsType = typeof(global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.DecimalColumnSettingsViewModel),
            CellSettingsFactory = () => new global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.DecimalColumnSettingsViewModel(),
            CellWrapperFactory = DataGrid.Cells.DecimalCellWithSettings.Create,
            AutoCellWrapperFactory = DataGrid.Cells.EndPointHealthAutoCellViewModel.Create
        };

        /// <summary>
        /// The header says percent, but no scaling happens here; the record's value is shown as it
        /// is.
        /// </summary>
        public static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, string, decimal?> PacketLoss = new(
            "PacketLoss",
            model => global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthGridMetaData.PacketLoss(model),
            true)
        {
            ColumnIndex = 6,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            ColumnHeader = "Packet Loss (%)",
            BindingMember = "PacketLoss",
            MemberPath = "PacketLoss",
            ViewModelAccessorDelegate = global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthGridMetaData.ColumnAccessors.Delegates.PacketLoss,
            ViewModelPropertyName = "PacketLoss",
            CellSettingsType = typeof(global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.DecimalColumnSettingsViewModel),
            CellSettingsFactory = () => new global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.DecimalColumnSettingsViewModel(),
            CellWrapperFactory = DataGrid.Cells.DecimalCellWithSettings.Create,
            AutoCellWrapperFactory = DataGrid.Cells.EndPointHealthAutoCellViewModel.Create
        };

        /// <summary>
        /// The last column, with ColumnIndex 7. Every column in the All list has a ColumnIndex
        /// equal to its position there, from 0 to 7.
        /// </summary>
        public static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, string, decimal?> WorstRoundTrip = new(
            "WorstRoundTrip",
            model => global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthGridMetaData.WorstRoundTrip(model),
            true)
        {
            ColumnIndex = 7,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            ColumnHeader = "Worst Round Trip (ms)",
            BindingMember = "WorstRoundTrip",
            MemberPath = "WorstRoundTrip",
            ViewModelAccessorDelegate = global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.EndPointHealthGridMetaData.ColumnAccessors.Delegates.WorstRoundTrip,
            ViewModelPropertyName = "WorstRoundTrip",
            CellSettingsType = typeof(global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.DecimalColumnSettingsViewModel),
            CellSettingsFactory = () => new global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.DecimalColumnSettingsViewModel(),
            CellWrapperFactory = DataGrid.Cells.DecimalCellWithSettings.Create,
            AutoCellWrapperFactory = DataGrid.Cells.EndPointHealthAutoCellViewModel.Create
        };

        /// <summary>
        /// The full list in ColumnIndex order, used by CreateGrid and as the default list of all
        /// columns in the view model.
        /// </summary>
        public static readonly global::System.Collections.Generic.IReadOnlyList<global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, string>> All =
            new global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, string>[]
            {
                EndPoint,
                ExchangeName,
                LastStatus,
                LastRoundTripTime,
                AvgRoundTripTime,
                Jitter,
                PacketLoss,
                WorstRoundTrip
            };

        /// <summary>
        /// The same order as All minus the exchange column, in line with its VisibleByDefault =
        /// false.
        /// </summary>
        public static readonly global::System.Collections.Generic.IReadOnlyList<global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, string>> Visible =
            new global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, string>[]
            {
                EndPoint,
                LastStatus,
                LastRoundTripTime,
                AvgRoundTripTime,
                Jitter,
                PacketLoss,
                WorstRoundTrip
            };

        /// <summary>
        /// Empty because every descriptor above sets Exportable to false. Setting it to true on a
        /// column means adding that column here too.
        /// </summary>
        public static readonly global::System.Collections.Generic.IReadOnlyList<global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, string>> Exportable =
            new global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, string>[]
            {
            };

        /// <summary>
        /// Lists all eight columns because each one sets AllowSortBy to true.
        /// </summary>
        public static readonly global::System.Collections.Generic.IReadOnlyList<global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, string>> Sortable =
            new global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, string>[]
            {
                EndPoint,
                ExchangeName,
                LastStatus,
                LastRoundTripTime,
                AvgRoundTripTime,
                Jitter,
                PacketLoss,
                WorstRoundTrip
            };

        /// <summary>
        /// A property returning the endpoint descriptor, the same key CreateGrid uses as item =&gt;
        /// item.EndPoint.
        /// </summary>
        public static global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, string> Key => EndPoint;
    }
}
