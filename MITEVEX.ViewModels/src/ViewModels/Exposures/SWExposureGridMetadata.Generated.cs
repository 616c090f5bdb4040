/*
 * Builds, once per process, the column metadata for a grid of SWExposureDTO rows keyed by an int.
 * The static constructor creates one DisplayColumn per field. Each column reads its cell value
 * through the matching static accessor on SWExposureGridMetadata and reaches the row view model
 * through the same-named delegate in ColumnAccessors.Delegates. It then collects those column
 * objects into the All, Visible, Exportable, Groupable and Sortable arrays and picks the key
 * column. The arrays are written out by hand rather than computed from each column's flags, so any
 * change to a flag must also be made in the matching array.
 */
using System;
using System.Linq;
using System.Windows.Input;
using ReactiveUI;

#nullable enable
namespace MITEVEX.ViewModels.ViewModels.Exposures
{
    using global::MITEVEX.Models;
    using global::MITEVEX.Models.DTO.Private;
    using global::MITEVEX.WebService.Models;
    using global::VirtualGrid.Common;
    
    public partial class SWExposureGridMetadata
    {
        /// <summary>Contains metadata for all configured columns.</summary>
        public static partial class Columns
        {
            /// <summary>Gets a list of all columns.</summary>
            public static readonly DisplayColumn<SWExposureDTO, int>[] All;
            
            /// <summary>Gets a list of all visible columns.</summary>
            public static readonly DisplayColumn<SWExposureDTO, int>[] Visible;
            
            /// <summary>Gets a list of all exportable columns.</summary>
            public static readonly DisplayColumn<SWExposureDTO, int>[] Exportable;
            
            /// <summary>Gets a list of all groupable columns.</summary>
            public static readonly DisplayColumn<SWExposureDTO, int>[] Groupable;
            
            /// <summary>Gets a list of all sortable columns.</summary>
            public static readonly DisplayColumn<SWExposureDTO, int>[] Sortable;
            
            /// <summary>Gets the 'Key' column.</summary>
            public static readonly DisplayColumn<SWExposureDTO, int> Key;

