using System;
using System.Collections.Generic;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;
using DynamicData;
using ReactiveUI;
using System.Reactive.Concurrency;
using System.Windows.Input;
using MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;
using MITEVEX.ViewModels.ViewModels.DataGrid.Cells;

namespace MITEVEX.ViewModels.ViewModels.RestRequestDetails
{
    [VirtualGridMetadata(typeof(MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO), GenerateViewModel = true)]
    public class SWRestRequestFeedbackGridMetaData
    {
        [KeyColumn]
        [GridColumn("Id", AllowSort = false, VisibleByDefault = false)]
        private static long Id(MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO dto) => dto.Id;

        [GridColumn("Exchange", ColumnType = typeof(MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.ExchangeColumn), CellSettingsType = typeof(MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.ExchangeColumnSettingsViewModel))]
        private static MITEVEX.WebService.Models.ExchangeName? Exchange(MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO dto) => dto.Exchange;

        [GridColumn("Start Time")]
        private static DateTime? StartTime(MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO dto) => dto.StartTime;

        [GridColumn("End Time")]
        private static DateTime? EndTime(MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO dto) => dto.EndTime;

        [GridColumn("Duration")]
        private static double? Duration(MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO dto) => dto.StartTime is { } start && dto.EndTime is { } end ? (end - start).TotalMilliseconds : null;

        [GridColumn("End Point", ColumnWidth = "*")]
        private static string? EndPoint(MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO dto) => dto.Message;

        [GridColumn("Error")]
        private static string ErrorMessage(MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO dto) => dto.ExchangeError?.Exception?.Message ?? string.Empty;

        [GridColumn("ID")]
        private static string HttpRequestorId(MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO dto) => dto.HttpRequestorId;

        public static VirtualizingRowCollectionOptions<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long, RestRequestFeedbackDTOViewModel> CreateDefaultRowCollectionOptions(
            IScheduler? notificationScheduler = null,
            ICommand? toggleGroupCommand = null,
            Action<RestRequestFeedbackDTOViewModel>? configureRow = null,
            int pageSize = 60,
            int maxTrackedPages = 3)
        {
            var options = new VirtualizingRowCollectionOptions<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long, RestRequestFeedbackDTOViewModel>
            {
                PageSize = pageSize,
                MaxTrackedPages = maxTrackedPages,
                NotificationScheduler = notificationScheduler ?? VirtualGrid.Avalonia.ViewModels.DataGridDefaults.NotificationScheduler ?? ImmediateScheduler.Instance,
                RowViewModelFactory = projection =>
                {
                    return CreateRowViewModel(toggleGroupCommand, configureRow);
                }
            };

            return options;
        }

        public static VirtualizingRowCollectionOptions<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long, RestRequestFeedbackDTOViewModel> DefaultRowCollectionOptions
            => CreateDefaultRowCollectionOptions();

        public static VirtualGrid.Common.VirtualGrid<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long, RestRequestFeedbackDTOViewModel> CreateGrid(
            ISourceCache<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long> sourceCache,
            VirtualizingRowCollectionOptions<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long, RestRequestFeedbackDTOViewModel>? options = null,
            IScheduler? projectionScheduler = null,
            ICommand? toggleGroupCommand = null,
            Action<RestRequestFeedbackDTOViewModel>? configureRow = null,
            Func<long, string>? keyStringSelector = null,
            IEqualityComparer<long>? keyComparer = null)
        {
            if (sourceCache is null)
            {
                throw new ArgumentNullException(nameof(sourceCache));
            }

            var defaultOptions = CreateDefaultRowCollectionOptions(toggleGroupCommand: toggleGroupCommand, configureRow: configureRow);

            var effectiveOptions = options ?? defaultOptions;

            if (options is not null && (toggleGroupCommand is not null || configureRow is not null))
            {
                effectiveOptions = new VirtualGrid.Common.VirtualizingRowCollectionOptions<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long, RestRequestFeedbackDTOViewModel>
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
                        var row = options.RowViewModelFactory(projection);
                        if (toggleGroupCommand is not null && row.ToggleGroupCommand is null)
                        {
                            row.ToggleGroupCommand = toggleGroupCommand;
                        }

                        configureRow?.Invoke(row);
                        return row;
                    }
                };
            }

