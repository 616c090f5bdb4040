using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Windows.Input;
using VirtualGrid.Common;
using VirtualGrid.Avalonia.Utils;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using MITEVEX.Core.ViewModels;
using MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
using static MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns;
using MITEVEX.ViewModels.VirtualDataGrid;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;

namespace MITEVEX.ViewModels.ViewModels.Balances
{
    /// <summary>
    /// Auto-generated metadata for SWBalanceDTO.
    /// </summary>
    [VirtualGridMetadata(typeof(MITEVEX.Models.DTO.Private.SWBalanceDTO), GenerateViewModel = true)]
    public class SWBalanceGridMetadata
    {
        [KeyColumn]
        [GridColumn("Id", AllowSort = false, AllowGroup = false, VisibleByDefault = false)]
        private static int UniqueId(MITEVEX.Models.DTO.Private.SWBalanceDTO dto) => dto.UniqueId;

        [GridColumn("Exchange", AllowGroup = true, ColumnType = typeof(ExchangeColumn), CellSettingsType = typeof(ExchangeColumnSettingsViewModel))]
        private static ExchangeName? Exchange(MITEVEX.Models.DTO.Private.SWBalanceDTO dto) => dto.ExchangeName;

        [GridColumn("Site", AllowGroup = true, VisibleByDefault = false)]
        private static ExchangeSite? Site(MITEVEX.Models.DTO.Private.SWBalanceDTO dto) => dto.ExchangeSite;

        [GridColumn("Acc. Name", AllowGroup = true)]
        private static string AccountName(MITEVEX.Models.DTO.Private.SWBalanceDTO dto) => dto.AccountName;

        [GridColumn("Asset Type", AllowGroup = true)]
        private static string AssetType(MITEVEX.Models.DTO.Private.SWBalanceDTO dto) => UserFriendlyStrings.ToFriendlyName(dto.ExchangeInstrumentKind);

        [GridColumn("Coin", AllowGroup = true, ColumnType = typeof(CoinColumn), CellSettingsType = typeof(CoinColumnSettingsViewModel))]
        private static string Coin(MITEVEX.Models.DTO.Private.SWBalanceDTO dto) => 
            !string.IsNullOrEmpty(dto.DexName) 
                ? $"{dto.BaseCurrency} ({dto.DexName})" 
                : dto.BaseCurrency;

        [GridCalculatedColumn("Price", Aggregate = false, Format = ColumnFormatting.Currency, ColumnType = typeof(UserCurrencyColumn))]
        private static CurrencyValue PriceInUserCurrency(MITEVEX.Models.DTO.Private.SWBalanceDTO dto)
            => CurrencyValue.From(dto.UserCurrency, dto.PriceInUserCurrency);

        [GridCalculatedColumn("NAV",
            AggregatorType = typeof(CurrencyValue), AggregatorMethodName = "Aggregate",
            SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = "PositiveNegative",
            ColumnType = typeof(UserCurrencyColumn))]
        private static CurrencyValue UserCurrencyNav(MITEVEX.Models.DTO.Private.SWBalanceDTO dto)
            => CurrencyValue.From(dto.UserCurrency, dto.UserCurrency_NAV);

        [GridCalculatedColumn("UPnL",
            AggregatorType = typeof(CurrencyValue), AggregatorMethodName = "Aggregate",
            SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = "PositiveNegative",
            ColumnType = typeof(UserCurrencyColumn))]
        private static CurrencyValue UserCurrencyUPnl(MITEVEX.Models.DTO.Private.SWBalanceDTO dto)
            => CurrencyValue.From(dto.UserCurrency, dto.UserCurrency_UPnl);

        [GridCalculatedColumn("Wallet Balance (Coin)", AggregatorType = typeof(CurrencyValue), AggregatorMethodName = "Aggregate")]
        private static CurrencyValue BaseCurrencyWalletBalance(MITEVEX.Models.DTO.Private.SWBalanceDTO dto)
            => CurrencyValue.From(dto.BaseCurrency, dto.BaseCurrency_WalletBalance);

        [GridCalculatedColumn("UPnL (Coin)", AggregatorType = typeof(CurrencyValue), AggregatorMethodName = "Aggregate",
            SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = "PositiveNegative")]
        private static CurrencyValue BaseCurrencyUPnl(MITEVEX.Models.DTO.Private.SWBalanceDTO dto)
            => CurrencyValue.From(dto.BaseCurrency, dto.BaseCurrency_UPnl);

        [GridCalculatedColumn("NAV (Coin)", AggregatorType = typeof(CurrencyValue), AggregatorMethodName = "Aggregate",
            SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = "PositiveNegative")]
        private static CurrencyValue BaseCurrencyNav(MITEVEX.Models.DTO.Private.SWBalanceDTO dto)
            => CurrencyValue.From(dto.BaseCurrency, dto.BaseCurrency_NAV);

        [GridCalculatedColumn("UPnL (BTC)", AggregatorType = typeof(CurrencyValue), AggregatorMethodName = "Aggregate",
            SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = "PositiveNegative",
            VisibleByDefault = false)]
        private static CurrencyValue BtcUPnl(MITEVEX.Models.DTO.Private.SWBalanceDTO dto)
            => CurrencyValue.From("BTC", dto.BTC_UPnl);

        [GridCalculatedColumn("NAV (BTC)", AggregatorType = typeof(CurrencyValue), AggregatorMethodName = "Aggregate",
            SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = "PositiveNegative",
            VisibleByDefault = false)]
        private static CurrencyValue BtcNav(MITEVEX.Models.DTO.Private.SWBalanceDTO dto)
            => CurrencyValue.From("BTC", dto.BTC_NAV);