            /// <summary>
            /// Assigns every column field first and only then builds the arrays and Key, because
            /// the arrays copy the field references at the moment they are created. If an array
            /// were built before a column assignment, it would hold null for that column. The
            /// runtime runs this constructor once, before the first access to any static member of
            /// Columns, so every reader sees the finished arrays. There are 25 columns, each given
            /// a ColumnIndex from 0 to 24 in the same order in which it is listed in All.
            /// </summary>
            static Columns()
            {
                // Key column: its value type is int, the same as the grid's key type, which is
                // what lets Key reuse it. It is the only column with AllowSortBy false, so it is
                // left out of Sortable. It is also non-groupable and has no CellWrapperFactory, so
                // only the auto cell factory renders it. Header "Id" differs from the property
                // name; binding always uses the nameof string, never the header.
                UniqueId = new DisplayColumn<SWExposureDTO, int, int>(nameof(UniqueId), (SWExposureDTO model) => SWExposureGridMetadata.UniqueId(model), true)
                {
                    ColumnHeader = "Id",
                    BindingMember = nameof(UniqueId),
                    MemberPath = nameof(UniqueId),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.UniqueId,
                    ViewModelPropertyName = nameof(UniqueId),
                    ColumnIndex = 0,
                    AllowGroupBy = false,
                    AllowSortBy = false,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = false,
                    IsEnum = false,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // First of the four enum columns (Exchange, Site, DataType, Side). Each one holds
                // a nullable enum, sets IsEnum and takes its EnumComparer and Aggregation from the
                // EnumComparers and EnumAggregators helpers named after its enum type. Exchange
                // alone among them adds a custom ColumnType, a settings view model and a
                // CellWrapperFactory. A new enum column must pair a comparer and an aggregator for
                // its own enum type in the same way.
                Exchange = new DisplayColumn<SWExposureDTO, int, ExchangeName?>(nameof(Exchange), (SWExposureDTO model) => SWExposureGridMetadata.Exchange(model), true)
                {
                    ColumnHeader = "Exchange",
                    BindingMember = nameof(Exchange),
                    MemberPath = nameof(Exchange),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.Exchange,
                    ViewModelPropertyName = nameof(Exchange),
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
                    ColumnType = typeof(ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.ExchangeColumn),
                    CellSettingsType = typeof(Core.ViewModels.ViewModels.DataGrid.Columns.ExchangeColumnSettingsViewModel),
                    CellSettingsFactory = () => new Core.ViewModels.ViewModels.DataGrid.Columns.ExchangeColumnSettingsViewModel(),
                    CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.ExchangeNameCellWithSettings.Create,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // Symbol columns group by SymbolValue.GetGroupKey applied to the cell value rather
                // than by the raw SymbolValue. Rows are therefore bucketed by whatever that key
                // returns, not by reference or value equality of SymbolValue. SymbolExchange uses
                // the same setup against a different accessor. Both use SymbolValue.Aggregate to
                // collapse a group into one cell value.
                SymbolSW = new DisplayColumn<SWExposureDTO, int, VirtualDataGrid.Models.SymbolValue?>(nameof(SymbolSW), (SWExposureDTO model) => SWExposureGridMetadata.SymbolSW(model), true)
                {
                    ColumnHeader = "Symbol",
                    BindingMember = nameof(SymbolSW),
                    MemberPath = nameof(SymbolSW),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.SymbolSW,
                    ViewModelPropertyName = nameof(SymbolSW),
                    ColumnIndex = 2,
                    AllowGroupBy = true,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualDataGrid.Models.SymbolValue.Aggregate,
                    GroupKeySelector = (model) => VirtualDataGrid.Models.SymbolValue.GetGroupKey(SWExposureGridMetadata.SymbolSW(model)),
                    CellSettingsType = typeof(Core.ViewModels.ViewModels.DataGrid.Columns.SymbolColumnSettingsViewModel),
                    CellSettingsFactory = () => new Core.ViewModels.ViewModels.DataGrid.Columns.SymbolColumnSettingsViewModel(),
                    CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SymbolValueCellWithSettings.Create,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // Enum column like Exchange but with no ColumnType, settings or
                // CellWrapperFactory, so its cells come only from AutoCellWrapperFactory. It is
                // groupable and sortable but not in Visible. Because every column has CanBeShown
                // true, it can still be added to the displayed set even though it is missing from
                // that array.
                Site = new DisplayColumn<SWExposureDTO, int, ExchangeSite?>(nameof(Site), (SWExposureDTO model) => SWExposureGridMetadata.Site(model), true)
                {
                    ColumnHeader = "Site",
                    BindingMember = nameof(Site),
                    MemberPath = nameof(Site),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.Site,
                    ViewModelPropertyName = nameof(Site),
                    ColumnIndex = 3,
                    AllowGroupBy = true,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = true,
                    EnumComparer = EnumComparers.Compare_SW_WebService_Models_ExchangeSite_,
                    Aggregation = EnumAggregators.Aggregate_SW_WebService_Models_ExchangeSite_,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // Plain string column that borrows the coin column type and
                // CoinColumnSettingsViewModel. Underlying is set up the same way, so both render
                // through StringCellWithSettings. Groups of string columns collapse with the
                // general AggregationHelpers.Aggregate rather than a type-specific aggregator.
                Coin = new DisplayColumn<SWExposureDTO, int, string>(nameof(Coin), (SWExposureDTO model) => SWExposureGridMetadata.Coin(model), true)
                {
                    ColumnHeader = "Coin",
                    BindingMember = nameof(Coin),
                    MemberPath = nameof(Coin),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.Coin,
                    ViewModelPropertyName = nameof(Coin),
                    ColumnIndex = 4,
                    AllowGroupBy = true,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = AggregationHelpers.Aggregate,
                    ColumnType = typeof(ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.CoinColumn),
                    CellSettingsType = typeof(Core.ViewModels.ViewModels.DataGrid.Columns.CoinColumnSettingsViewModel),
                    CellSettingsFactory = () => new Core.ViewModels.ViewModels.DataGrid.Columns.CoinColumnSettingsViewModel(),
                    CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.StringCellWithSettings.Create,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // Enum column holding a nullable SWDataType. Its comparer and aggregator come from
                // the helpers named after that enum type. It has no custom cell type, so it is
                // drawn only by the auto cell factory.
                DataType = new DisplayColumn<SWExposureDTO, int, global::MITEVEX.Models.EngineModels.SWDataType?>(nameof(DataType), (SWExposureDTO model) => SWExposureGridMetadata.DataType(model), true)
                {
                    // The header text is display-only and need not match the member name. Binding,
                    // MemberPath and the view-model lookup all use the nameof string "DataType",
                    // so changing this header does not affect data access.
                    ColumnHeader = "BAL/POS",
                    BindingMember = nameof(DataType),
                    MemberPath = nameof(DataType),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.DataType,
                    ViewModelPropertyName = nameof(DataType),
                    ColumnIndex = 5,
                    AllowGroupBy = true,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = true,
                    EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_SWDataType_,
                    Aggregation = EnumAggregators.Aggregate_SW_Models_EngineModels_SWDataType_,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // String column with no custom cell type or settings, so it is drawn by the auto
                // cell factory alone. It is groupable and sortable, and uses the general string
                // aggregator.
                Classification = new DisplayColumn<SWExposureDTO, int, string>(nameof(Classification), (SWExposureDTO model) => SWExposureGridMetadata.Classification(model), true)
                {
                    ColumnHeader = "Classification",
                    BindingMember = nameof(Classification),
                    MemberPath = nameof(Classification),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.Classification,
                    ViewModelPropertyName = nameof(Classification),
                    ColumnIndex = 6,
                    AllowGroupBy = true,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = AggregationHelpers.Aggregate,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // First of the currency columns. Each one holds a CurrencyValue, aggregates with
                // CurrencyValue.Aggregate, cannot be grouped and feeds its value into a sentiment
                // calculator. The lambda discards its first two arguments, so sentiment depends
                // only on the cell value. The "(Coin)" variants, such as this one, leave
                // ColumnType unset. Their "Uc"/"UC" counterparts use UserCurrencyColumn and drop
                // the "(Coin)" suffix from the header.
                EffectiveExposure = new DisplayColumn<SWExposureDTO, int, VirtualDataGrid.Models.CurrencyValue>(nameof(EffectiveExposure), (SWExposureDTO model) => SWExposureGridMetadata.EffectiveExposure(model), true)
                {
                    ColumnHeader = "Total (Coin)",
                    BindingMember = nameof(EffectiveExposure),
                    MemberPath = nameof(EffectiveExposure),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.EffectiveExposure,
                    ViewModelPropertyName = nameof(EffectiveExposure),
                    ColumnIndex = 7,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualDataGrid.Models.CurrencyValue.Aggregate,
                    SentimentCalculator = (_, _, value) => MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators.PositiveNegative(value),
                    CellSettingsType = typeof(Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel),
                    CellSettingsFactory = () => new Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel(),
                    CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.CurrencyValueCellWithSettings.Create,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // Configured exactly like Coin: the coin column type, the coin settings view model
                // and a string cell wrapper. Only the header, accessor and index differ. It is
                // part of Visible, Groupable and Sortable.
                Underlying = new DisplayColumn<SWExposureDTO, int, string>(nameof(Underlying), (SWExposureDTO model) => SWExposureGridMetadata.Underlying(model), true)
                {
                    ColumnHeader = "Underlying",
                    BindingMember = nameof(Underlying),
                    MemberPath = nameof(Underlying),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.Underlying,
                    ViewModelPropertyName = nameof(Underlying),
                    ColumnIndex = 8,
                    AllowGroupBy = true,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = AggregationHelpers.Aggregate,
                    ColumnType = typeof(ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.CoinColumn),
                    CellSettingsType = typeof(Core.ViewModels.ViewModels.DataGrid.Columns.CoinColumnSettingsViewModel),
                    CellSettingsFactory = () => new Core.ViewModels.ViewModels.DataGrid.Columns.CoinColumnSettingsViewModel(),
                    CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.StringCellWithSettings.Create,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // Coin-denominated currency column paired with EeFromWalletBalanceUC at index 11.
                // The two share the aggregator, sentiment, settings and cell wrapper. The pair
                // differs only in the accessor, the header suffix and the UserCurrencyColumn type
                // set on the other one.
                EeFromWalletBalance = new DisplayColumn<SWExposureDTO, int, VirtualDataGrid.Models.CurrencyValue>(nameof(EeFromWalletBalance), (SWExposureDTO model) => SWExposureGridMetadata.EeFromWalletBalance(model), true)
                {
                    ColumnHeader = "Wallet (Coin)",
                    BindingMember = nameof(EeFromWalletBalance),
                    MemberPath = nameof(EeFromWalletBalance),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.EeFromWalletBalance,
                    ViewModelPropertyName = nameof(EeFromWalletBalance),
                    ColumnIndex = 9,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualDataGrid.Models.CurrencyValue.Aggregate,
                    SentimentCalculator = (_, _, value) => MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators.PositiveNegative(value),
                    CellSettingsType = typeof(Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel),
                    CellSettingsFactory = () => new Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel(),
                    CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.CurrencyValueCellWithSettings.Create,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // Coin-denominated partner of EeFromNavUc. Note the capitalization "EEFromNav",
                // which nameof copies into BindingMember, MemberPath and ViewModelPropertyName.
                // The accessor and delegate used here must therefore carry the same casing for the
                // names to line up.
                EEFromNav = new DisplayColumn<SWExposureDTO, int, VirtualDataGrid.Models.CurrencyValue>(nameof(EEFromNav), (SWExposureDTO model) => SWExposureGridMetadata.EEFromNav(model), true)
                {
                    ColumnHeader = "NAV (Coin)",
                    BindingMember = nameof(EEFromNav),
                    MemberPath = nameof(EEFromNav),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.EEFromNav,
                    ViewModelPropertyName = nameof(EEFromNav),
                    ColumnIndex = 10,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualDataGrid.Models.CurrencyValue.Aggregate,
                    SentimentCalculator = (_, _, value) => MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators.PositiveNegative(value),
                    CellSettingsType = typeof(Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel),
                    CellSettingsFactory = () => new Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel(),
                    CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.CurrencyValueCellWithSettings.Create,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // User-currency version of the wallet figure, marked by the UserCurrencyColumn
                // type. The field name ends in "UC" while its siblings end in "Uc". The nameof
                // strings follow each field exactly, so the two spellings are not interchangeable
                // when matching by name.
                EeFromWalletBalanceUC = new DisplayColumn<SWExposureDTO, int, VirtualDataGrid.Models.CurrencyValue>(nameof(EeFromWalletBalanceUC), (SWExposureDTO model) => SWExposureGridMetadata.EeFromWalletBalanceUC(model), true)
                {
                    ColumnHeader = "Wallet",
                    BindingMember = nameof(EeFromWalletBalanceUC),
                    MemberPath = nameof(EeFromWalletBalanceUC),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.EeFromWalletBalanceUC,
                    ViewModelPropertyName = nameof(EeFromWalletBalanceUC),
                    ColumnIndex = 11,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualDataGrid.Models.CurrencyValue.Aggregate,
                    SentimentCalculator = (_, _, value) => MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators.PositiveNegative(value),
                    ColumnType = typeof(ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.UserCurrencyColumn),
                    CellSettingsType = typeof(Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel),
                    CellSettingsFactory = () => new Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel(),
                    CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.CurrencyValueCellWithSettings.Create,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // Last of the four enum columns, holding a nullable PositionSide. It is groupable,
                // sortable and visible, and is drawn only by the auto cell factory. Its comparer
                // and aggregator are the helpers named after PositionSide.
                Side = new DisplayColumn<SWExposureDTO, int, global::MITEVEX.Models.EngineModels.PositionSide?>(nameof(Side), (SWExposureDTO model) => SWExposureGridMetadata.Side(model), true)
                {
                    // The header matches the property name here, but it is still only a display
                    // label; the grid reads values through the accessor lambda and the
                    // nameof-based bindings above.
                    ColumnHeader = "Side",
                    BindingMember = nameof(Side),
                    MemberPath = nameof(Side),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.Side,
                    ViewModelPropertyName = nameof(Side),
                    ColumnIndex = 12,
                    AllowGroupBy = true,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = true,
                    EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_PositionSide_,
                    Aggregation = EnumAggregators.Aggregate_SW_Models_EngineModels_PositionSide_,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // User-currency partner of EeFromUPnL at index 20. The two columns are not
                // adjacent in ColumnIndex order, so the pairing follows the naming, not the
                // position. Sentiment comes from the value alone, through the same
                // discard-two-arguments lambda as the other currency columns.
                EEFromUPnLUc = new DisplayColumn<SWExposureDTO, int, VirtualDataGrid.Models.CurrencyValue>(nameof(EEFromUPnLUc), (SWExposureDTO model) => SWExposureGridMetadata.EEFromUPnLUc(model), true)
                {
                    ColumnHeader = "UPnL",
                    BindingMember = nameof(EEFromUPnLUc),
                    MemberPath = nameof(EEFromUPnLUc),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.EEFromUPnLUc,
                    ViewModelPropertyName = nameof(EEFromUPnLUc),
                    ColumnIndex = 13,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualDataGrid.Models.CurrencyValue.Aggregate,
                    SentimentCalculator = (_, _, value) => MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators.PositiveNegative(value),
                    ColumnType = typeof(ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.UserCurrencyColumn),
                    CellSettingsType = typeof(Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel),
                    CellSettingsFactory = () => new Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel(),
                    CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.CurrencyValueCellWithSettings.Create,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // User-currency partner of EEFromNav. It is configured like the other "Uc"
                // columns: the UserCurrencyColumn type, the currency settings view model and the
                // CurrencyValue cell wrapper. Its header is the bare "NAV".
                EeFromNavUc = new DisplayColumn<SWExposureDTO, int, VirtualDataGrid.Models.CurrencyValue>(nameof(EeFromNavUc), (SWExposureDTO model) => SWExposureGridMetadata.EeFromNavUc(model), true)
                {
                    ColumnHeader = "NAV",
                    BindingMember = nameof(EeFromNavUc),
                    MemberPath = nameof(EeFromNavUc),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.EeFromNavUc,
                    ViewModelPropertyName = nameof(EeFromNavUc),
                    ColumnIndex = 14,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualDataGrid.Models.CurrencyValue.Aggregate,
                    SentimentCalculator = (_, _, value) => MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators.PositiveNegative(value),
                    ColumnType = typeof(ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.UserCurrencyColumn),
                    CellSettingsType = typeof(Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel),
                    CellSettingsFactory = () => new Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel(),
                    CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.CurrencyValueCellWithSettings.Create,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // Coin-denominated positions figure. It has no ColumnType, which is how every
                // "(Coin)" currency column here differs from its user-currency partner. It is
                // visible, sortable and not groupable.
                EeFromPositions = new DisplayColumn<SWExposureDTO, int, VirtualDataGrid.Models.CurrencyValue>(nameof(EeFromPositions), (SWExposureDTO model) => SWExposureGridMetadata.EeFromPositions(model), true)
                {
                    ColumnHeader = "Positions (Coin)",
                    BindingMember = nameof(EeFromPositions),
                    MemberPath = nameof(EeFromPositions),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.EeFromPositions,
                    ViewModelPropertyName = nameof(EeFromPositions),
                    ColumnIndex = 15,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualDataGrid.Models.CurrencyValue.Aggregate,
                    SentimentCalculator = (_, _, value) => MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators.PositiveNegative(value),
                    CellSettingsType = typeof(Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel),
                    CellSettingsFactory = () => new Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel(),
                    CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.CurrencyValueCellWithSettings.Create,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // User-currency positions figure, paired with EeFromPositions at the neighbouring
                // index 15. Each CellSettingsFactory call constructs a new settings view model, so
                // no settings instance is shared between calls.
                EeFromPositionsUc = new DisplayColumn<SWExposureDTO, int, VirtualDataGrid.Models.CurrencyValue>(nameof(EeFromPositionsUc), (SWExposureDTO model) => SWExposureGridMetadata.EeFromPositionsUc(model), true)
                {
                    ColumnHeader = "Positions",
                    BindingMember = nameof(EeFromPositionsUc),
                    MemberPath = nameof(EeFromPositionsUc),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.EeFromPositionsUc,
                    ViewModelPropertyName = nameof(EeFromPositionsUc),
                    ColumnIndex = 16,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualDataGrid.Models.CurrencyValue.Aggregate,
                    SentimentCalculator = (_, _, value) => MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators.PositiveNegative(value),
                    ColumnType = typeof(ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.UserCurrencyColumn),
                    CellSettingsType = typeof(Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel),
                    CellSettingsFactory = () => new Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel(),
                    CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.CurrencyValueCellWithSettings.Create,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // String column that is groupable and sortable but not in Visible. It uses the
                // general string aggregator and has no custom cell type.
                AccountName = new DisplayColumn<SWExposureDTO, int, string>(nameof(AccountName), (SWExposureDTO model) => SWExposureGridMetadata.AccountName(model), true)
                {
                    ColumnHeader = "Acc. Name",
                    BindingMember = nameof(AccountName),
                    MemberPath = nameof(AccountName),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.AccountName,
                    ViewModelPropertyName = nameof(AccountName),
                    ColumnIndex = 17,
                    AllowGroupBy = true,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = AggregationHelpers.Aggregate,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // Second symbol column, configured like SymbolSW but reading a different accessor.
                // Grouping again uses SymbolValue.GetGroupKey on the cell value. It is groupable
                // and sortable but not in Visible.
                SymbolExchange = new DisplayColumn<SWExposureDTO, int, VirtualDataGrid.Models.SymbolValue?>(nameof(SymbolExchange), (SWExposureDTO model) => SWExposureGridMetadata.SymbolExchange(model), true)
                {
                    ColumnHeader = "Symbol (Exch)",
                    BindingMember = nameof(SymbolExchange),
                    MemberPath = nameof(SymbolExchange),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.SymbolExchange,
                    ViewModelPropertyName = nameof(SymbolExchange),
                    ColumnIndex = 18,
                    AllowGroupBy = true,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualDataGrid.Models.SymbolValue.Aggregate,
                    GroupKeySelector = (model) => VirtualDataGrid.Models.SymbolValue.GetGroupKey(SWExposureGridMetadata.SymbolExchange(model)),
                    CellSettingsType = typeof(Core.ViewModels.ViewModels.DataGrid.Columns.SymbolColumnSettingsViewModel),
                    CellSettingsFactory = () => new Core.ViewModels.ViewModels.DataGrid.Columns.SymbolColumnSettingsViewModel(),
                    CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SymbolValueCellWithSettings.Create,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // String column that is sortable but, unlike the other string columns, not
                // groupable. It is therefore absent from Groupable as well as from Visible.
                UserCurrency = new DisplayColumn<SWExposureDTO, int, string>(nameof(UserCurrency), (SWExposureDTO model) => SWExposureGridMetadata.UserCurrency(model), true)
                {
                    ColumnHeader = "User Currency",
                    BindingMember = nameof(UserCurrency),
                    MemberPath = nameof(UserCurrency),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.UserCurrency,
                    ViewModelPropertyName = nameof(UserCurrency),
                    ColumnIndex = 19,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = AggregationHelpers.Aggregate,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // Coin-denominated partner of EEFromUPnLUc. It is sortable, not groupable, and
                // left out of Visible, although its user-currency partner is included there.
                EeFromUPnL = new DisplayColumn<SWExposureDTO, int, VirtualDataGrid.Models.CurrencyValue>(nameof(EeFromUPnL), (SWExposureDTO model) => SWExposureGridMetadata.EeFromUPnL(model), true)
                {
                    ColumnHeader = "UPnL (Coin)",
                    BindingMember = nameof(EeFromUPnL),
                    MemberPath = nameof(EeFromUPnL),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.EeFromUPnL,
                    ViewModelPropertyName = nameof(EeFromUPnL),
                    ColumnIndex = 20,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualDataGrid.Models.CurrencyValue.Aggregate,
                    SentimentCalculator = (_, _, value) => MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators.PositiveNegative(value),
                    CellSettingsType = typeof(Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel),
                    CellSettingsFactory = () => new Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel(),
                    CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.CurrencyValueCellWithSettings.Create,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // User-currency total, partner of EffectiveExposure. It is visible and sortable,
                // and renders through the UserCurrencyColumn type.
                EffectiveExposureUc = new DisplayColumn<SWExposureDTO, int, VirtualDataGrid.Models.CurrencyValue>(nameof(EffectiveExposureUc), (SWExposureDTO model) => SWExposureGridMetadata.EffectiveExposureUc(model), true)
                {
                    ColumnHeader = "Total",
                    BindingMember = nameof(EffectiveExposureUc),
                    MemberPath = nameof(EffectiveExposureUc),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.EffectiveExposureUc,
                    ViewModelPropertyName = nameof(EffectiveExposureUc),
                    ColumnIndex = 21,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualDataGrid.Models.CurrencyValue.Aggregate,
                    SentimentCalculator = (_, _, value) => MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators.PositiveNegative(value),
                    ColumnType = typeof(ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.UserCurrencyColumn),
                    CellSettingsType = typeof(Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel),
                    CellSettingsFactory = () => new Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel(),
                    CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.CurrencyValueCellWithSettings.Create,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // The only decimal column. It holds a nullable decimal and uses the percentage
                // column type, with a settings view model from the VirtualGrid.Avalonia namespace
                // and a decimal cell wrapper. Like the currency columns it has a value-only
                // sentiment calculator, but it aggregates with the general
                // AggregationHelpers.Aggregate instead of a currency aggregator.
                Perc_EE = new DisplayColumn<SWExposureDTO, int, decimal?>(nameof(Perc_EE), (SWExposureDTO model) => SWExposureGridMetadata.Perc_EE(model), true)
                {
                    ColumnHeader = "% EE",
                    BindingMember = nameof(Perc_EE),
                    MemberPath = nameof(Perc_EE),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.Perc_EE,
                    ViewModelPropertyName = nameof(Perc_EE),
                    ColumnIndex = 22,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = AggregationHelpers.Aggregate,
                    SentimentCalculator = (_, _, value) => MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators.PositiveNegative(value),
                    ColumnType = typeof(ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.PercentageColumn),
                    CellSettingsType = typeof(VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.PercentageColumnSettingsViewModel),
                    CellSettingsFactory = () => new VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.PercentageColumnSettingsViewModel(),
                    CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.DecimalCellWithSettings.Create,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // String column that is groupable and sortable but not in Visible. It is drawn by
                // the auto cell factory alone.
                AssetType = new DisplayColumn<SWExposureDTO, int, string>(nameof(AssetType), (SWExposureDTO model) => SWExposureGridMetadata.AssetType(model), true)
                {
                    ColumnHeader = "Asset Type",
                    BindingMember = nameof(AssetType),
                    MemberPath = nameof(AssetType),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.AssetType,
                    ViewModelPropertyName = nameof(AssetType),
                    ColumnIndex = 23,
                    AllowGroupBy = true,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = AggregationHelpers.Aggregate,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // Last column, at ColumnIndex 24. It is a groupable, sortable string column left
                // out of Visible. Any column appended after it should take the next index and be
                // added to All in the same position, so that All[i].ColumnIndex stays equal to i.
                ApiKeyUniqueId = new DisplayColumn<SWExposureDTO, int, string>(nameof(ApiKeyUniqueId), (SWExposureDTO model) => SWExposureGridMetadata.ApiKeyUniqueId(model), true)
                {
                    ColumnHeader = "API Key UniqueId",
                    BindingMember = nameof(ApiKeyUniqueId),
                    MemberPath = nameof(ApiKeyUniqueId),
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.ApiKeyUniqueId,
                    ViewModelPropertyName = nameof(ApiKeyUniqueId),
                    ColumnIndex = 24,
                    AllowGroupBy = true,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = AggregationHelpers.Aggregate,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SWExposureDTOAutoCellViewModel.Create,
                };

                // All 25 columns in ColumnIndex order, so the entry at position i has ColumnIndex
                // i; for example, All[7] is EffectiveExposure with index 7. Adding or reordering a
                // column means keeping this array and the indices in step.
                All = new DisplayColumn<SWExposureDTO, int>[]
                {
                    UniqueId,
                    Exchange,
                    SymbolSW,
                    Site,
                    Coin,
                    DataType,
                    Classification,
                    EffectiveExposure,
                    Underlying,
                    EeFromWalletBalance,
                    EEFromNav,
                    EeFromWalletBalanceUC,
                    Side,
                    EEFromUPnLUc,
                    EeFromNavUc,
                    EeFromPositions,
                    EeFromPositionsUc,
                    AccountName,
                    SymbolExchange,
                    UserCurrency,
                    EeFromUPnL,
                    EffectiveExposureUc,
                    Perc_EE,
                    AssetType,
                    ApiKeyUniqueId
                };

                // 17 columns: all 25 minus UniqueId, Site, AccountName, SymbolExchange,
                // UserCurrency, EeFromUPnL, AssetType and ApiKeyUniqueId. Every column has
                // CanBeHidden and CanBeShown true, so this list is not derived from those flags
                // and must be edited by hand.
                Visible = new DisplayColumn<SWExposureDTO, int>[]
                {
                    Exchange,
                    SymbolSW,
                    Coin,
                    DataType,
                    Classification,
                    EffectiveExposure,
                    Underlying,
                    EeFromWalletBalance,
                    EEFromNav,
                    EeFromWalletBalanceUC,
                    Side,
                    EEFromUPnLUc,
                    EeFromNavUc,
                    EeFromPositions,
                    EeFromPositionsUc,
                    EffectiveExposureUc,
                    Perc_EE
                };

                // Empty because every column sets Exportable to false. Making a column exportable
                // requires both flipping its flag and listing it here.
                Exportable = new DisplayColumn<SWExposureDTO, int>[]
                {
                    
                };

                // Holds exactly the 12 columns whose AllowGroupBy is true, listed in ColumnIndex
                // order. The list is not computed from that flag, so changing AllowGroupBy on a
                // column also means editing this array.
                Groupable = new DisplayColumn<SWExposureDTO, int>[]
                {
                    Exchange,
                    SymbolSW,
                    Site,
                    Coin,
                    DataType,
                    Classification,
                    Underlying,
                    Side,
                    AccountName,
                    SymbolExchange,
                    AssetType,
                    ApiKeyUniqueId
                };

                // Holds all columns except UniqueId, which is the only one with AllowSortBy false,
                // giving 24 entries in ColumnIndex order. As with Groupable, the flag and this
                // list have to be kept in agreement by hand.
                Sortable = new DisplayColumn<SWExposureDTO, int>[]
                {
                    Exchange,
                    SymbolSW,
                    Site,
                    Coin,
                    DataType,
                    Classification,
                    EffectiveExposure,
                    Underlying,
                    EeFromWalletBalance,
                    EEFromNav,
                    EeFromWalletBalanceUC,
                    Side,
                    EEFromUPnLUc,
                    EeFromNavUc,
                    EeFromPositions,
                    EeFromPositionsUc,
                    AccountName,
                    SymbolExchange,
                    UserCurrency,
                    EeFromUPnL,
                    EffectiveExposureUc,
                    Perc_EE,
                    AssetType,
                    ApiKeyUniqueId
                };

                // The key column is the int-valued UniqueId column. This assignment comes after
                // the UniqueId assignment at the top of the constructor; had it come before, Key
                // would be null.
                Key = UniqueId;
            }
        }
    }
}