            var grid = new VirtualGrid.Common.VirtualGrid<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long, RestRequestFeedbackDTOViewModel>(
                sourceCache,
                item => item.Id,
                projectionScheduler,
                effectiveOptions,
                keyStringSelector,
                keyComparer);

            grid.SetDisplayColumns(Columns.All);

            return grid;
        }

       public static VirtualGrid.Avalonia.ViewModels.DataGridViewModel<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long, RestRequestFeedbackDTOViewModel> CreateDataGrid(
            ISourceCache<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long> sourceCache,
            VirtualizingRowCollectionOptions<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long, RestRequestFeedbackDTOViewModel>? options = null,
            IScheduler? projectionScheduler = null,
            Action<RestRequestFeedbackDTOViewModel>? configureRow = null,
            Func<long, string>? keyStringSelector = null,
            IEqualityComparer<long>? keyComparer = null)
        {
            if (sourceCache is null)
            {
                throw new ArgumentNullException(nameof(sourceCache));
            }

            var viewModel = CreateDataGrid();
            viewModel.GridFactory = (cache, toggleCommand, gridOptions, scheduler, keySel, comparer) => CreateGrid(cache, options ?? gridOptions, projectionScheduler ?? scheduler, toggleCommand, viewModel.RowConfigurator, keyStringSelector ?? keySel, keyComparer ?? comparer);
            viewModel.SetRowConfigurator(configureRow);
            viewModel.WithColumns(Columns.All, Columns.Visible);
            viewModel.Connect(sourceCache);

            return viewModel;
        }

        public static VirtualGrid.Avalonia.ViewModels.DataGridViewModel<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long, RestRequestFeedbackDTOViewModel> CreateDataGrid()
        {
           var viewModel = new VirtualGrid.Avalonia.ViewModels.DataGridViewModel<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long, RestRequestFeedbackDTOViewModel>
           {
               DefaultAllColumns = Columns.All,
               DefaultVisibleColumns = Columns.Visible,
           };

           viewModel.GridFactory = (cache, toggleCommand, options, scheduler, keySel, comparer) => CreateGrid(cache, options, scheduler, toggleCommand, viewModel.RowConfigurator, keySel, comparer);

           return viewModel;
        }

       public static VirtualGrid.Avalonia.ViewModels.DataGridViewModel<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long, RestRequestFeedbackDTOViewModel> CreateDataGrid(
            ISourceCache<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long> sourceCache,
            Action<RestRequestFeedbackDTOViewModel>? configureRow)
        {
            var defaultOptions = CreateDefaultRowCollectionOptions(
                VirtualGrid.Avalonia.ViewModels.DataGridDefaults.NotificationScheduler,
                configureRow: configureRow);

            return CreateDataGrid(sourceCache, defaultOptions, RxApp.MainThreadScheduler, configureRow);
        }

        public static RestRequestFeedbackDTOViewModel CreateRowViewModel(ICommand? toggleGroupCommand = null, Action<RestRequestFeedbackDTOViewModel>? configureRow = null)
        {
            var vm = new RestRequestFeedbackDTOViewModel { ToggleGroupCommand = toggleGroupCommand };
            configureRow?.Invoke(vm);
            return vm;
        }

        public static class Columns
        {
            public static readonly DisplayColumn<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long, long> Id = new("Id", model => SWRestRequestFeedbackGridMetaData.Id(model))
            {
                ColumnHeader = "Id",
                BindingMember = "Id",
                MemberPath = "Id",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.Id,
                ViewModelPropertyName = "Id",
                ColumnIndex = 0,
                AllowGroupBy = false,
                AllowSortBy = false,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.RestRequestFeedbackDTOAutoCellViewModel.Create
            };

            public static readonly DisplayColumn<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long, MITEVEX.WebService.Models.ExchangeName?> Exchange = new("Exchange", model => SWRestRequestFeedbackGridMetaData.Exchange(model))
            {
                ColumnHeader = "Exchange",
                BindingMember = "Exchange",
                MemberPath = "Exchange",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.Exchange,
                ViewModelPropertyName = "Exchange",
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
                ColumnType = typeof(MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.ExchangeColumn),
                CellSettingsType = typeof(MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.ExchangeColumnSettingsViewModel),
                CellSettingsFactory = () => new MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.ExchangeColumnSettingsViewModel(),
                CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.ExchangeNameCellWithSettings.Create,
                AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.RestRequestFeedbackDTOAutoCellViewModel.Create
            };

            public static readonly DisplayColumn<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long, DateTime?> StartTime = new("StartTime", model => SWRestRequestFeedbackGridMetaData.StartTime(model))
            {
                ColumnHeader = "Start Time",
                BindingMember = "StartTime",
                MemberPath = "StartTime",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.StartTime,
                ViewModelPropertyName = "StartTime",
                ColumnIndex = 2,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.RestRequestFeedbackDTOAutoCellViewModel.Create
            };

            public static readonly DisplayColumn<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long, DateTime?> EndTime = new("EndTime", model => SWRestRequestFeedbackGridMetaData.EndTime(model))
            {
                ColumnHeader = "End Time",
                BindingMember = "EndTime",
                MemberPath = "EndTime",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.EndTime,
                ViewModelPropertyName = "EndTime",
                ColumnIndex = 3,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.RestRequestFeedbackDTOAutoCellViewModel.Create
            };

            public static readonly DisplayColumn<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long, double?> Duration = new("Duration", model => SWRestRequestFeedbackGridMetaData.Duration(model))
            {
                ColumnHeader = "Duration",
                BindingMember = "Duration",
                MemberPath = "Duration",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.Duration,
                ViewModelPropertyName = "Duration",
                ColumnIndex = 4,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.RestRequestFeedbackDTOAutoCellViewModel.Create
            };

            public static readonly DisplayColumn<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long, string> EndPoint = new("EndPoint", model => SWRestRequestFeedbackGridMetaData.EndPoint(model))
            {
                ColumnHeader = "End Point",
                BindingMember = "EndPoint",
                MemberPath = "EndPoint",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.EndPoint,
                ViewModelPropertyName = "EndPoint",
                ColumnIndex = 5,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                ColumnWidth = GridLength.Parse("*"),
                Aggregation = AggregationHelpers.Aggregate<string>,
                AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.RestRequestFeedbackDTOAutoCellViewModel.Create
            };

            public static readonly DisplayColumn<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long, string> ErrorMessage = new("ErrorMessage", model => SWRestRequestFeedbackGridMetaData.ErrorMessage(model))
            {
                ColumnHeader = "Error",
                BindingMember = "ErrorMessage",
                MemberPath = "ErrorMessage",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.ErrorMessage,
                ViewModelPropertyName = "ErrorMessage",
                ColumnIndex = 6,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate<string>,
                AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.RestRequestFeedbackDTOAutoCellViewModel.Create
            };

            public static readonly DisplayColumn<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long, string> HttpRequestorId = new("HttpRequestorId", model => SWRestRequestFeedbackGridMetaData.HttpRequestorId(model))
            {
                ColumnHeader = "ID",
                BindingMember = "HttpRequestorId",
                MemberPath = "HttpRequestorId",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.HttpRequestorId,
                ViewModelPropertyName = "HttpRequestorId",
                ColumnIndex = 7,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate<string>,
                AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.RestRequestFeedbackDTOAutoCellViewModel.Create
            };

            public static readonly IReadOnlyList<DisplayColumn<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long>> All = new DisplayColumn<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long>[]
            {
                Id,
                Exchange,
                StartTime,
                EndTime,
                Duration,
                EndPoint,
                ErrorMessage,
                HttpRequestorId,
            };

            public static readonly IReadOnlyList<DisplayColumn<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long>> Visible = new DisplayColumn<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long>[]
            {
                Exchange,
                StartTime,
                EndTime,
                Duration,
                EndPoint,
                ErrorMessage,
                HttpRequestorId,
            };

            public static readonly IReadOnlyList<DisplayColumn<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long>> Exportable = new DisplayColumn<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long>[]
            {
            };

            public static readonly IReadOnlyList<DisplayColumn<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long>> Sortable = new DisplayColumn<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long>[]
            {
                Exchange,
                StartTime,
                EndTime,
                Duration,
                EndPoint,
                ErrorMessage,
                HttpRequestorId,
            };

            public static DisplayColumn<MITEVEX.Models.DTO.Public.RestRequestFeedbackDTO, long> Key => Id;
        }

        public static class ColumnAccessors
        {
            public static readonly Func<RestRequestFeedbackDTOViewModel, long> Id = Delegates.Id;
            public static readonly Func<RestRequestFeedbackDTOViewModel, MITEVEX.WebService.Models.ExchangeName?> Exchange = Delegates.Exchange;
            public static readonly Func<RestRequestFeedbackDTOViewModel, DateTime?> StartTime = Delegates.StartTime;
            public static readonly Func<RestRequestFeedbackDTOViewModel, DateTime?> EndTime = Delegates.EndTime;
            public static readonly Func<RestRequestFeedbackDTOViewModel, double?> Duration = Delegates.Duration;
            public static readonly Func<RestRequestFeedbackDTOViewModel, string> EndPoint = Delegates.EndPoint;
            public static readonly Func<RestRequestFeedbackDTOViewModel, string> ErrorMessage = Delegates.ErrorMessage;
            public static readonly Func<RestRequestFeedbackDTOViewModel, string> HttpRequestorId = Delegates.HttpRequestorId;

            public static class Delegates
            {
                public static readonly Func<RestRequestFeedbackDTOViewModel, long> Id = (RestRequestFeedbackDTOViewModel vm) => vm.Id;
                public static readonly Func<RestRequestFeedbackDTOViewModel, MITEVEX.WebService.Models.ExchangeName?> Exchange = (RestRequestFeedbackDTOViewModel vm) => vm.Exchange;
                public static readonly Func<RestRequestFeedbackDTOViewModel, DateTime?> StartTime = (RestRequestFeedbackDTOViewModel vm) => vm.StartTime;
                public static readonly Func<RestRequestFeedbackDTOViewModel, DateTime?> EndTime = (RestRequestFeedbackDTOViewModel vm) => vm.EndTime;
                public static readonly Func<RestRequestFeedbackDTOViewModel, double?> Duration = (RestRequestFeedbackDTOViewModel vm) => vm.Duration;
                public static readonly Func<RestRequestFeedbackDTOViewModel, string> EndPoint = (RestRequestFeedbackDTOViewModel vm) => vm.EndPoint;
                public static readonly Func<RestRequestFeedbackDTOViewModel, string> ErrorMessage = (RestRequestFeedbackDTOViewModel vm) => vm.ErrorMessage;
                public static readonly Func<RestRequestFeedbackDTOViewModel, string> HttpRequestorId = (RestRequestFeedbackDTOViewModel vm) => vm.HttpRequestorId;
            }
        }

        private static class EnumComparers
        {
            private static string GetEnumText_SW_WebService_Models_ExchangeName(MITEVEX.WebService.Models.ExchangeName value)
            {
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

            public static int Compare_SW_WebService_Models_ExchangeName_(MITEVEX.WebService.Models.ExchangeName? left, MITEVEX.WebService.Models.ExchangeName? right)
            {
                if (left is null && right is null) return 0;
                if (left is null) return -1;
                if (right is null) return 1;
                return string.CompareOrdinal(GetEnumText_SW_WebService_Models_ExchangeName(left.Value), GetEnumText_SW_WebService_Models_ExchangeName(right.Value));
            }
        }

        private static class EnumAggregators
        {
            public static MITEVEX.WebService.Models.ExchangeName? Aggregate_SW_WebService_Models_ExchangeName_(IEnumerable<MITEVEX.WebService.Models.ExchangeName?> values)
            {
                using var enumerator = values.GetEnumerator();
                if (!enumerator.MoveNext())
                {
                    return null;
                }

                var baseline = enumerator.Current;
                while (enumerator.MoveNext())
                {
                    if (!EqualityComparer<MITEVEX.WebService.Models.ExchangeName?>.Default.Equals(baseline, enumerator.Current))
                    {
                        return null;
                    }
                }

                return baseline;
            }
        }
    }
}