        [GridCalculatedColumn("Available (Coin)", AggregatorType = typeof(CurrencyValue), AggregatorMethodName = "Aggregate",
            VisibleByDefault = false)]
        private static CurrencyValue BaseCurrencyAvailable(MITEVEX.Models.DTO.Private.SWBalanceDTO dto)
            => CurrencyValue.From(dto.BaseCurrency, dto.BaseCurrency_Available);

        [GridColumn("User Currency", AllowGroup = true, VisibleByDefault = false)]
        private static string UserCurrency(MITEVEX.Models.DTO.Private.SWBalanceDTO dto) => dto.UserCurrency;

        [GridColumn("Curr (Base)", AllowGroup = true, VisibleByDefault = false)]
        private static string BaseCurrency(MITEVEX.Models.DTO.Private.SWBalanceDTO dto) => dto.BaseCurrency;

        [GridCalculatedColumn("Wallet Balance", AggregatorType = typeof(CurrencyValue), AggregatorMethodName = "Aggregate", 
            VisibleByDefault = false, ColumnType = typeof(UserCurrencyColumn))]
        private static CurrencyValue UserCurrencyWalletBalance(MITEVEX.Models.DTO.Private.SWBalanceDTO dto)
            => CurrencyValue.From(dto.UserCurrency, dto.UserCurrency_WalletBalance);

        [GridColumn("Reception Time UTC", VisibleByDefault = false)]
        private static DateTime LastUpdateTimeUtc(MITEVEX.Models.DTO.Private.SWBalanceDTO dto) => dto.LastUpdateTimeUTC;

        [GridColumn("Classification", AllowGroup = true, VisibleByDefault = false)]
        private static string Classification(MITEVEX.Models.DTO.Private.SWBalanceDTO dto) => UserFriendlyStrings.ToFriendlyName(dto.Classification);

        [GridColumn("Network", AllowGroup = true, VisibleByDefault = false)]
        private static string Network(MITEVEX.Models.DTO.Private.SWBalanceDTO dto) => dto.Network;

        [GridColumn("Protocol", AllowGroup = true, VisibleByDefault = false)]
        private static string Protocol(MITEVEX.Models.DTO.Private.SWBalanceDTO dto) => dto.Protocol;

        [GridColumn("API Key UniqueId", AllowGroup = true, VisibleByDefault = false)]
        private static string ApiKeyUniqueId(MITEVEX.Models.DTO.Private.SWBalanceDTO dto) => dto.ApiKeyUniqueId;

        public static VirtualizingRowCollectionOptions<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, SWBalanceDTOViewModel> CreateDefaultRowCollectionOptions(
            IScheduler? notificationScheduler = null,
            ICommand? toggleGroupCommand = null,
            Action<SWBalanceDTOViewModel>? configureRow = null,
            int pageSize = 60,
            int maxTrackedPages = 3)
        {
            var options = new VirtualizingRowCollectionOptions<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, SWBalanceDTOViewModel>
            {
                PageSize = pageSize,
                MaxTrackedPages = maxTrackedPages,
                NotificationScheduler = notificationScheduler ?? DataGridDefaults.NotificationScheduler ?? Scheduler.Immediate,
                RowViewModelFactory = (VirtualGrid.Common.RowPresentation<MITEVEX.Models.DTO.Private.SWBalanceDTO, int> projection) => CreateRowViewModel(toggleGroupCommand, configureRow)
            };

            return options;
        }

        /// <summary>
        /// Default row collection options created from the generated factory.
        /// </summary>
        public static VirtualizingRowCollectionOptions<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, SWBalanceDTOViewModel> DefaultRowCollectionOptions
            => CreateDefaultRowCollectionOptions();

        public static VirtualGrid<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, SWBalanceDTOViewModel> CreateGrid(
            DynamicData.ISourceCache<MITEVEX.Models.DTO.Private.SWBalanceDTO, int> sourceCache,
            VirtualizingRowCollectionOptions<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, SWBalanceDTOViewModel>? options = null,
            IScheduler? projectionScheduler = null,
            ICommand? toggleGroupCommand = null,
            Action<SWBalanceDTOViewModel>? configureRow = null,
            Func<int, string>? keyStringSelector = null,
            IEqualityComparer<int>? keyComparer = null)
        {
            if (sourceCache == null)
                throw new ArgumentNullException(nameof(sourceCache));

            var rowOptions = options ?? CreateDefaultRowCollectionOptions(
                toggleGroupCommand: toggleGroupCommand,
                configureRow: configureRow);

            if (options != null && (toggleGroupCommand != null || configureRow != null))
            {
                rowOptions = new VirtualizingRowCollectionOptions<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, SWBalanceDTOViewModel>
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
                    RowViewModelFactory = (VirtualGrid.Common.RowPresentation<MITEVEX.Models.DTO.Private.SWBalanceDTO, int> projection) =>
                    {
                        var vm = options.RowViewModelFactory(projection);
                        if (toggleGroupCommand != null && vm.ToggleGroupCommand == null)
                            vm.ToggleGroupCommand = toggleGroupCommand;
                        configureRow?.Invoke(vm);
                        return vm;
                    }
                };
            }

            var grid = new VirtualGrid<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, SWBalanceDTOViewModel>(
                sourceCache,
                (row) => row.UniqueId,
                projectionScheduler,
                rowOptions,
                keyStringSelector,
                keyComparer);

            grid.SetDisplayColumns(Columns.All);
            return grid;
        }

