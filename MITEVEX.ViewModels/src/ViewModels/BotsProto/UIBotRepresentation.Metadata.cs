/*
 * Describes how UIBotRepresentation models appear in a virtualized data grid keyed by BotGuid, and
 * builds the grids that show them. Private getters read model values into eight static
 * DisplayColumn objects. Those columns also point at delegates that read the same values from
 * UIBotRepresentationViewModel rows. The three enum columns additionally get name-based comparers
 * and same-value aggregators. The factory chain runs CreateDataGrid, which installs a GridFactory
 * that calls CreateGrid, which builds options whose row factory calls CreateRowViewModel. The
 * column objects and lists are static, so every grid created here shares the same instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Windows.Input;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;
using DynamicData;
using CellViewModelBase = VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase;
using CellViewFactory = System.Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel?, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase?>;
using ColumnSettings = VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel;
using MITEVEX.ViewModels.ViewModels.DataGrid.Cells;


namespace MITEVEX.ViewModels.ViewModels.BotsProto
{
    /// <summary>
    /// Provides strongly typed grid metadata helpers for UIBotRepresentation.
    /// </summary>
    [VirtualGridMetadata(typeof(global::MITEVEX.ViewModels.Models.UIBotRepresentation), GenerateViewModel = true)]
    public class UIBotRepresentationGridMetadata
    {
        /// <summary>
        /// BotGuid is the key column, and CreateGrid keys source cache rows by the same
        /// item.BotGuid, so the two must name the same property. It is neither sortable nor
        /// groupable and is left out of the Visible list, in line with VisibleByDefault = false.
        /// </summary>
        [KeyColumn]
        [GridColumn("Id", AllowSort = false, AllowGroup = false, VisibleByDefault = false)]
        private static Guid BotGuid(global::MITEVEX.ViewModels.Models.UIBotRepresentation dto) => dto.BotGuid;

        /// <summary>
        /// Each private getter like this one supplies the valueGetter of the matching DisplayColumn
        /// in Columns, so changing what a column shows from the model means changing its getter
        /// here.
        /// </summary>
        [GridColumn("Bot", AllowSort = true, AllowGroup = true)]
        private static global::MITEVEX.Models.EngineModels.Algos.Bots.BotName BotName(global::MITEVEX.ViewModels.Models.UIBotRepresentation dto) => dto.BotName;

        [GridColumn("State", AllowSort = true, AllowGroup = true)]
        private static global::MITEVEX.Models.EngineModels.Algos.Bots.BotState State(global::MITEVEX.ViewModels.Models.UIBotRepresentation dto) => dto.State;

        [GridColumn("Online", AllowSort = true, AllowGroup = true)]
        private static global::MITEVEX.Models.UtilitiesModels.OnlineStatus OnlineStatus(global::MITEVEX.ViewModels.Models.UIBotRepresentation dto) => dto.OnlineStatus;

        /// <summary>
        /// Legs sets AllowSort only, and its column below correspondingly has AllowGroupBy false
        /// and no aggregation.
        /// </summary>
        [GridColumn("Legs", AllowSort = true)]
        private static int Legs(global::MITEVEX.ViewModels.Models.UIBotRepresentation dto) => dto.Legs;

        [GridColumn("Exchanges", AllowSort = true, AllowGroup = true)]
        private static string Exchanges(global::MITEVEX.ViewModels.Models.UIBotRepresentation dto) => dto.Exchanges;

        [GridColumn("Symbols", AllowSort = true, AllowGroup = true)]
        private static string Symbols(global::MITEVEX.ViewModels.Models.UIBotRepresentation dto) => dto.Symbols;

        /// <summary>
        /// The column is named Started but reads the model's StartedUTC property. A null value
        /// passes through as is, while the view-model side reads a property named Started.
        /// </summary>
        [GridColumn("Started", AllowSort = true)]
        private static DateTime? Started(global::MITEVEX.ViewModels.Models.UIBotRepresentation dto) => dto.StartedUTC;


        /// <summary>
        /// Provides typed metadata for UIBotRepresentation columns.
        /// </summary>
        public static class Columns
        {
            /// <summary>
            /// Represents the BotGuid column.
            /// </summary>
            public static readonly DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid, Guid> BotGuid = new DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid, Guid>(
                memberPath: "BotGuid",
                valueGetter: model => UIBotRepresentationGridMetadata.BotGuid(model))
            {
                // ColumnIndex values run 0 to 7 in the same order as the All list, so adding or
                // reordering a column means keeping both in step. The key column is hidden by
                // default yet CanBeShown is true, and it is not exported, sorted or grouped.
                ColumnHeader = "Id",
                BindingMember = "BotGuid",
                MemberPath = "BotGuid",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.BotGuid,
                ViewModelPropertyName = "BotGuid",
                ColumnIndex = 0,
                AllowGroupBy = false,
                AllowSortBy = false,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                AutoCellWrapperFactory = UIBotRepresentationAutoCellViewModel.Create
            };


            /// <summary>
            /// Represents the BotName column.
            /// </summary>
            public static readonly DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid, global::MITEVEX.Models.EngineModels.Algos.Bots.BotName> BotName = new DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid, global::MITEVEX.Models.EngineModels.Algos.Bots.BotName>(
                memberPath: "BotName",
                valueGetter: model => UIBotRepresentationGridMetadata.BotName(model))
            {
                // As an enum column, BotName sorts through EnumComparers, which order by member
                // name text rather than numeric value, so LiquidityGobbler comes before Spreader
                // and then Unknown. Aggregation collapses a group to its shared BotName, or to the
                // default value when rows differ.
                ColumnHeader = "Bot",
                BindingMember = "BotName",
                MemberPath = "BotName",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.BotName,
                ViewModelPropertyName = "BotName",
                ColumnIndex = 1,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = true,
                EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_Algos_Bots_BotName,
                Aggregation = EnumAggregators.Aggregate_SW_Models_EngineModels_Algos_Bots_BotName,
                AutoCellWrapperFactory = UIBotRepresentationAutoCellViewModel.Create
            };


            /// <summary>
            /// Represents the State column.
            /// </summary>
            public static readonly DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid, global::MITEVEX.Models.EngineModels.Algos.Bots.BotState> State = new DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid, global::MITEVEX.Models.EngineModels.Algos.Bots.BotState>(
                memberPath: "State",
                valueGetter: model => UIBotRepresentationGridMetadata.State(model))
            {
                // State sorts by name in ordinal order: FinishedRunning, Monitoring, None, Ready,
                // Running, Stopped, whatever numeric values the members hold. For example,
                // comparing Ready with Running reaches 'e' against 'u' at the second character and
                // returns a negative number.
                ColumnHeader = "State",
                BindingMember = "State",
                MemberPath = "State",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.State,
                ViewModelPropertyName = "State",
                ColumnIndex = 2,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = true,
                EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_Algos_Bots_BotState,
                Aggregation = EnumAggregators.Aggregate_SW_Models_EngineModels_Algos_Bots_BotState,
                AutoCellWrapperFactory = UIBotRepresentationAutoCellViewModel.Create
            };


            /// <summary>
            /// Represents the OnlineStatus column.
            /// </summary>
            public static readonly DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid, global::MITEVEX.Models.UtilitiesModels.OnlineStatus> OnlineStatus = new DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid, global::MITEVEX.Models.UtilitiesModels.OnlineStatus>(
                memberPath: "OnlineStatus",
                valueGetter: model => UIBotRepresentationGridMetadata.OnlineStatus(model))
            {
                // OnlineStatus sorts as Loading, Offline, Online, Unstable. Offline precedes
                // Online because 'f' is below 'n' at the second character.
                ColumnHeader = "Online",
                BindingMember = "OnlineStatus",
                MemberPath = "OnlineStatus",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.OnlineStatus,
                ViewModelPropertyName = "OnlineStatus",
                ColumnIndex = 3,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = true,
                EnumComparer = EnumComparers.Compare_SW_Models_UtilitiesModels_OnlineStatus,
                Aggregation = EnumAggregators.Aggregate_SW_Models_UtilitiesModels_OnlineStatus,
                AutoCellWrapperFactory = UIBotRepresentationAutoCellViewModel.Create
            };


            /// <summary>
            /// Represents the Legs column.
            /// </summary>
            public static readonly DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid, int> Legs = new DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid, int>(
                memberPath: "Legs",
                valueGetter: model => UIBotRepresentationGridMetadata.Legs(model))
            {
                // Legs is an int column that can be sorted but not grouped, so it sets neither an
                // enum comparer nor an Aggregation.
                ColumnHeader = "Legs",
                BindingMember = "Legs",
                MemberPath = "Legs",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.Legs,
                ViewModelPropertyName = "Legs",
                ColumnIndex = 4,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                AutoCellWrapperFactory = UIBotRepresentationAutoCellViewModel.Create
            };


            /// <summary>
            /// Represents the Exchanges column.
            /// </summary>
            public static readonly DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid, string> Exchanges = new DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid, string>(
                memberPath: "Exchanges",
                valueGetter: model => UIBotRepresentationGridMetadata.Exchanges(model))
            {
                // Exchanges is a plain string column, so IsEnum is false and its Aggregation is
                // AggregationHelpers.Aggregate<string> rather than one of the EnumAggregators
                // methods.
                ColumnHeader = "Exchanges",
                BindingMember = "Exchanges",
                MemberPath = "Exchanges",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.Exchanges,
                ViewModelPropertyName = "Exchanges",
                ColumnIndex = 5,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate<string>,
                AutoCellWrapperFactory = UIBotRepresentationAutoCellViewModel.Create
            };


            /// <summary>
            /// Represents the Symbols column.
            /// </summary>
            public static readonly DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid, string> Symbols = new DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid, string>(
                memberPath: "Symbols",
                valueGetter: model => UIBotRepresentationGridMetadata.Symbols(model))
            {
                // Like every column here, Symbols has Exportable false, which is why the
                // Exportable list below is empty. A column switched to exportable would need
                // adding to that list as well.
                ColumnHeader = "Symbols",
                BindingMember = "Symbols",
                MemberPath = "Symbols",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.Symbols,
                ViewModelPropertyName = "Symbols",
                ColumnIndex = 6,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate<string>,
                AutoCellWrapperFactory = UIBotRepresentationAutoCellViewModel.Create
            };


            /// <summary>
            /// Represents the Started column.
            /// </summary>
            public static readonly DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid, DateTime?> Started = new DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid, DateTime?>(
                memberPath: "Started",
                valueGetter: model => UIBotRepresentationGridMetadata.Started(model))
            {
                // MemberPath and ViewModelPropertyName are both "Started", while the value getter
                // reads StartedUTC through the private Started getter. The column is sortable but
                // not groupable, with no aggregation.
                ColumnHeader = "Started",
                BindingMember = "Started",
                MemberPath = "Started",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.Started,
                ViewModelPropertyName = "Started",
                ColumnIndex = 7,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                AutoCellWrapperFactory = UIBotRepresentationAutoCellViewModel.Create
            };


            /// <summary>
            /// Represents all columns.
            /// </summary>
            public static readonly IReadOnlyList<DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid>> All = new DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid>[] { BotGuid, BotName, State, OnlineStatus, Legs, Exchanges, Symbols, Started };

            /// <summary>
            /// Represents visible columns.
            /// </summary>
            public static readonly IReadOnlyList<DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid>> Visible = new DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid>[] { BotName, State, OnlineStatus, Legs, Exchanges, Symbols, Started };

            /// <summary>
            /// Represents exportable columns.
            /// </summary>
            public static readonly IReadOnlyList<DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid>> Exportable = new DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid>[] {  };

            /// <summary>
            /// Represents groupable columns.
            /// </summary>
            public static readonly IReadOnlyList<DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid>> Groupable = new DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid>[] { BotName, State, OnlineStatus, Exchanges, Symbols };

            /// <summary>
            /// Represents sortable columns.
            /// </summary>
            public static readonly IReadOnlyList<DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid>> Sortable = new DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid>[] { BotName, State, OnlineStatus, Legs, Exchanges, Symbols, Started };
            /// <summary>
            /// Represents the key column.
            /// </summary>
            public static DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotRepresentation, Guid> Key => BotGuid;

        }

        /// <summary>
        /// Provides cached column accessors.
        /// </summary>
        public static class ColumnAccessors
        {
            /// <summary>
            /// Represents the BotGuid column accessor.
            /// </summary>
            public static readonly Func<UIBotRepresentationViewModel, Guid> BotGuid = Delegates.BotGuid;

            /// <summary>
            /// Represents the BotName column accessor.
            /// </summary>
            public static readonly Func<UIBotRepresentationViewModel, global::MITEVEX.Models.EngineModels.Algos.Bots.BotName> BotName = Delegates.BotName;

            /// <summary>
            /// Represents the State column accessor.
            /// </summary>
            public static readonly Func<UIBotRepresentationViewModel, global::MITEVEX.Models.EngineModels.Algos.Bots.BotState> State = Delegates.State;

            /// <summary>
            /// Represents the OnlineStatus column accessor.
            /// </summary>
            public static readonly Func<UIBotRepresentationViewModel, global::MITEVEX.Models.UtilitiesModels.OnlineStatus> OnlineStatus = Delegates.OnlineStatus;

            /// <summary>
            /// Represents the Legs column accessor.
            /// </summary>
            public static readonly Func<UIBotRepresentationViewModel, int> Legs = Delegates.Legs;

            /// <summary>
            /// Represents the Exchanges column accessor.
            /// </summary>
            public static readonly Func<UIBotRepresentationViewModel, string> Exchanges = Delegates.Exchanges;

            /// <summary>
            /// Represents the Symbols column accessor.
            /// </summary>
            public static readonly Func<UIBotRepresentationViewModel, string> Symbols = Delegates.Symbols;

            /// <summary>
            /// Represents the Started column accessor.
            /// </summary>
            public static readonly Func<UIBotRepresentationViewModel, DateTime?> Started = Delegates.Started;

            /// <summary>
            /// These delegates read row view models rather than models. Each column's
            /// ViewModelAccessorDelegate and each ColumnAccessors field points at these same
            /// instances. Reading a static field of Delegates runs its type initializer first, so
            /// the field initializers in Columns and ColumnAccessors get the created delegates
            /// rather than null.
            /// </summary>
            public static class Delegates
            {
            /// <summary>
            /// Each lambda is a plain property read on the view model, so the accessor returns the
            /// row's value at the moment it is called.
            /// </summary>
            public static readonly Func<UIBotRepresentationViewModel, Guid> BotGuid = vm => vm.BotGuid;
            public static readonly Func<UIBotRepresentationViewModel, global::MITEVEX.Models.EngineModels.Algos.Bots.BotName> BotName = vm => vm.BotName;
            public static readonly Func<UIBotRepresentationViewModel, global::MITEVEX.Models.EngineModels.Algos.Bots.BotState> State = vm => vm.State;
            public static readonly Func<UIBotRepresentationViewModel, global::MITEVEX.Models.UtilitiesModels.OnlineStatus> OnlineStatus = vm => vm.OnlineStatus;
            public static readonly Func<UIBotRepresentationViewModel, int> Legs = vm => vm.Legs;
            public static readonly Func<UIBotRepresentationViewModel, string> Exchanges = vm => vm.Exchanges;
            public static readonly Func<UIBotRepresentationViewModel, string> Symbols = vm => vm.Symbols;
            public static readonly Func<UIBotRepresentationViewModel, DateTime?> Started = vm => vm.Started;
            }

        }
        /// <summary>
        /// Sorting for the enum columns compares member names with string.CompareOrdinal. Order
        /// therefore follows the character codes of the names, not the enum's numeric values or a
        /// culture-aware collation.
        /// </summary>
        private static class EnumComparers
        {
            /// <summary>
            /// Named members map to their literal names. Any other value, such as an undefined
            /// number cast to BotName, falls back to ToString, which gives its digits. Digits sort
            /// before uppercase letters in ordinal order, so such values come first. The ??
            /// string.Empty keeps the result non-null.
            /// </summary>
            private static string GetEnumText_SW_Models_EngineModels_Algos_Bots_BotName(global::MITEVEX.Models.EngineModels.Algos.Bots.BotName value) => value switch
            {
                global::MITEVEX.Models.EngineModels.Algos.Bots.BotName.LiquidityGobbler => "LiquidityGobbler",
                global::MITEVEX.Models.EngineModels.Algos.Bots.BotName.Spreader => "Spreader",
                global::MITEVEX.Models.EngineModels.Algos.Bots.BotName.Unknown => "Unknown",
                _ => value.ToString() ?? string.Empty,
            };
            /// <summary>
            /// The six named states map to their own names, and unlisted values take the same
            /// ToString fallback as BotName.
            /// </summary>
            private static string GetEnumText_SW_Models_EngineModels_Algos_Bots_BotState(global::MITEVEX.Models.EngineModels.Algos.Bots.BotState value) => value switch
            {
                global::MITEVEX.Models.EngineModels.Algos.Bots.BotState.FinishedRunning => "FinishedRunning",
                global::MITEVEX.Models.EngineModels.Algos.Bots.BotState.Monitoring => "Monitoring",
                global::MITEVEX.Models.EngineModels.Algos.Bots.BotState.None => "None",
                global::MITEVEX.Models.EngineModels.Algos.Bots.BotState.Ready => "Ready",
                global::MITEVEX.Models.EngineModels.Algos.Bots.BotState.Running => "Running",
                global::MITEVEX.Models.EngineModels.Algos.Bots.BotState.Stopped => "Stopped",
                _ => value.ToString() ?? string.Empty,
            };
            /// <summary>
            /// Same pattern for the four OnlineStatus members. A member added to the enum without
            /// an arm here still sorts, by its ToString text.
            /// </summary>
            private static string GetEnumText_SW_Models_UtilitiesModels_OnlineStatus(global::MITEVEX.Models.UtilitiesModels.OnlineStatus value) => value switch
            {
                global::MITEVEX.Models.UtilitiesModels.OnlineStatus.Loading => "Loading",
                global::MITEVEX.Models.UtilitiesModels.OnlineStatus.Offline => "Offline",
                global::MITEVEX.Models.UtilitiesModels.OnlineStatus.Online => "Online",
                global::MITEVEX.Models.UtilitiesModels.OnlineStatus.Unstable => "Unstable",
                _ => value.ToString() ?? string.Empty,
            };
            /// <summary>
            /// Returns negative, zero or positive as the left name sorts before, equal to or after
            /// the right. Equal enum values map to the same text and so give zero.
            /// </summary>
            public static int Compare_SW_Models_EngineModels_Algos_Bots_BotName(global::MITEVEX.Models.EngineModels.Algos.Bots.BotName left, global::MITEVEX.Models.EngineModels.Algos.Bots.BotName right) => string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_Algos_Bots_BotName(left), GetEnumText_SW_Models_EngineModels_Algos_Bots_BotName(right));
            /// <summary>
            /// Comparing Stopped with FinishedRunning yields a positive number, since 'S' is above
            /// 'F'.
            /// </summary>
            public static int Compare_SW_Models_EngineModels_Algos_Bots_BotState(global::MITEVEX.Models.EngineModels.Algos.Bots.BotState left, global::MITEVEX.Models.EngineModels.Algos.Bots.BotState right) => string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_Algos_Bots_BotState(left), GetEnumText_SW_Models_EngineModels_Algos_Bots_BotState(right));
            public static int Compare_SW_Models_UtilitiesModels_OnlineStatus(global::MITEVEX.Models.UtilitiesModels.OnlineStatus left, global::MITEVEX.Models.UtilitiesModels.OnlineStatus right) => string.CompareOrdinal(GetEnumText_SW_Models_UtilitiesModels_OnlineStatus(left), GetEnumText_SW_Models_UtilitiesModels_OnlineStatus(right));
        }
        /// <summary>
        /// Each aggregator collapses a group's values into one: the shared value if every element
        /// is equal, otherwise the enum's default (zero) value.
        /// </summary>
        private static class EnumAggregators
        {
            public static global::MITEVEX.Models.EngineModels.Algos.Bots.BotName Aggregate_SW_Models_EngineModels_Algos_Bots_BotName(IEnumerable<global::MITEVEX.Models.EngineModels.Algos.Bots.BotName> values)
            {
                // The using declaration disposes the enumerator on every return path, including
                // the early exits.
                using var enumerator = values.GetEnumerator();
                // An empty group has no shared value and yields default.
                if (!enumerator.MoveNext())
                {
                    return default;
                }

                // The first element becomes the reference that every later element is compared
                // with.
                var first = enumerator.Current;
                while (enumerator.MoveNext())
                {
                    // EqualityComparer.Default compares the underlying enum values, so two member
                    // names sharing a numeric value count as equal.
                    if (!EqualityComparer<global::MITEVEX.Models.EngineModels.Algos.Bots.BotName>.Default.Equals(first, enumerator.Current))
                    {
                        return default;
                    }
                }

                // Reached only when every element matched the first, so [Spreader, Spreader]
                // yields Spreader, and a one-element group yields that element.
                return first;
            }
            /// <summary>
            /// Same algorithm for BotState, with the same default-on-mismatch rule.
            /// </summary>
            public static global::MITEVEX.Models.EngineModels.Algos.Bots.BotState Aggregate_SW_Models_EngineModels_Algos_Bots_BotState(IEnumerable<global::MITEVEX.Models.EngineModels.Algos.Bots.BotState> values)
            {
                using var enumerator = values.GetEnumerator();
                if (!enumerator.MoveNext())
                {
                    return default;
                }

                var first = enumerator.Current;
                while (enumerator.MoveNext())
                {
                    // The loop stops at the first mismatch without reading the rest. For example,
                    // [Running, Running, Stopped, Running] returns default after reading the third
                    // element.
                    if (!EqualityComparer<global::MITEVEX.Models.EngineModels.Algos.Bots.BotState>.Default.Equals(first, enumerator.Current))
                    {
                        return default;
                    }
                }

                return first;
            }
            /// <summary>
            /// A result equal to default can mean an empty group, mixed values, or a group whose
            /// shared value is itself the zero member. The return value alone does not tell these
            /// apart.
            /// </summary>
            public static global::MITEVEX.Models.UtilitiesModels.OnlineStatus Aggregate_SW_Models_UtilitiesModels_OnlineStatus(IEnumerable<global::MITEVEX.Models.UtilitiesModels.OnlineStatus> values)
            {
                using var enumerator = values.GetEnumerator();
                if (!enumerator.MoveNext())
                {
                    return default;
                }

                var first = enumerator.Current;
                while (enumerator.MoveNext())
                {
                    if (!EqualityComparer<global::MITEVEX.Models.UtilitiesModels.OnlineStatus>.Default.Equals(first, enumerator.Current))
                    {
                        return default;
                    }
                }

                return first;
            }
        }
        /// <summary>
        /// Represents the default row collection options for UIBotRepresentation.
        /// </summary>
        public static VirtualGrid.Common.VirtualizingRowCollectionOptions<MITEVEX.ViewModels.Models.UIBotRepresentation, global::System.Guid, MITEVEX.ViewModels.ViewModels.BotsProto.UIBotRepresentationViewModel> CreateDefaultRowCollectionOptions(
            IScheduler? notificationScheduler = null,
            ICommand? toggleGroupCommand = null,
            Action<MITEVEX.ViewModels.ViewModels.BotsProto.UIBotRepresentationViewModel>? configureRow = null,
            int pageSize = 60,
            int maxTrackedPages = 3)
        {
            // Each call builds a fresh options object, so separate grids do not share one
            // instance. The row factory ignores the projection it receives and creates a new row
            // view model per call, applying the captured toggle command and configureRow.
            return new VirtualGrid.Common.VirtualizingRowCollectionOptions<MITEVEX.ViewModels.Models.UIBotRepresentation, global::System.Guid, MITEVEX.ViewModels.ViewModels.BotsProto.UIBotRepresentationViewModel>
            {
                // PageSize 60 and MaxTrackedPages 3 are only parameter defaults. The notification
                // scheduler falls back from the argument to DataGridDefaults.NotificationScheduler
                // and then to Scheduler.Immediate, so it is never null here.
                PageSize = pageSize,
                MaxTrackedPages = maxTrackedPages,
                NotificationScheduler = notificationScheduler ?? DataGridDefaults.NotificationScheduler ?? Scheduler.Immediate,
                RowViewModelFactory = (global::VirtualGrid.Common.RowPresentation<MITEVEX.ViewModels.Models.UIBotRepresentation, global::System.Guid> projection) => CreateRowViewModel(toggleGroupCommand, configureRow)
            };
        }
        /// <summary>
        /// Gets the default row collection options for UIBotRepresentation.
        /// </summary>
        public static VirtualGrid.Common.VirtualizingRowCollectionOptions<MITEVEX.ViewModels.Models.UIBotRepresentation, global::System.Guid, MITEVEX.ViewModels.ViewModels.BotsProto.UIBotRepresentationViewModel> DefaultRowCollectionOptions => CreateDefaultRowCollectionOptions();
        /// <summary>
        /// Creates a VirtualGrid configured for UIBotRepresentation.
        /// </summary>
        public static VirtualGrid.Common.VirtualGrid<MITEVEX.ViewModels.Models.UIBotRepresentation, global::System.Guid, MITEVEX.ViewModels.ViewModels.BotsProto.UIBotRepresentationViewModel> CreateGrid(
            global::DynamicData.ISourceCache<MITEVEX.ViewModels.Models.UIBotRepresentation, global::System.Guid> sourceCache,
            VirtualGrid.Common.VirtualizingRowCollectionOptions<MITEVEX.ViewModels.Models.UIBotRepresentation, global::System.Guid, MITEVEX.ViewModels.ViewModels.BotsProto.UIBotRepresentationViewModel>? options = null,
            IScheduler? projectionScheduler = null,
            ICommand? toggleGroupCommand = null,
            Action<MITEVEX.ViewModels.ViewModels.BotsProto.UIBotRepresentationViewModel>? configureRow = null,
            Func<global::System.Guid, string>? keyStringSelector = null,
            IEqualityComparer<global::System.Guid>? keyComparer = null)
        {
            // A null cache fails at once with ArgumentNullException, before any options or grid
            // are built.
            if (sourceCache == null) throw new ArgumentNullException(nameof(sourceCache));

            // Without caller options, defaults are built with the toggle command and row
            // configurator already wired into the row factory, so no wrapping is needed.
            var effectiveOptions = options ?? CreateDefaultRowCollectionOptions(toggleGroupCommand: toggleGroupCommand, configureRow: configureRow);

            // Caller options combined with a toggle command or row configurator get wrapped.
            // Caller options with neither are used unchanged.
            if (options != null && (toggleGroupCommand != null || configureRow != null))
            {
                // A new options object is built so the caller's instance is left as it was. Only
                // the properties listed below carry over, and the row factory is replaced with one
                // that decorates the caller's.
                effectiveOptions = new VirtualGrid.Common.VirtualizingRowCollectionOptions<MITEVEX.ViewModels.Models.UIBotRepresentation, global::System.Guid, MITEVEX.ViewModels.ViewModels.BotsProto.UIBotRepresentationViewModel>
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
                    RowViewModelFactory = (global::VirtualGrid.Common.RowPresentation<MITEVEX.ViewModels.Models.UIBotRepresentation, global::System.Guid> projection) =>
                    {
                        // The caller's factory runs first, and the null-forgiving operator assumes
                        // it returns a row.
                        var row = options.RowViewModelFactory(projection)!;
                        // The toggle command fills only an empty slot, so a command already set by
                        // the caller's factory is kept.
                        if (toggleGroupCommand != null && row.ToggleGroupCommand == null) row.ToggleGroupCommand = toggleGroupCommand;
                        // configureRow runs after the toggle command is settled, so it sees the
                        // final command and may still change it.
                        configureRow?.Invoke(row);
                        // The decorated row is returned, so the grid receives the caller's
                        // instance rather than a new one.
                        return row;
                    }
                };
            }

            // The key selector reads BotGuid, the same property the key column shows. The
            // projection scheduler, key-string selector and key comparer pass through as given,
            // null included.
            var grid = new VirtualGrid.Common.VirtualGrid<MITEVEX.ViewModels.Models.UIBotRepresentation, global::System.Guid, MITEVEX.ViewModels.ViewModels.BotsProto.UIBotRepresentationViewModel>(
                sourceCache,
                item => item.BotGuid,
                projectionScheduler,
                effectiveOptions,
                keyStringSelector,
                keyComparer);
            // Every column in All is registered as a display column, including the hidden key
            // column.
            grid.SetDisplayColumns(Columns.All);
            // The grid is returned to the caller, who owns it from here.
            return grid;
        }
        /// <summary>
        /// Creates a DataGridViewModel configured for UIBotRepresentation.
        /// </summary>
        public static VirtualGrid.Avalonia.ViewModels.DataGridViewModel<MITEVEX.ViewModels.Models.UIBotRepresentation, global::System.Guid, MITEVEX.ViewModels.ViewModels.BotsProto.UIBotRepresentationViewModel> CreateDataGrid(
            global::DynamicData.ISourceCache<MITEVEX.ViewModels.Models.UIBotRepresentation, global::System.Guid> sourceCache,
            VirtualGrid.Common.VirtualizingRowCollectionOptions<MITEVEX.ViewModels.Models.UIBotRepresentation, global::System.Guid, MITEVEX.ViewModels.ViewModels.BotsProto.UIBotRepresentationViewModel>? options = null,
            IScheduler? projectionScheduler = null,
            Action<MITEVEX.ViewModels.ViewModels.BotsProto.UIBotRepresentationViewModel>? configureRow = null,
            Func<global::System.Guid, string>? keyStringSelector = null,
            IEqualityComparer<global::System.Guid>? keyComparer = null)
        {
            // The cache is checked before the view model is created, so a null argument leaves no
            // half-built view model behind.
            if (sourceCache == null) throw new ArgumentNullException(nameof(sourceCache));

            // Starts from the parameterless overload so the default column lists and a GridFactory
            // are in place, then replaces that factory with one that prefers this call's
            // arguments.
            var viewModel = CreateDataGrid();
            // Arguments given here take precedence over those the view model supplies when it builds a grid.
            viewModel.GridFactory = (cache, toggleCommand, factoryOptions, factoryScheduler, factoryKeyStringSelector, factoryKeyComparer) => CreateGrid(cache, options ?? factoryOptions, projectionScheduler ?? factoryScheduler, toggleCommand, viewModel.RowConfigurator, keyStringSelector ?? factoryKeyStringSelector, keyComparer ?? factoryKeyComparer);
            // The GridFactory reads viewModel.RowConfigurator each time it runs rather than
            // capturing configureRow. The configurator stored here, and any set later, therefore
            // applies to grids built afterwards.
            viewModel.SetRowConfigurator(configureRow);
            // Columns.All defines the columns that exist and Columns.Visible those that are shown,
            // which leaves BotGuid hidden.
            viewModel.WithColumns(Columns.All, Columns.Visible);
            // Connect comes last, after the factory, row configurator and columns are all set on
            // the view model.
            viewModel.Connect(sourceCache);
            return viewModel;
        }
        /// <summary>
        /// Creates a DataGridViewModel configured for UIBotRepresentation.
        /// </summary>
        public static VirtualGrid.Avalonia.ViewModels.DataGridViewModel<MITEVEX.ViewModels.Models.UIBotRepresentation, global::System.Guid, MITEVEX.ViewModels.ViewModels.BotsProto.UIBotRepresentationViewModel> CreateDataGrid()
        {
            // A bare view model with no source cache; the caller connects one later.
            var viewModel = new VirtualGrid.Avalonia.ViewModels.DataGridViewModel<MITEVEX.ViewModels.Models.UIBotRepresentation, global::System.Guid, MITEVEX.ViewModels.ViewModels.BotsProto.UIBotRepresentationViewModel>();
            // The defaults record All and Visible on the view model alongside the factory below.
            viewModel.DefaultAllColumns = Columns.All;
            viewModel.DefaultVisibleColumns = Columns.Visible;
            // The lambda captures the viewModel variable and reads its RowConfigurator when a grid
            // is built, not when the factory is assigned. The toggle command and other arguments
            // come from whoever invokes the factory.
            viewModel.GridFactory = (cache, toggleCommand, options, projectionScheduler, keyStringSelector, keyComparer) => CreateGrid(cache, options, projectionScheduler, toggleCommand, viewModel.RowConfigurator, keyStringSelector, keyComparer);

            return viewModel;
        }
        /// <summary>
        /// Creates a DataGridViewModel configured for UIBotRepresentation.
        /// </summary>
        public static VirtualGrid.Avalonia.ViewModels.DataGridViewModel<MITEVEX.ViewModels.Models.UIBotRepresentation, global::System.Guid, MITEVEX.ViewModels.ViewModels.BotsProto.UIBotRepresentationViewModel> CreateDataGrid(
            global::DynamicData.ISourceCache<MITEVEX.ViewModels.Models.UIBotRepresentation, global::System.Guid> sourceCache,
            Action<MITEVEX.ViewModels.ViewModels.BotsProto.UIBotRepresentationViewModel>? configureRow)
        {
            // DataGridDefaults.NotificationScheduler is passed explicitly. If it is null, the
            // options fall back to Scheduler.Immediate. configureRow is wired into these options'
            // row factory.
            var options = CreateDefaultRowCollectionOptions(notificationScheduler: DataGridDefaults.NotificationScheduler, toggleGroupCommand: null, configureRow: configureRow);
            // Projection runs on ReactiveUI's main-thread scheduler. configureRow is handed on as
            // well, where it becomes the view model's row configurator.
            return CreateDataGrid(sourceCache, options, ReactiveUI.RxApp.MainThreadScheduler, configureRow);
        }
        /// <summary>
        /// Creates a project-specific row view model.
        /// </summary>
        public static MITEVEX.ViewModels.ViewModels.BotsProto.UIBotRepresentationViewModel CreateRowViewModel(ICommand? toggleGroupCommand = null, Action<MITEVEX.ViewModels.ViewModels.BotsProto.UIBotRepresentationViewModel>? configureRow = null)
        {
            // ToggleGroupCommand is assigned even when null, so a row from here starts with the
            // passed command or none.
            var row = new MITEVEX.ViewModels.ViewModels.BotsProto.UIBotRepresentationViewModel
            {
                ToggleGroupCommand = toggleGroupCommand
            };
            // configureRow runs last and can change any property, including the toggle command
            // just set.
            configureRow?.Invoke(row);
            // The same instance that configureRow received is returned.
            return row;
        }


    
    }


}