        public static DataGridViewModel<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, SWBalanceDTOViewModel> CreateDataGrid(
            DynamicData.ISourceCache<MITEVEX.Models.DTO.Private.SWBalanceDTO, int> sourceCache,
            VirtualizingRowCollectionOptions<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, SWBalanceDTOViewModel>? options = null,
            IScheduler? projectionScheduler = null,
            Action<SWBalanceDTOViewModel>? configureRow = null,
            Func<int, string>? keyStringSelector = null,
            IEqualityComparer<int>? keyComparer = null)
        {
            if (sourceCache == null)
                throw new ArgumentNullException(nameof(sourceCache));

            var viewModel = CreateDataGrid();
            viewModel.GridFactory = (cache, toggleCommand, gridOptions, gridProjectionScheduler, gridKeyStringSelector, gridKeyComparer) =>
                CreateGrid(
                    cache,
                    options ?? gridOptions,
                    projectionScheduler ?? gridProjectionScheduler,
                    toggleCommand,
                    viewModel.RowConfigurator,
                    keyStringSelector ?? gridKeyStringSelector,
                    keyComparer ?? gridKeyComparer);
            viewModel.SetRowConfigurator(configureRow);
            viewModel.WithColumns(Columns.All, visibleColumns: Columns.Visible);
            viewModel.Connect(sourceCache);
            return viewModel;
        }

        public static DataGridViewModel<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, SWBalanceDTOViewModel> CreateDataGrid()
        {
            var viewModel = new DataGridViewModel<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, SWBalanceDTOViewModel>();
            viewModel.DefaultAllColumns = Columns.All;
            viewModel.DefaultVisibleColumns = Columns.Visible;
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

        public static DataGridViewModel<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, SWBalanceDTOViewModel> CreateDataGrid(
            DynamicData.ISourceCache<MITEVEX.Models.DTO.Private.SWBalanceDTO, int> sourceCache,
            Action<SWBalanceDTOViewModel> configureRow)
        {
            var options = CreateDefaultRowCollectionOptions(
                notificationScheduler: DataGridDefaults.NotificationScheduler,
                configureRow: configureRow);

            return CreateDataGrid(
                sourceCache: sourceCache,
                options: options,
                projectionScheduler: ReactiveUI.RxApp.MainThreadScheduler,
                configureRow: configureRow);
        }
        
        public static SWBalanceDTOViewModel CreateRowViewModel(
            ICommand? toggleGroupCommand = null,
            Action<SWBalanceDTOViewModel>? configureRow = null)
        {
            var vm = new SWBalanceDTOViewModel { ToggleGroupCommand = toggleGroupCommand };
            configureRow?.Invoke(vm);
            return vm;
        }
        public static class Columns
        {
        public static readonly DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, int> UniqueId =
            new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, int>(
                "UniqueId",
                model => SWBalanceGridMetadata.UniqueId(model))
            {
                ColumnHeader = "Id",
                BindingMember = "UniqueId",
                MemberPath = "UniqueId",
                ViewModelAccessorDelegate = SWBalanceGridMetadata.ColumnAccessors.Delegates.UniqueId,
                ViewModelPropertyName = "UniqueId",
                ColumnIndex = 0,
                AllowGroupBy = false,
                AllowSortBy = false,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                AutoCellWrapperFactory = SWBalanceDTOAutoCellViewModel.Create,
            };

        public static readonly DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, ExchangeName?> Exchange =
            new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, ExchangeName?>(
                "Exchange",
                model => SWBalanceGridMetadata.Exchange(model))
            {
                ColumnHeader = "Exchange",
                BindingMember = "Exchange",
                MemberPath = "Exchange",
                ViewModelAccessorDelegate = SWBalanceGridMetadata.ColumnAccessors.Delegates.Exchange,
                ViewModelPropertyName = "Exchange",
                ColumnIndex = 1,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = true,
                EnumComparer = EnumComparers.Compare_SW_WebService_Models_ExchangeName_,
                Aggregation = EnumAggregators.Aggregate_SW_WebService_Models_ExchangeName_,
                ColumnType = typeof(ExchangeColumn),
                CellSettingsType = typeof(ExchangeColumnSettingsViewModel),
                CellSettingsFactory = () => new ExchangeColumnSettingsViewModel(),
                CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.ExchangeNameCellWithSettings.Create,
                AutoCellWrapperFactory = SWBalanceDTOAutoCellViewModel.Create,
            };

        public static readonly DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, ExchangeSite?> Site =
            new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, ExchangeSite?>(
                "Site",
                model => SWBalanceGridMetadata.Site(model))
            {
                ColumnHeader = "Site",
                BindingMember = "Site",
                MemberPath = "Site",
                ViewModelAccessorDelegate = SWBalanceGridMetadata.ColumnAccessors.Delegates.Site,
                ViewModelPropertyName = "Site",
                ColumnIndex = 2,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = true,
                EnumComparer = EnumComparers.Compare_SW_WebService_Models_ExchangeSite_,
                Aggregation = EnumAggregators.Aggregate_SW_WebService_Models_ExchangeSite_,
                AutoCellWrapperFactory = SWBalanceDTOAutoCellViewModel.Create,
            };

        public static readonly DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, string> AccountName =
            new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, string>(
                "AccountName",
                model => SWBalanceGridMetadata.AccountName(model))
            {
                ColumnHeader = "Acc. Name",
                BindingMember = "AccountName",
                MemberPath = "AccountName",
                ViewModelAccessorDelegate = SWBalanceGridMetadata.ColumnAccessors.Delegates.AccountName,
                ViewModelPropertyName = "AccountName",
                ColumnIndex = 3,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate<string>,
                AutoCellWrapperFactory = SWBalanceDTOAutoCellViewModel.Create,
            };

        public static readonly DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, string> AssetType =
            new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, string>(
                "AssetType",
                model => SWBalanceGridMetadata.AssetType(model))
            {
                ColumnHeader = "Asset Type",
                BindingMember = "AssetType",
                MemberPath = "AssetType",
                ViewModelAccessorDelegate = SWBalanceGridMetadata.ColumnAccessors.Delegates.AssetType,
                ViewModelPropertyName = "AssetType",
                ColumnIndex = 4,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate<string>,
                AutoCellWrapperFactory = SWBalanceDTOAutoCellViewModel.Create,
            };

        public static readonly DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, string> Coin =
            new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, string>(
                "Coin",
                model => SWBalanceGridMetadata.Coin(model))
            {
                ColumnHeader = "Coin",
                BindingMember = "Coin",
                MemberPath = "Coin",
                ViewModelAccessorDelegate = SWBalanceGridMetadata.ColumnAccessors.Delegates.Coin,
                ViewModelPropertyName = "Coin",
                ColumnIndex = 5,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate<string>,
                ColumnType = typeof(CoinColumn),
                CellSettingsType = typeof(CoinColumnSettingsViewModel),
                CellSettingsFactory = () => new CoinColumnSettingsViewModel(),
                CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.StringCellWithSettings.Create,
                AutoCellWrapperFactory = SWBalanceDTOAutoCellViewModel.Create,
            };

        public static readonly DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> PriceInUserCurrency =
            new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(
                "PriceInUserCurrency",
                model => SWBalanceGridMetadata.PriceInUserCurrency(model))
            {
                ColumnHeader = "Price",
                BindingMember = "PriceInUserCurrency",
                MemberPath = "PriceInUserCurrency",
                ViewModelAccessorDelegate = SWBalanceGridMetadata.ColumnAccessors.Delegates.PriceInUserCurrency,
                ViewModelPropertyName = "PriceInUserCurrency",
                ColumnIndex = 6,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                ColumnType = typeof(UserCurrencyColumn),
                CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
                CellSettingsFactory = () => new CurrencyColumnSettingsViewModel { Format = ColumnFormatting.Currency },
                CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.CurrencyValueCellWithSettings.Create,
                AutoCellWrapperFactory = SWBalanceDTOAutoCellViewModel.Create
            };

        public static readonly DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> UserCurrencyNav =
            new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(
                "UserCurrencyNav",
                model => SWBalanceGridMetadata.UserCurrencyNav(model))
            {
                ColumnHeader = "NAV",
                BindingMember = "UserCurrencyNav",
                MemberPath = "UserCurrencyNav",
                ViewModelAccessorDelegate = SWBalanceGridMetadata.ColumnAccessors.Delegates.UserCurrencyNav,
                ViewModelPropertyName = "UserCurrencyNav",
                ColumnIndex = 7,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.Aggregate,
                SentimentCalculator = (_, _, value) => SentimentCalculators.PositiveNegative(value),
                ColumnType = typeof(UserCurrencyColumn),
                CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
                CellSettingsFactory = () => new CurrencyColumnSettingsViewModel(),
                CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.CurrencyValueCellWithSettings.Create,
                AutoCellWrapperFactory = SWBalanceDTOAutoCellViewModel.Create
            };

        public static readonly DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> UserCurrencyUPnl =
            new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(
                "UserCurrencyUPnl",
                model => SWBalanceGridMetadata.UserCurrencyUPnl(model))
            {
                ColumnHeader = "UPnL",
                BindingMember = "UserCurrencyUPnl",
                MemberPath = "UserCurrencyUPnl",
                ViewModelAccessorDelegate = SWBalanceGridMetadata.ColumnAccessors.Delegates.UserCurrencyUPnl,
                ViewModelPropertyName = "UserCurrencyUPnl",
                ColumnIndex = 8,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.Aggregate,
                SentimentCalculator = (_, _, value) => SentimentCalculators.PositiveNegative(value),
                ColumnType = typeof(UserCurrencyColumn),
                CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
                CellSettingsFactory = () => new CurrencyColumnSettingsViewModel(),
                CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.CurrencyValueCellWithSettings.Create,
                AutoCellWrapperFactory = SWBalanceDTOAutoCellViewModel.Create
            };

        public static readonly DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> BaseCurrencyWalletBalance =
            new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(
                "BaseCurrencyWalletBalance",
                model => SWBalanceGridMetadata.BaseCurrencyWalletBalance(model))
            {
                ColumnHeader = "Wallet Balance (Coin)",
                BindingMember = "BaseCurrencyWalletBalance",
                MemberPath = "BaseCurrencyWalletBalance",
                ViewModelAccessorDelegate = SWBalanceGridMetadata.ColumnAccessors.Delegates.BaseCurrencyWalletBalance,
                ViewModelPropertyName = "BaseCurrencyWalletBalance",
                ColumnIndex = 9,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.Aggregate,
                CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
                CellSettingsFactory = () => new CurrencyColumnSettingsViewModel(),
                CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.CurrencyValueCellWithSettings.Create,
                AutoCellWrapperFactory = SWBalanceDTOAutoCellViewModel.Create
            };

        public static readonly DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> BaseCurrencyUPnl =
            new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(
                "BaseCurrencyUPnl",
                model => SWBalanceGridMetadata.BaseCurrencyUPnl(model))
            {
                ColumnHeader = "UPnL (Coin)",
                BindingMember = "BaseCurrencyUPnl",
                MemberPath = "BaseCurrencyUPnl",
                ViewModelAccessorDelegate = SWBalanceGridMetadata.ColumnAccessors.Delegates.BaseCurrencyUPnl,
                ViewModelPropertyName = "BaseCurrencyUPnl",
                ColumnIndex = 10,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.Aggregate,
                SentimentCalculator = (_, _, value) => SentimentCalculators.PositiveNegative(value),
                CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
                CellSettingsFactory = () => new CurrencyColumnSettingsViewModel(),
                CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.CurrencyValueCellWithSettings.Create,
                AutoCellWrapperFactory = SWBalanceDTOAutoCellViewModel.Create
            };

        public static readonly DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> BaseCurrencyNav =
            new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(
                "BaseCurrencyNav",
                model => SWBalanceGridMetadata.BaseCurrencyNav(model))
            {
                ColumnHeader = "NAV (Coin)",
                BindingMember = "BaseCurrencyNav",
                MemberPath = "BaseCurrencyNav",
                ViewModelAccessorDelegate = SWBalanceGridMetadata.ColumnAccessors.Delegates.BaseCurrencyNav,
                ViewModelPropertyName = "BaseCurrencyNav",
                ColumnIndex = 11,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.Aggregate,
                SentimentCalculator = (_, _, value) => SentimentCalculators.PositiveNegative(value),
                CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
                CellSettingsFactory = () => new CurrencyColumnSettingsViewModel(),
                CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.CurrencyValueCellWithSettings.Create,
                AutoCellWrapperFactory = SWBalanceDTOAutoCellViewModel.Create
            };

        public static readonly DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> BtcUPnl =
            new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(
                "BtcUPnl",
                model => SWBalanceGridMetadata.BtcUPnl(model))
            {
                ColumnHeader = "UPnL (BTC)",
                BindingMember = "BtcUPnl",
                MemberPath = "BtcUPnl",
                ViewModelAccessorDelegate = SWBalanceGridMetadata.ColumnAccessors.Delegates.BtcUPnl,
                ViewModelPropertyName = "BtcUPnl",
                ColumnIndex = 12,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.Aggregate,
                SentimentCalculator = (_, _, value) => SentimentCalculators.PositiveNegative(value),
                CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
                CellSettingsFactory = () => new CurrencyColumnSettingsViewModel(),
                CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.CurrencyValueCellWithSettings.Create,
                AutoCellWrapperFactory = SWBalanceDTOAutoCellViewModel.Create
            };

        public static readonly DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> BtcNav =
            new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(
                "BtcNav",
                model => SWBalanceGridMetadata.BtcNav(model))
            {
                ColumnHeader = "NAV (BTC)",
                BindingMember = "BtcNav",
                MemberPath = "BtcNav",
                ViewModelAccessorDelegate = SWBalanceGridMetadata.ColumnAccessors.Delegates.BtcNav,
                ViewModelPropertyName = "BtcNav",
                ColumnIndex = 13,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.Aggregate,
                SentimentCalculator = (_, _, value) => SentimentCalculators.PositiveNegative(value),
                CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
                CellSettingsFactory = () => new CurrencyColumnSettingsViewModel(),
                CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.CurrencyValueCellWithSettings.Create,
                AutoCellWrapperFactory = SWBalanceDTOAutoCellViewModel.Create
            };

        public static readonly DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> BaseCurrencyAvailable =
            new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(
                "BaseCurrencyAvailable",
                model => SWBalanceGridMetadata.BaseCurrencyAvailable(model))
            {
                ColumnHeader = "Available (Coin)",
                BindingMember = "BaseCurrencyAvailable",
                MemberPath = "BaseCurrencyAvailable",
                ViewModelAccessorDelegate = SWBalanceGridMetadata.ColumnAccessors.Delegates.BaseCurrencyAvailable,
                ViewModelPropertyName = "BaseCurrencyAvailable",
                ColumnIndex = 14,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.Aggregate,
                CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
                CellSettingsFactory = () => new CurrencyColumnSettingsViewModel(),
                CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.CurrencyValueCellWithSettings.Create,
                AutoCellWrapperFactory = SWBalanceDTOAutoCellViewModel.Create
            };

        public static readonly DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, string> UserCurrency =
            new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, string>(
                "UserCurrency",
                model => SWBalanceGridMetadata.UserCurrency(model))
            {
                ColumnHeader = "User Currency",
                BindingMember = "UserCurrency",
                MemberPath = "UserCurrency",
                ViewModelAccessorDelegate = SWBalanceGridMetadata.ColumnAccessors.Delegates.UserCurrency,
                ViewModelPropertyName = "UserCurrency",
                ColumnIndex = 15,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate<string>,
                AutoCellWrapperFactory = SWBalanceDTOAutoCellViewModel.Create,
            };

        public static readonly DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, string> BaseCurrency =
            new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, string>(
                "BaseCurrency",
                model => SWBalanceGridMetadata.BaseCurrency(model))
            {
                ColumnHeader = "Curr (Base)",
                BindingMember = "BaseCurrency",
                MemberPath = "BaseCurrency",
                ViewModelAccessorDelegate = SWBalanceGridMetadata.ColumnAccessors.Delegates.BaseCurrency,
                ViewModelPropertyName = "BaseCurrency",
                ColumnIndex = 16,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate<string>,
                AutoCellWrapperFactory = SWBalanceDTOAutoCellViewModel.Create,
            };

        public static readonly DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> UserCurrencyWalletBalance =
            new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(
                "UserCurrencyWalletBalance",
                model => SWBalanceGridMetadata.UserCurrencyWalletBalance(model))
            {
                ColumnHeader = "Wallet Balance",
                BindingMember = "UserCurrencyWalletBalance",
                MemberPath = "UserCurrencyWalletBalance",
                ViewModelAccessorDelegate = SWBalanceGridMetadata.ColumnAccessors.Delegates.UserCurrencyWalletBalance,
                ViewModelPropertyName = "UserCurrencyWalletBalance",
                ColumnIndex = 17,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.Aggregate,
                ColumnType = typeof(UserCurrencyColumn),
                CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
                CellSettingsFactory = () => new CurrencyColumnSettingsViewModel(),
                CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.CurrencyValueCellWithSettings.Create,
                AutoCellWrapperFactory = SWBalanceDTOAutoCellViewModel.Create
            };

        public static readonly DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, DateTime> LastUpdateTimeUtc =
            new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, DateTime>(
                "LastUpdateTimeUtc",
                model => SWBalanceGridMetadata.LastUpdateTimeUtc(model))
            {
                ColumnHeader = "Reception Time UTC",
                BindingMember = "LastUpdateTimeUtc",
                MemberPath = "LastUpdateTimeUtc",
                ViewModelAccessorDelegate = SWBalanceGridMetadata.ColumnAccessors.Delegates.LastUpdateTimeUtc,
                ViewModelPropertyName = "LastUpdateTimeUtc",
                ColumnIndex = 18,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                AutoCellWrapperFactory = SWBalanceDTOAutoCellViewModel.Create,
            };

        public static readonly DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, string> Classification =
            new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, string>(
                "Classification",
                model => SWBalanceGridMetadata.Classification(model))
            {
                ColumnHeader = "Classification",
                BindingMember = "Classification",
                MemberPath = "Classification",
                ViewModelAccessorDelegate = SWBalanceGridMetadata.ColumnAccessors.Delegates.Classification,
                ViewModelPropertyName = "Classification",
                ColumnIndex = 19,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate<string>,
                AutoCellWrapperFactory = SWBalanceDTOAutoCellViewModel.Create,
            };

        public static readonly DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, string> Network =
            new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, string>(
                "Network",
                model => SWBalanceGridMetadata.Network(model))
            {
                ColumnHeader = "Network",
                BindingMember = "Network",
                MemberPath = "Network",
                ViewModelAccessorDelegate = SWBalanceGridMetadata.ColumnAccessors.Delegates.Network,
                ViewModelPropertyName = "Network",
                ColumnIndex = 20,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate<string>,
                AutoCellWrapperFactory = SWBalanceDTOAutoCellViewModel.Create,
            };

        public static readonly DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, string> Protocol =
            new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, string>(
                "Protocol",
                model => SWBalanceGridMetadata.Protocol(model))
            {
                ColumnHeader = "Protocol",
                BindingMember = "Protocol",
                MemberPath = "Protocol",
                ViewModelAccessorDelegate = SWBalanceGridMetadata.ColumnAccessors.Delegates.Protocol,
                ViewModelPropertyName = "Protocol",
                ColumnIndex = 21,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate<string>,
                AutoCellWrapperFactory = SWBalanceDTOAutoCellViewModel.Create,
            };

        public static readonly DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, string> ApiKeyUniqueId =
            new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int, string>(
                "ApiKeyUniqueId",
                model => SWBalanceGridMetadata.ApiKeyUniqueId(model))
            {
                ColumnHeader = "API Key UniqueId",
                BindingMember = "ApiKeyUniqueId",
                MemberPath = "ApiKeyUniqueId",
                ViewModelAccessorDelegate = SWBalanceGridMetadata.ColumnAccessors.Delegates.ApiKeyUniqueId,
                ViewModelPropertyName = "ApiKeyUniqueId",
                ColumnIndex = 22,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate<string>,
                AutoCellWrapperFactory = SWBalanceDTOAutoCellViewModel.Create,
            };


            public static readonly IReadOnlyList<DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int>> All = new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int>[]
            {
                UniqueId,
                Exchange,
                Site,
                AccountName,
                AssetType,
                Coin,
                PriceInUserCurrency,
                UserCurrencyNav,
                UserCurrencyUPnl,
                BaseCurrencyWalletBalance,
                BaseCurrencyUPnl,
                BaseCurrencyNav,
                BtcUPnl,
                BtcNav,
                BaseCurrencyAvailable,
                UserCurrency,
                BaseCurrency,
                UserCurrencyWalletBalance,
                LastUpdateTimeUtc,
                Classification,
                Network,
                Protocol,
                ApiKeyUniqueId,
            };

            public static readonly IReadOnlyList<DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int>> Visible = new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int>[]
            {
                Exchange,
                AccountName,
                AssetType,
                Coin,
                PriceInUserCurrency,
                UserCurrencyNav,
                UserCurrencyUPnl,
                BaseCurrencyWalletBalance,
                BaseCurrencyUPnl,
                BaseCurrencyNav,
            };

            public static readonly IReadOnlyList<DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int>> Exportable = Array.Empty<DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int>>();

            public static readonly IReadOnlyList<DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int>> Groupable = new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int>[]
            {
                Exchange,
                Site,
                AccountName,
                AssetType,
                Coin,
                UserCurrency,
                BaseCurrency,
                Classification,
                Network,
                Protocol,
                ApiKeyUniqueId,
            };

            public static readonly IReadOnlyList<DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int>> Sortable = new DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int>[]
            {
                Exchange,
                Site,
                AccountName,
                AssetType,
                Coin,
                PriceInUserCurrency,
                UserCurrencyNav,
                UserCurrencyUPnl,
                BaseCurrencyWalletBalance,
                BaseCurrencyUPnl,
                BaseCurrencyNav,
                BtcUPnl,
                BtcNav,
                BaseCurrencyAvailable,
                UserCurrency,
                BaseCurrency,
                UserCurrencyWalletBalance,
                LastUpdateTimeUtc,
                Classification,
                Network,
                Protocol,
                ApiKeyUniqueId,
            };

            public static DisplayColumn<MITEVEX.Models.DTO.Private.SWBalanceDTO, int> Key => UniqueId;
        }

        public static class ColumnAccessors
        {
            public static readonly Func<SWBalanceDTOViewModel, int> UniqueId = ColumnAccessors.Delegates.UniqueId;

            public static readonly Func<SWBalanceDTOViewModel, ExchangeName?> Exchange = ColumnAccessors.Delegates.Exchange;

            public static readonly Func<SWBalanceDTOViewModel, ExchangeSite?> Site = ColumnAccessors.Delegates.Site;

            public static readonly Func<SWBalanceDTOViewModel, string> AccountName = ColumnAccessors.Delegates.AccountName;

            public static readonly Func<SWBalanceDTOViewModel, string> AssetType = ColumnAccessors.Delegates.AssetType;

            public static readonly Func<SWBalanceDTOViewModel, string> Coin = ColumnAccessors.Delegates.Coin;

            public static readonly Func<SWBalanceDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> PriceInUserCurrency = ColumnAccessors.Delegates.PriceInUserCurrency;

            public static readonly Func<SWBalanceDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> UserCurrencyNav = ColumnAccessors.Delegates.UserCurrencyNav;

            public static readonly Func<SWBalanceDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> UserCurrencyUPnl = ColumnAccessors.Delegates.UserCurrencyUPnl;

            public static readonly Func<SWBalanceDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> BaseCurrencyWalletBalance = ColumnAccessors.Delegates.BaseCurrencyWalletBalance;

            public static readonly Func<SWBalanceDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> BaseCurrencyUPnl = ColumnAccessors.Delegates.BaseCurrencyUPnl;

            public static readonly Func<SWBalanceDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> BaseCurrencyNav = ColumnAccessors.Delegates.BaseCurrencyNav;

            public static readonly Func<SWBalanceDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> BtcUPnl = ColumnAccessors.Delegates.BtcUPnl;

            public static readonly Func<SWBalanceDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> BtcNav = ColumnAccessors.Delegates.BtcNav;

            public static readonly Func<SWBalanceDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> BaseCurrencyAvailable = ColumnAccessors.Delegates.BaseCurrencyAvailable;

            public static readonly Func<SWBalanceDTOViewModel, string> UserCurrency = ColumnAccessors.Delegates.UserCurrency;

            public static readonly Func<SWBalanceDTOViewModel, string> BaseCurrency = ColumnAccessors.Delegates.BaseCurrency;

            public static readonly Func<SWBalanceDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> UserCurrencyWalletBalance = ColumnAccessors.Delegates.UserCurrencyWalletBalance;

            public static readonly Func<SWBalanceDTOViewModel, DateTime> LastUpdateTimeUtc = ColumnAccessors.Delegates.LastUpdateTimeUtc;

            public static readonly Func<SWBalanceDTOViewModel, string> Classification = ColumnAccessors.Delegates.Classification;

            public static readonly Func<SWBalanceDTOViewModel, string> Network = ColumnAccessors.Delegates.Network;

            public static readonly Func<SWBalanceDTOViewModel, string> Protocol = ColumnAccessors.Delegates.Protocol;

            public static readonly Func<SWBalanceDTOViewModel, string> ApiKeyUniqueId = ColumnAccessors.Delegates.ApiKeyUniqueId;

            public static class Delegates
            {
                public static readonly Func<SWBalanceDTOViewModel, int> UniqueId = (SWBalanceDTOViewModel? vm) => vm!.UniqueId;

                public static readonly Func<SWBalanceDTOViewModel, ExchangeName?> Exchange = (SWBalanceDTOViewModel? vm) => vm!.Exchange;

                public static readonly Func<SWBalanceDTOViewModel, ExchangeSite?> Site = (SWBalanceDTOViewModel? vm) => vm!.Site;

                public static readonly Func<SWBalanceDTOViewModel, string> AccountName = (SWBalanceDTOViewModel? vm) => vm!.AccountName;

                public static readonly Func<SWBalanceDTOViewModel, string> AssetType = (SWBalanceDTOViewModel? vm) => vm!.AssetType;

                public static readonly Func<SWBalanceDTOViewModel, string> Coin = (SWBalanceDTOViewModel? vm) => vm!.Coin;

                public static readonly Func<SWBalanceDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> PriceInUserCurrency = (SWBalanceDTOViewModel? vm) => vm!.PriceInUserCurrency;

                public static readonly Func<SWBalanceDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> UserCurrencyNav = (SWBalanceDTOViewModel? vm) => vm!.UserCurrencyNav;

                public static readonly Func<SWBalanceDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> UserCurrencyUPnl = (SWBalanceDTOViewModel? vm) => vm!.UserCurrencyUPnl;

                public static readonly Func<SWBalanceDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> BaseCurrencyWalletBalance = (SWBalanceDTOViewModel? vm) => vm!.BaseCurrencyWalletBalance;

                public static readonly Func<SWBalanceDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> BaseCurrencyUPnl = (SWBalanceDTOViewModel? vm) => vm!.BaseCurrencyUPnl;

                public static readonly Func<SWBalanceDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> BaseCurrencyNav = (SWBalanceDTOViewModel? vm) => vm!.BaseCurrencyNav;

                public static readonly Func<SWBalanceDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> BtcUPnl = (SWBalanceDTOViewModel? vm) => vm!.BtcUPnl;

                public static readonly Func<SWBalanceDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> BtcNav = (SWBalanceDTOViewModel? vm) => vm!.BtcNav;

                public static readonly Func<SWBalanceDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> BaseCurrencyAvailable = (SWBalanceDTOViewModel? vm) => vm!.BaseCurrencyAvailable;

                public static readonly Func<SWBalanceDTOViewModel, string> UserCurrency = (SWBalanceDTOViewModel? vm) => vm!.UserCurrency;

                public static readonly Func<SWBalanceDTOViewModel, string> BaseCurrency = (SWBalanceDTOViewModel? vm) => vm!.BaseCurrency;

                public static readonly Func<SWBalanceDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> UserCurrencyWalletBalance = (SWBalanceDTOViewModel? vm) => vm!.UserCurrencyWalletBalance;

                public static readonly Func<SWBalanceDTOViewModel, DateTime> LastUpdateTimeUtc = (SWBalanceDTOViewModel? vm) => vm!.LastUpdateTimeUtc;

                public static readonly Func<SWBalanceDTOViewModel, string> Classification = (SWBalanceDTOViewModel? vm) => vm!.Classification;

                public static readonly Func<SWBalanceDTOViewModel, string> Network = (SWBalanceDTOViewModel? vm) => vm!.Network;

                public static readonly Func<SWBalanceDTOViewModel, string> Protocol = (SWBalanceDTOViewModel? vm) => vm!.Protocol;

                public static readonly Func<SWBalanceDTOViewModel, string> ApiKeyUniqueId = (SWBalanceDTOViewModel? vm) => vm!.ApiKeyUniqueId;
            }
        }

        /// <summary>
        /// Provides named comparer helpers for generated enum-aware columns.
        /// </summary>
        private static class EnumComparers
        {
            /// <summary>
            /// Compares nullable <see cref="ExchangeName"/> values using their formatter text.
            /// </summary>
            public static int Compare_SW_WebService_Models_ExchangeName_(ExchangeName? left, ExchangeName? right)
            {
                if (left == null)
                {
                    return right == null ? 0 : -1;
                }

                if (right == null)
                {
                    return 1;
                }

                return string.CompareOrdinal(
                    GetEnumText_SW_WebService_Models_ExchangeName(left.Value),
                    GetEnumText_SW_WebService_Models_ExchangeName(right.Value));
            }

            /// <summary>
            /// Compares nullable <see cref="ExchangeSite"/> values using their formatter text.
            /// </summary>
            public static int Compare_SW_WebService_Models_ExchangeSite_(ExchangeSite? left, ExchangeSite? right)
            {
                if (left == null)
                {
                    return right == null ? 0 : -1;
                }

                if (right == null)
                {
                    return 1;
                }

                return string.CompareOrdinal(
                    GetEnumText_SW_WebService_Models_ExchangeSite(left.Value),
                    GetEnumText_SW_WebService_Models_ExchangeSite(right.Value));
            }

            /// <summary>
            /// Gets the formatter text for <see cref="ExchangeName"/>.
            /// </summary>
            private static string GetEnumText_SW_WebService_Models_ExchangeName(MITEVEX.WebService.Models.ExchangeName value)
                => value switch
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

            /// <summary>
            /// Gets the formatter text for <see cref="ExchangeSite"/>.
            /// </summary>
            private static string GetEnumText_SW_WebService_Models_ExchangeSite(MITEVEX.WebService.Models.ExchangeSite value)
                => value switch
                {
                    MITEVEX.WebService.Models.ExchangeSite.Live => "Live",
                    MITEVEX.WebService.Models.ExchangeSite.Test => "Test",
                    _ => value.ToString() ?? string.Empty
                };
        }

        /// <summary>
        /// Provides named aggregators for generated enum-aware aggregate columns.
        /// </summary>
        private static class EnumAggregators
        {
            /// <summary>
            /// Aggregates nullable <see cref="ExchangeName"/> values, returning null for mixed values.
            /// </summary>
            public static ExchangeName? Aggregate_SW_WebService_Models_ExchangeName_(IEnumerable<ExchangeName?> values)
            {
                ExchangeName? first = default;
                using var enumerator = values.GetEnumerator();
                if (!enumerator.MoveNext())
                {
                    return default;
                }

                first = enumerator.Current;
                while (enumerator.MoveNext())
                {
                    if (!Nullable.Equals(first, enumerator.Current))
                    {
                        return default;
                    }
                }

                return first;
            }

            /// <summary>
            /// Aggregates nullable <see cref="ExchangeSite"/> values, returning null for mixed values.
            /// </summary>
            public static ExchangeSite? Aggregate_SW_WebService_Models_ExchangeSite_(IEnumerable<ExchangeSite?> values)
            {
                ExchangeSite? first = default;
                using var enumerator = values.GetEnumerator();
                if (!enumerator.MoveNext())
                {
                    return default;
                }

                first = enumerator.Current;
                while (enumerator.MoveNext())
                {
                    if (!Nullable.Equals(first, enumerator.Current))
                    {
                        return default;
                    }
                }

                return first;
            }
        }

    }
}
