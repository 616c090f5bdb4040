/*
 * Describes how UIAutomationRepresentation items appear in a virtualizing grid, and builds the
 * grids and view models that show them. Each private accessor reads one DTO field. The nested
 * Columns class wraps those accessors into 23 DisplayColumn fields, each of which also carries a
 * view model accessor from ColumnAccessors.Delegates, its sort, group and show flags, cell
 * factories and, for most columns, an aggregation function. Group rows are summarised by the
 * string aggregators in the outer class and by EnumAggregators, and enum columns sort by value
 * text through EnumComparers. CreateDataGrid builds a DataGridViewModel whose GridFactory calls
 * CreateGrid, which settles the row options and keys the VirtualGrid by AutomationId. The
 * connecting overload replaces the factory first, then sets the row configurator and the column
 * lists, and connects the source cache last.
 */
namespace MITEVEX.ViewModels.ViewModels.Automations
{
    using global::MITEVEX.Models.EngineModels;
    using global::MITEVEX.Models.EngineModels.Automations;
    using global::MITEVEX.ViewModels.Models;
    using global::MITEVEX.ViewModels.VirtualDataGrid;
    using global::MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
    using global::DynamicData;
    using global::ReactiveUI;
    using static global::VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes;
    using global::VirtualGrid.Avalonia.ViewModels;
    using global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
    using global::VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
    using global::VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
    using global::VirtualGrid.Common;
    using global::MITEVEX.Utilities;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Reactive.Concurrency;
    using global::System.Text.RegularExpressions;
    using global::System.Windows.Input;

    /// <summary>
    /// This metadata class defines the grid for UIAutomationRepresentation: one static accessor per
    /// column, plus the column, accessor, comparer and aggregator tables below.
    /// </summary>
    [VirtualGridMetadata(typeof(UIAutomationRepresentation), GenerateViewModel = true)]
    public class UIAutomationRepresentationGridMetadata
    {
        /// <summary>
        /// AutomationId is the row key. It cannot be sorted, shown or exported, and the grid's key
        /// selector must return this same value.
        /// </summary>
        [KeyColumn]
        [GridColumn("AutomationId", AllowSort = false, VisibleByDefault = false, CanBeShown = false)]
        private static Guid AutomationId(UIAutomationRepresentation dto) => dto.AutomationId;

        /// <summary>
        /// A null name becomes empty text here, so the Name column, its sorting and its aggregation
        /// never see null from the DTO side. The matching view model accessor in
        /// ColumnAccessors.Delegates has no such fallback and returns vm.Name as it stands, so a
        /// maintainer comparing the two sides should not assume they treat null alike.
        /// </summary>
        [GridColumn("Name", AllowSort = true, ColumnType = typeof(AutoColumn))]
        private static string Name(UIAutomationRepresentation dto) => dto.Name ?? string.Empty;

        /// <summary>
        /// Group rows use AggregateConditions for this column, so member headers must carry the
        /// "(n)" count that method parses.
        /// </summary>
        [GridCalculatedColumn("Conditions", AllowSort = true, ColumnType = typeof(AutoColumn), AggregatorType = typeof(UIAutomationRepresentationGridMetadata), AggregatorMethodName = nameof(AggregateConditions))]
        private static string ConditionHeaderText(UIAutomationRepresentation dto) => dto.ConditionHeaderText ?? string.Empty;

        /// <summary>
        /// The value comes from GetCloneOfSparkLineValues on each read. The column is never
        /// aggregated.
        /// </summary>
        [GridCalculatedColumn("DTT", AllowSort = true, ColumnType = typeof(AutoColumn))]
        private static IEnumerable<(DateTime dateTimeUtc, decimal value)> SparkLineValues(UIAutomationRepresentation dto) => dto.GetCloneOfSparkLineValues();

        /// <summary>
        /// Like Name, this reads the DTO's text and replaces null with empty. Group rows combine it
        /// through AggregationHelpers.Aggregate&lt;string&gt; rather than through one of the custom
        /// aggregators in this class, so the text needs no particular shape such as the "(n)" count
        /// the Conditions column relies on.
        /// </summary>
        [GridColumn("Actions", AllowSort = true, ColumnType = typeof(AutoColumn))]
        private static string ActionHeaderText(UIAutomationRepresentation dto) => dto.ActionHeaderText ?? string.Empty;

        /// <summary>
        /// Alerts is set up like Actions: it is shown by default, null becomes empty, and group
        /// rows use the same AggregationHelpers.Aggregate&lt;string&gt; instead of a custom
        /// aggregator.
        /// </summary>
        [GridColumn("Alerts", AllowSort = true, ColumnType = typeof(AutoColumn))]
        private static string AlertHeaderText(UIAutomationRepresentation dto) => dto.AlertHeaderText ?? string.Empty;

        /// <summary>
        /// This is the only accessor whose attribute sets AllowGroup, and ButtonActionText is the
        /// only entry in Columns.Groupable as a result. The nullable enum passes through unchanged.
        /// A null value sorts first through EnumComparers and joins the group's shared-value check
        /// like any other value, so a null mixed with a real button value makes the group value
        /// null.
        /// </summary>
        [GridColumn("Action", AllowSort = true, AllowGroup = true, ColumnType = typeof(AutoColumn))]
        private static AutomationActionButtonValue? ButtonActionText(UIAutomationRepresentation dto) => dto.ButtonActionText;

        /// <summary>
        /// The value is always 0. The column is there for its ContextMenuColumn cell type and is
        /// excluded from aggregation.
        /// </summary>
        [GridCalculatedColumn("", ColumnType = typeof(ContextMenuColumn), Aggregate = false)]
        private static int Menu(UIAutomationRepresentation c) => 0;

        /// <summary>
        /// State is hidden and cannot be shown, yet it still sorts by value text through
        /// EnumComparers and aggregates through EnumAggregators. The Enabled accessor further down
        /// is derived from the same DTO field, so changing how State is read affects both columns.
        /// </summary>
        [GridColumn("State", AllowSort = true, VisibleByDefault = false, CanBeShown = false)]
        private static AutomationState? State(UIAutomationRepresentation dto) => dto.State;

        /// <summary>
        /// The hidden description text has null replaced by empty and is aggregated with
        /// AggregationHelpers.Aggregate&lt;string&gt;, like the other plain text columns.
        /// </summary>
        [GridColumn("Description", AllowSort = true, VisibleByDefault = false, CanBeShown = false)]
        private static string Description(UIAutomationRepresentation dto) => dto.Description ?? string.Empty;

        /// <summary>
        /// Group rows use AggregateConditionSubText, which relies on the "≤", "≥", "on", "Prices"
        /// and "Times" markers in these texts.
        /// </summary>
        [GridCalculatedColumn("ConditionsSub", VisibleByDefault = false, CanBeShown = false, AggregatorType = typeof(UIAutomationRepresentationGridMetadata), AggregatorMethodName = nameof(AggregateConditionSubText))]
        private static string ConditionSubText(UIAutomationRepresentation dto) => dto.ConditionSubText ?? string.Empty;

        /// <summary>
        /// Unlike the text columns around it, this one passes null through, which
        /// AggregateConditionBaseCurrency treats as blank.
        /// </summary>
        [GridCalculatedColumn("ConditionBaseCurrency", VisibleByDefault = false, CanBeShown = false, AggregatorType = typeof(UIAutomationRepresentationGridMetadata), AggregatorMethodName = nameof(AggregateConditionBaseCurrency))]
        private static string ConditionBaseCurrency(UIAutomationRepresentation dto) => dto.ConditionBaseCurrency;

        /// <summary>
        /// A missing flag is read as false before aggregation, so the aggregator never receives
        /// null from this accessor.
        /// </summary>
        [GridCalculatedColumn("OnlyTimeConditions", VisibleByDefault = false, CanBeShown = false, AggregatorType = typeof(Aggregators), AggregatorMethodName = nameof(Aggregators.BoolAllTrueAggregator))]
        private static bool? OnlyTimeConditions(UIAutomationRepresentation dto) => dto.OnlyTimeConditions ?? false;

        /// <summary>
        /// The hidden ActionsSub text turns null into empty and has no custom aggregator. Its
        /// Columns entry uses AggregationHelpers.Aggregate&lt;string&gt;.
        /// </summary>
        [GridColumn("ActionsSub", VisibleByDefault = false, CanBeShown = false)]
        private static string ActionSubText(UIAutomationRepresentation dto) => dto.ActionSubText ?? string.Empty;

        /// <summary>
        /// The method and column are named ActionsInstrumentMainText, but the DTO property read
        /// here is ActionInstrumentMainText. The view model accessor in Delegates reads
        /// vm.ActionsInstrumentMainText, so the DTO side and the view model side do not share one
        /// member name. Renaming either member means checking both.
        /// </summary>
        [GridColumn("ActionsInstrumentMainText", VisibleByDefault = false, CanBeShown = false)]
        private static string ActionsInstrumentMainText(UIAutomationRepresentation dto) => dto.ActionInstrumentMainText ?? string.Empty;

        /// <summary>
        /// This follows the same pairing as the main text. The DTO side reads
        /// ActionInstrumentSubText and the view model side reads ActionsInstrumentSubText, and null
        /// again becomes empty.
        /// </summary>
        [GridColumn("ActionsInstrumentSubText", VisibleByDefault = false, CanBeShown = false)]
        private static string ActionsInstrumentSubText(UIAutomationRepresentation dto) => dto.ActionInstrumentSubText ?? string.Empty;

        /// <summary>
        /// The nullable BuySell enum passes through unchanged. The column sorts by the texts Buy,
        /// None and Sell in that ordinal order, with null first. A group row gets a side only when
        /// every member shares it.
        /// </summary>
        [GridColumn("BuySell", VisibleByDefault = false, CanBeShown = false)]
        private static BuySell? BuySell(UIAutomationRepresentation dto) => dto.BuySell;

        /// <summary>
        /// The hidden alert sub text has null replaced by empty and is aggregated with
        /// AggregationHelpers.Aggregate&lt;string&gt;.
        /// </summary>
        [GridColumn("AlertsSub", VisibleByDefault = false, CanBeShown = false)]
        private static string AlertSubText(UIAutomationRepresentation dto) => dto.AlertSubText ?? string.Empty;

        /// <summary>
        /// This and the three date accessors after it pass their nullable UTC values through
        /// unchanged, null included. Their Columns entries set Aggregate false and no Aggregation
        /// function, so none of them supplies a group value, though all four remain sortable.
        /// </summary>
        [GridColumn("CreateionDateUtc", VisibleByDefault = false, CanBeShown = false)]
        private static DateTime? CreateionDateUtc(UIAutomationRepresentation dto) => dto.CreateionDateUtc;

        [GridColumn("FirstStartTimeUtc", VisibleByDefault = false, CanBeShown = false)]
        private static DateTime? FirstStartTimeUtc(UIAutomationRepresentation dto) => dto.FirstStartTimeUtc;

        [GridColumn("LastExecutionUtc", VisibleByDefault = false, CanBeShown = false)]
        private static DateTime? LastExecutionUtc(UIAutomationRepresentation dto) => dto.LastExecutionUtc;

        /// <summary>
        /// ExpireyDateUtc, like the other three dates, is hidden and cannot be shown. Its name is
        /// used as it stands in the attribute, the Columns field, the binding member and the view
        /// model property, so all four must change together.
        /// </summary>
        [GridColumn("ExpireyDateUtc", VisibleByDefault = false, CanBeShown = false)]
        private static DateTime? ExpireyDateUtc(UIAutomationRepresentation dto) => dto.ExpireyDateUtc;

        /// <summary>
        /// The lifted comparison treats a missing state as not equal to Disabled. A row with a null
        /// State therefore reports true, and this column never yields null despite its nullable
        /// type.
        /// </summary>
        [GridCalculatedColumn("Enabled", VisibleByDefault = false, CanBeShown = false)]
        private static bool? Enabled(UIAutomationRepresentation dto) => dto.State != AutomationState.Disabled;

        /// <summary>
        /// This builds a group row's condition header by adding up the counts found in each member
        /// row's header text.
        /// </summary>
        public static string AggregateConditions(IEnumerable<string> values)
        {
            // Every failure inside this block lands in the catch below. That includes an
            // OverflowException from int.Parse for a count too large for int, and an
            // ArgumentNullException from Regex.Match for a null member text, which is not equal to
            // "CONDITIONS" and so reaches the regex.
            try
            {
                // The sequence is enumerated once by Any and again by the loop, so a lazily
                // produced sequence runs twice.
                if (values is null || !values.Any()) return string.Empty;
                // The running total starts at zero. A group whose members are all the literal
                // CONDITIONS is non-empty, so it skips the early return and yields "Conditions
                // (0)", not empty text.
                var x = 0;

                // Each member contributes on its own, so the order of rows within a group does not
                // change the total.
                foreach (var value in values)
                {
                    // The literal "CONDITIONS" is skipped rather than parsed, so it adds nothing
                    // to the total and does not trigger the parse failure.
                    if (value != "CONDITIONS")
                    {
                        // The first parenthesised run of digits in each value is taken as that
                        // row's condition count. For example, "X (2)" and "Y (3)" add up to 5. A
                        // value with no such group gives an empty capture. int.Parse then throws,
                        // and the catch below turns the whole group's text empty, not just that
                        // row's part.
                        var match = Regex.Match(value, @"\((\d+)\)");
                        // Groups[1] holds only the digits inside the first pair of parentheses
                        // that contain nothing but digits. For "A (2) (7)" the count is 2 and the
                        // 7 is ignored, while "B (x) (4)" gives 4 because "(x)" does not match.
                        // For "C (12)" the count is 12.
                        var occurences = int.Parse(match.Groups[1].Value);
                        // Counts are summed as parsed, with no check for repeats, so two rows that
                        // both read "(3)" give a total of 6.
                        x += occurences;
                    }
                }

                // The result has the same "(n)" shape it parses, so an aggregated value can itself
                // be aggregated again. For example, "Conditions (5)" and "Conditions (1)" give
                // "Conditions (6)".
                return $"Conditions ({x})";
            }
            catch (Exception e)
            {
                // Any parse or format error ends in empty text for the group instead of an
                // exception escaping into the grid's aggregation.
                GlobalServices.Logger.LogErrorMessageOnce(e.Message, nameof(AggregateConditions));
                // This empty result differs from the "Conditions (0)" result, so a group whose
                // texts failed to parse can be told apart from one with nothing counted. The
                // exception message is logged under this method's name before returning.
                return string.Empty;
            }
        }

        /// <summary>
        /// Reduces a group's base currency texts to one currency, or null when there is none. The
        /// values are read in up to three passes: Any for emptiness, First for the reference value,
        /// and Any again for the first value that differs. A null member counts as different from a
        /// non-blank first value, so ["USD", null] gives null.
        /// </summary>
        public static string AggregateConditionBaseCurrency(IEnumerable<string> values)
        {
            // The try also covers enumerating the sequence itself, so an exception raised while
            // the values are produced is caught and logged in the same way as one raised by the
            // checks.
            try
            {
                // The result is null, not empty, in every case where no single currency applies:
                // no rows, a blank first value, or differing values.
                if (values is null || !values.Any()) return null;
                // The first value read here is the reference, and the group result is either this
                // exact string or null. A lazily built sequence is enumerated again to obtain it.
                var first = values.First();
                // A blank first value means no currency for the whole group, even if later rows
                // have one.
                if (string.IsNullOrWhiteSpace(first)) return null;

                // String inequality here is exact and case-sensitive. For example, ["EUR", "EUR"]
                // gives "EUR", while ["EUR", "eur"] or ["EUR", "USD"] give null.
                return values.Any(x => x != first) ? null : first;
            }
            catch (Exception e)
            {
                // A failure is logged under this method's name and, like the cases with no single
                // currency, gives null. The group cell therefore cannot tell an error from mixed
                // currencies.
                GlobalServices.Logger.LogErrorMessageOnce(e.Message, nameof(AggregateConditionBaseCurrency));
                // Returning null keeps this column's no-value result the same on every path,
                // unlike the text aggregators around it, which return empty text.
                return null;
            }
        }

        /// <summary>
        /// This condenses the condition sub-texts of a group into one line. Identical texts pass
        /// through unchanged, and mixed ones collapse to "Multiple", "Multiple Times", "Multiple
        /// Prices" or empty. The values are enumerated several times, so a lazy sequence is re-run
        /// on each check.
        /// </summary>
        public static string AggregateConditionSubText(IEnumerable<string> values)
        {
            try
            {
                // An empty or null sequence gives empty text, the same result as the final
                // fallback for differing texts that are neither times nor prices.
                if (values is null || !values.Any()) return string.Empty;

                // The order of these checks matters. A "Multiple" anywhere wins outright, even if
                // every other value agrees. Only after that do identical values pass through
                // unchanged. Only mixed values reach the time and price tests. For example, ["≤
                // 1.2", "≥ 1.3"] yields "Multiple Prices", and ["≤ 1.2", "on Monday"] yields
                // "Multiple".
                if (values.Any(x => x == "Multiple")) return "Multiple";
                // The first value may itself be null. If every member is null, the All check below
                // passes and the method returns null rather than empty text.
                var first = values.First();
                // This also covers a group whose texts are all empty, which yields empty.
                if (values.All(x => x == first)) return first;
                // Each Any stops at its first hit and reads every member only when there is none.
                // A null member reached before a hit makes Contains throw inside IsTime or
                // IsPrice, and the catch then returns empty text.
                var times = values.Any(x => IsTime(x));
                // For example, in ["Multiple Times", "≥ 3"] the first text holds "Times" and the
                // second holds "≥". Both flags come out true, so the next line returns "Multiple".
                var prices = values.Any(x => IsPrice(x));
                // When both kinds are present neither specific label fits, so the group falls back
                // to the general "Multiple", the same text a member's own "Multiple" forces
                // earlier.
                if (prices && times) return "Multiple";
                // For example, ["on Monday", "on Friday"] differ, both contain "on" and neither
                // holds a price marker, so they yield "Multiple Times".
                if (times) return "Multiple Times";
                // For example, ["≤ 1.2", "≤ 1.5"] differ, both hold ≤ and neither contains "on" or
                // "Times", so they yield "Multiple Prices".
                if (prices) return "Multiple Prices";
                // This is reached when the values differ but none looks like a time or a price, so
                // the group shows nothing rather than one row's text.
                return string.Empty;
            }
            catch (Exception e)
            {
                // As in the other aggregators, the exception message is logged under this method's
                // name, and the group shows empty text instead of failing.
                GlobalServices.Logger.LogErrorMessageOnce(e.Message, nameof(AggregateConditionSubText));
                return string.Empty;
            }
        }

        /// <summary>
        /// A value counts as a price condition if it holds ≤ or ≥, or the word "Prices", so a
        /// previous "Multiple Prices" result is recognised again.
        /// </summary>
        private static bool IsPrice(string creationSubText) => creationSubText.Contains('≤') || creationSubText.Contains('≥') || creationSubText.Contains("Prices");

        /// <summary>
        /// This is a plain substring test, so any text containing the letters "on" anywhere counts
        /// as a time condition. "Times" lets an already aggregated "Multiple Times" be recognised
        /// again when groups are aggregated a second time.
        /// </summary>
        private static bool IsTime(string creationSubText) => creationSubText.Contains("on") || creationSubText.Contains("Times");

        /// <summary>
        /// The notification scheduler falls back from the argument to DataGridDefaults, then to
        /// Scheduler.Immediate. With the last, notifications run synchronously on whichever thread
        /// raised them. The row factory ignores the projection it receives. Each row starts with
        /// only the toggle command set and the configurator applied.
        /// </summary>
        public static VirtualizingRowCollectionOptions<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, UIAutomationRepresentationViewModel>
            CreateDefaultRowCollectionOptions(
                IScheduler? notificationScheduler = null,
                ICommand? toggleGroupCommand = null,
                Action<UIAutomationRepresentationViewModel>? configureRow = null,
                int pageSize = 60,
                int maxTrackedPages = 3) => new VirtualizingRowCollectionOptions<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, UIAutomationRepresentationViewModel>
        {
            // With the defaults, at most 3 pages of 60 rows are tracked, so 180 rows at a time.
            PageSize = pageSize,
            MaxTrackedPages = maxTrackedPages,
            NotificationScheduler = notificationScheduler ?? DataGridDefaults.NotificationScheduler ?? global::System.Reactive.Concurrency.Scheduler.Immediate,
            RowViewModelFactory = projection => CreateRowViewModel(toggleGroupCommand, configureRow),
        };

        /// <summary>
        /// This is an expression-bodied property, so every read builds a fresh options object.
        /// Changing one copy never affects another caller's grid.
        /// </summary>
        public static VirtualizingRowCollectionOptions<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, UIAutomationRepresentationViewModel> DefaultRowCollectionOptions =>
            CreateDefaultRowCollectionOptions();

        /// <summary>
        /// Builds one VirtualGrid over the given source cache. Both CreateDataGrid factories call
        /// it whenever the view model asks for a grid, passing the toggle command they receive and
        /// the view model's current RowConfigurator. There are three option paths: with no options,
        /// the defaults carry the extras; with options and no extras, the options are used as
        /// given; and with options plus extras, the options are copied into a wrapper. Every grid
        /// returned has the full column set applied before it leaves this method.
        /// </summary>
        public static VirtualGrid<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, UIAutomationRepresentationViewModel> CreateGrid(
            global::DynamicData.ISourceCache<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid> sourceCache,
            VirtualizingRowCollectionOptions<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, UIAutomationRepresentationViewModel>? options = null,
            IScheduler? projectionScheduler = null,
            ICommand? toggleGroupCommand = null,
            Action<UIAutomationRepresentationViewModel>? configureRow = null,
            Func<global::System.Guid, string>? keyStringSelector = null,
            IEqualityComparer<global::System.Guid>? keyComparer = null)
        {
            // This fails before any options, wrapper or grid is built.
            if (sourceCache is null) throw new ArgumentNullException(nameof(sourceCache));

            // When no options are given, the toggle command and configurator go straight into the
            // default row factory, so they are applied once per row and not wrapped again.
            var gridOptions = options ?? CreateDefaultRowCollectionOptions(
                toggleGroupCommand: toggleGroupCommand,
                configureRow: configureRow);

            // Wrapping is needed only when explicit options are combined with an extra command or
            // configurator. Without options, the defaults above already carry both. Without
            // extras, the caller's options are used exactly as given.
            if (options is not null && (toggleGroupCommand is not null || configureRow is not null))
            {
                // Only the properties listed here are carried over from the caller's options. A
                // property added to VirtualizingRowCollectionOptions later must be copied here as
                // well, or it silently falls back to its default whenever a toggle command or row
                // configurator is passed with explicit options. The caller's options object itself
                // is left unchanged.
                gridOptions = new VirtualizingRowCollectionOptions<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, UIAutomationRepresentationViewModel>
                {
                    // Every other property is copied value by value from PageSize to TraceSink.
                    // RowViewModelFactory is the one property rebuilt, as a closure over the
                    // caller's options and the two extras.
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
                        // The caller's factory runs first and receives the projection unchanged,
                        // so anything it does per projection is kept. The closure holds the
                        // options object itself, so if RowViewModelFactory on it is later
                        // reassigned, the new factory is the one called here.
                        var row = options.RowViewModelFactory(projection);
                        // A command already set by the caller's factory is kept. The toggle
                        // command passed here only fills the gap when the row has none.
                        if (toggleGroupCommand is not null && row.ToggleGroupCommand is null)
                        {
                            row.ToggleGroupCommand = toggleGroupCommand;
                        }
                        // The configurator runs after the caller's factory and after the toggle
                        // command is set. It sees a fully built row and can override anything set
                        // before it.
                        configureRow?.Invoke(row);
                        // The row built by the caller's factory is returned with the extras
                        // applied. The wrapper creates no row of its own.
                        return row;
                    },
                };
            }

            // The key selector must give the same Guid the source cache uses as its key. It
            // matches the AutomationId key column.
            var grid = new VirtualGrid<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, UIAutomationRepresentationViewModel>(
                sourceCache,
                static item => item.AutomationId,
                projectionScheduler,
                gridOptions,
                keyStringSelector,
                keyComparer);

            // All columns go to the grid, including those hidden by default. Which ones are
            // displayed is chosen separately, through WithColumns in CreateDataGrid.
            grid.SetDisplayColumns(UIAutomationRepresentationGridMetadata.Columns.All);
            return grid;
        }

        /// <summary>
        /// Builds a view model that is already connected to the given source cache. Arguments given
        /// here take precedence over those the view model later passes to GridFactory: each ??
        /// falls back to the factory's argument only when the one here is null. For example, if
        /// options are given here and the factory call supplies different options, CreateGrid still
        /// receives the ones from this call.
        /// </summary>
        public static DataGridViewModel<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, UIAutomationRepresentationViewModel> CreateDataGrid(
            global::DynamicData.ISourceCache<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid> sourceCache,
            VirtualizingRowCollectionOptions<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, UIAutomationRepresentationViewModel>? options = null,
            IScheduler? projectionScheduler = null,
            Action<UIAutomationRepresentationViewModel>? configureRow = null,
            Func<global::System.Guid, string>? keyStringSelector = null,
            IEqualityComparer<global::System.Guid>? keyComparer = null)
        {
            // The null check runs before any view model exists, so a null cache leaves no partly
            // configured view model behind.
            if (sourceCache is null) throw new ArgumentNullException(nameof(sourceCache));

            // The parameterless overload sets DefaultAllColumns, DefaultVisibleColumns and a first
            // GridFactory. That factory is replaced by the next statement, while the column
            // defaults remain.
            var viewModel = CreateDataGrid();
            // The lambda does not capture configureRow. It reads viewModel.RowConfigurator each
            // time it runs, and configureRow reaches it only through SetRowConfigurator below. The
            // toggle command always comes from the factory's caller, because this overload has no
            // toggle parameter of its own.
            viewModel.GridFactory = (cache, toggleCommand, factoryOptions, factoryScheduler, factoryKeyStringSelector, factoryKeyComparer) => CreateGrid(
                cache,
                options ?? factoryOptions,
                projectionScheduler ?? factoryScheduler,
                toggleCommand,
                viewModel.RowConfigurator,
                keyStringSelector ?? factoryKeyStringSelector,
                keyComparer ?? factoryKeyComparer);
            // The configurator is set before columns and connection. The grid factory reads
            // RowConfigurator only when it is invoked, so a grid built before this call would not
            // see it.
            viewModel.SetRowConfigurator(configureRow);
            // These are the same All and Visible lists the parameterless overload stored as
            // defaults, so the initial columns and the defaults agree.
            viewModel.WithColumns(UIAutomationRepresentationGridMetadata.Columns.All, UIAutomationRepresentationGridMetadata.Columns.Visible);
            // The connection is made last, after the configurator and both column lists are in
            // place.
            viewModel.Connect(sourceCache);

            return viewModel;
        }

        /// <summary>
        /// Builds a view model with column defaults and a grid factory, but with no row
        /// configurator and no source cache connected. The connecting overload starts from this one
        /// and then replaces the factory, so changes to the defaults here reach both.
        /// </summary>
        public static DataGridViewModel<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, UIAutomationRepresentationViewModel> CreateDataGrid()
        {
            var viewModel = new DataGridViewModel<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, UIAutomationRepresentationViewModel>();
            // These defaults record the full column set and the initially visible subset for the
            // view model, alongside the grid factory.
            viewModel.DefaultAllColumns = UIAutomationRepresentationGridMetadata.Columns.All;
            // Visible holds 7 of the 23 columns. Every column left out of it has CanBeShown false,
            // so these seven are the only columns a user can choose to show.
            viewModel.DefaultVisibleColumns = UIAutomationRepresentationGridMetadata.Columns.Visible;
            // The factory's parameters arrive as (cache, toggleCommand, options,
            // projectionScheduler, keyStringSelector, keyComparer), but CreateGrid takes options
            // before toggleCommand. Keep this mapping by position when either signature changes.
            // The row configurator is read from the view model each time the factory runs, not
            // captured here, so a configurator set later is still picked up.
            viewModel.GridFactory = (cache, toggleCommand, options, projectionScheduler, keyStringSelector, keyComparer) => CreateGrid(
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
        /// This shortcut needs only a cache and a row configurator. It fixes the notification
        /// scheduler through the default options and uses RxApp.MainThreadScheduler, the ReactiveUI
        /// main thread scheduler, for projections.
        /// </summary>
        public static DataGridViewModel<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, UIAutomationRepresentationViewModel> CreateDataGrid(
            global::DynamicData.ISourceCache<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid> sourceCache,
            Action<UIAutomationRepresentationViewModel> configureRow)
        {
            // Passing DataGridDefaults.NotificationScheduler explicitly gives the same scheduler
            // as passing null, because CreateDefaultRowCollectionOptions falls back to that
            // property and then to Scheduler.Immediate. No toggle command or configurator goes
            // into these options, so rows from their default factory start bare.
            var options = CreateDefaultRowCollectionOptions(DataGridDefaults.NotificationScheduler);
            // The options are non-null here, so CreateGrid wraps them whenever the factory
            // supplies a toggle command or the view model holds a configurator. The default
            // factory then builds a bare row, and the wrapper sets the command and runs the
            // configurator. The one options object created above is captured and reused for every
            // grid the factory builds.
            return CreateDataGrid(sourceCache, options, RxApp.MainThreadScheduler, configureRow: configureRow);
        }

        /// <summary>
        /// For example, CreateRowViewModel(cmd, r =&gt; r.ToggleGroupCommand = null) returns a row
        /// whose command is null, because the configurator runs after the initializer has set cmd.
        /// With both arguments null, the row has no command and no configuration.
        /// </summary>
        public static UIAutomationRepresentationViewModel CreateRowViewModel(
            ICommand? toggleGroupCommand = null,
            Action<UIAutomationRepresentationViewModel>? configureRow = null)
        {
            // The toggle command is set before the configurator runs, so the configurator can read
            // or replace it.
            var row = new UIAutomationRepresentationViewModel
            {
                ToggleGroupCommand = toggleGroupCommand,
            };

            configureRow?.Invoke(row);
            return row;
        }

        /// <summary>
        /// Each field pairs a DTO accessor, used by the grid, with a row view model accessor from
        /// ColumnAccessors. The flags here must agree with the lists at the end of this class.
        /// Columns with CanBeShown false stay out of the user's column chooser but still feed
        /// sorting and aggregation.
        /// </summary>
        public static class Columns
        {
            /// <summary>
            /// The key column is built like the others, but sorting, grouping, showing, export and
            /// aggregation are all off, and it has only an AutoCellWrapperFactory. Its DTO accessor
            /// reads the same AutomationId that CreateGrid's key selector uses.
            /// </summary>
            public static readonly DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, global::System.Guid> AutomationId = new("AutomationId", model => UIAutomationRepresentationGridMetadata.AutomationId(model), true)
            {
                ColumnHeader = @"AutomationId",
                BindingMember = "AutomationId",
                MemberPath = "AutomationId",
                ViewModelAccessorDelegate = UIAutomationRepresentationGridMetadata.ColumnAccessors.Delegates.AutomationId,
                ViewModelPropertyName = "AutomationId",
                ColumnIndex = 0,
                AllowGroupBy = false,
                AllowSortBy = false,
                CanBeHidden = true,
                CanBeShown = false,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                AutoCellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
            };

            /// <summary>
            /// Name is the first visible column, at index 1. Like the other visible text columns,
            /// it sets both CellWrapperFactory and AutoCellWrapperFactory to the same
            /// UIAutomationRepresentationAutoCellViewModel.Create. Its DTO side never yields null,
            /// while its view model side can.
            /// </summary>
            public static readonly DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, string> Name = new("Name", model => UIAutomationRepresentationGridMetadata.Name(model), true)
            {
                ColumnHeader = @"Name",
                BindingMember = "Name",
                MemberPath = "Name",
                ViewModelAccessorDelegate = UIAutomationRepresentationGridMetadata.ColumnAccessors.Delegates.Name,
                ViewModelPropertyName = "Name",
                ColumnIndex = 1,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate<string>,
                ColumnType = typeof(AutoColumn),
                CellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
                AutoCellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
            };

            /// <summary>
            /// Aggregation points at AggregateConditions, so a group row's value is the summed
            /// "Conditions (n)" text. The accessor's attribute names the same method through
            /// AggregatorType and AggregatorMethodName, so the two references must stay in step.
            /// </summary>
            public static readonly DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, string> ConditionHeaderText = new("ConditionHeaderText", model => UIAutomationRepresentationGridMetadata.ConditionHeaderText(model), true)
            {
                ColumnHeader = @"Conditions",
                BindingMember = "ConditionHeaderText",
                MemberPath = "ConditionHeaderText",
                ViewModelAccessorDelegate = UIAutomationRepresentationGridMetadata.ColumnAccessors.Delegates.ConditionHeaderText,
                ViewModelPropertyName = "ConditionHeaderText",
                ColumnIndex = 2,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = UIAutomationRepresentationGridMetadata.AggregateConditions,
                ColumnType = typeof(AutoColumn),
                CellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
                AutoCellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
            };

            /// <summary>
            /// This column has Aggregate false, so group rows carry no sparkline values.
            /// </summary>
            public static readonly DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, global::System.Collections.Generic.IEnumerable<global::System.ValueTuple<global::System.DateTime, decimal>>> SparkLineValues = new("SparkLineValues", model => UIAutomationRepresentationGridMetadata.SparkLineValues(model), false)
            {
                ColumnHeader = @"DTT",
                BindingMember = "SparkLineValues",
                MemberPath = "SparkLineValues",
                ViewModelAccessorDelegate = UIAutomationRepresentationGridMetadata.ColumnAccessors.Delegates.SparkLineValues,
                ViewModelPropertyName = "SparkLineValues",
                ColumnIndex = 3,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                ColumnType = typeof(AutoColumn),
                CellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
                AutoCellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
            };

            /// <summary>
            /// Actions and Alerts below share one setup: visible by default, sortable, not
            /// groupable, and aggregated with AggregationHelpers.Aggregate&lt;string&gt;.
            /// </summary>
            public static readonly DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, string> ActionHeaderText = new("ActionHeaderText", model => UIAutomationRepresentationGridMetadata.ActionHeaderText(model), true)
            {
                ColumnHeader = @"Actions",
                BindingMember = "ActionHeaderText",
                MemberPath = "ActionHeaderText",
                ViewModelAccessorDelegate = UIAutomationRepresentationGridMetadata.ColumnAccessors.Delegates.ActionHeaderText,
                ViewModelPropertyName = "ActionHeaderText",
                ColumnIndex = 4,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate<string>,
                ColumnType = typeof(AutoColumn),
                CellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
                AutoCellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
            };

            public static readonly DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, string> AlertHeaderText = new("AlertHeaderText", model => UIAutomationRepresentationGridMetadata.AlertHeaderText(model), true)
            {
                ColumnHeader = @"Alerts",
                BindingMember = "AlertHeaderText",
                MemberPath = "AlertHeaderText",
                ViewModelAccessorDelegate = UIAutomationRepresentationGridMetadata.ColumnAccessors.Delegates.AlertHeaderText,
                ViewModelPropertyName = "AlertHeaderText",
                ColumnIndex = 5,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate<string>,
                ColumnType = typeof(AutoColumn),
                CellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
                AutoCellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
            };

            /// <summary>
            /// ButtonActionText uses both enum helpers. EnumComparer orders rows by value text, so
            /// Delete comes before Enable whatever their numeric values. Aggregation gives a group
            /// row the shared button value, or null when the members differ.
            /// </summary>
            public static readonly DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, global::System.Nullable<MITEVEX.Models.EngineModels.Automations.AutomationActionButtonValue>> ButtonActionText = new("ButtonActionText", model => UIAutomationRepresentationGridMetadata.ButtonActionText(model), true)
            {
                ColumnHeader = @"Action",
                BindingMember = "ButtonActionText",
                MemberPath = "ButtonActionText",
                ViewModelAccessorDelegate = UIAutomationRepresentationGridMetadata.ColumnAccessors.Delegates.ButtonActionText,
                ViewModelPropertyName = "ButtonActionText",
                ColumnIndex = 6,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = true,
                EnumComparer = UIAutomationRepresentationGridMetadata.EnumComparers.Compare_SW_Models_EngineModels_Automations_AutomationActionButtonValue_,
                Aggregation = UIAutomationRepresentationGridMetadata.EnumAggregators.Aggregate_SW_Models_EngineModels_Automations_AutomationActionButtonValue_,
                ColumnType = typeof(AutoColumn),
                CellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
                AutoCellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
            };

            /// <summary>
            /// Menu sets ColumnType to ContextMenuColumn and, unlike the other visible columns,
            /// sets no CellWrapperFactory, only AutoCellWrapperFactory. AllowSortBy is true, but
            /// every row's value is 0, so sorting by this column leaves all rows tied.
            /// </summary>
            public static readonly DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, int> Menu = new("Menu", model => UIAutomationRepresentationGridMetadata.Menu(model), true)
            {
                ColumnHeader = @"",
                BindingMember = "Menu",
                MemberPath = "Menu",
                ViewModelAccessorDelegate = UIAutomationRepresentationGridMetadata.ColumnAccessors.Delegates.Menu,
                ViewModelPropertyName = "Menu",
                ColumnIndex = 7,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                ColumnType = typeof(ContextMenuColumn),
                AutoCellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
            };

            /// <summary>
            /// State is wired to the AutomationState comparer and aggregator, which give ordinal
            /// text order and a shared-or-null group value. It has no ColumnType, unlike the
            /// visible columns.
            /// </summary>
            public static readonly DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, global::System.Nullable<MITEVEX.Models.EngineModels.Automations.AutomationState>> State = new("State", model => UIAutomationRepresentationGridMetadata.State(model), true)
            {
                ColumnHeader = @"State",
                BindingMember = "State",
                MemberPath = "State",
                ViewModelAccessorDelegate = UIAutomationRepresentationGridMetadata.ColumnAccessors.Delegates.State,
                ViewModelPropertyName = "State",
                ColumnIndex = 8,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = false,
                Exportable = false,
                Aggregate = true,
                IsEnum = true,
                EnumComparer = UIAutomationRepresentationGridMetadata.EnumComparers.Compare_SW_Models_EngineModels_Automations_AutomationState_,
                Aggregation = UIAutomationRepresentationGridMetadata.EnumAggregators.Aggregate_SW_Models_EngineModels_Automations_AutomationState_,
                AutoCellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
            };

            public static readonly DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, string> Description = new("Description", model => UIAutomationRepresentationGridMetadata.Description(model), true)
            {
                ColumnHeader = @"Description",
                BindingMember = "Description",
                MemberPath = "Description",
                ViewModelAccessorDelegate = UIAutomationRepresentationGridMetadata.ColumnAccessors.Delegates.Description,
                ViewModelPropertyName = "Description",
                ColumnIndex = 9,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = false,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate<string>,
                AutoCellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
            };

            /// <summary>
            /// The Aggregation set here and the aggregator named in the accessor's attribute are
            /// the same AggregateConditionSubText. Changing one without the other would leave the
            /// two descriptions of the column disagreeing.
            /// </summary>
            public static readonly DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, string> ConditionSubText = new("ConditionSubText", model => UIAutomationRepresentationGridMetadata.ConditionSubText(model), true)
            {
                ColumnHeader = @"ConditionsSub",
                BindingMember = "ConditionSubText",
                MemberPath = "ConditionSubText",
                ViewModelAccessorDelegate = UIAutomationRepresentationGridMetadata.ColumnAccessors.Delegates.ConditionSubText,
                ViewModelPropertyName = "ConditionSubText",
                ColumnIndex = 10,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = false,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = UIAutomationRepresentationGridMetadata.AggregateConditionSubText,
                AutoCellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
            };

            /// <summary>
            /// AggregateConditionBaseCurrency returns null, not empty text, for a group without one
            /// currency. Anything reading this group value must expect null.
            /// </summary>
            public static readonly DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, string> ConditionBaseCurrency = new("ConditionBaseCurrency", model => UIAutomationRepresentationGridMetadata.ConditionBaseCurrency(model), true)
            {
                ColumnHeader = @"ConditionBaseCurrency",
                BindingMember = "ConditionBaseCurrency",
                MemberPath = "ConditionBaseCurrency",
                ViewModelAccessorDelegate = UIAutomationRepresentationGridMetadata.ColumnAccessors.Delegates.ConditionBaseCurrency,
                ViewModelPropertyName = "ConditionBaseCurrency",
                ColumnIndex = 11,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = false,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = UIAutomationRepresentationGridMetadata.AggregateConditionBaseCurrency,
                AutoCellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
            };

            /// <summary>
            /// OnlyTimeConditions and Enabled are the two bool? columns. This one aggregates
            /// through Aggregators.BoolAllTrueAggregator, and Enabled through
            /// AggregationHelpers.Aggregate&lt;bool?&gt;.
            /// </summary>
            public static readonly DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, global::System.Nullable<bool>> OnlyTimeConditions = new("OnlyTimeConditions", model => UIAutomationRepresentationGridMetadata.OnlyTimeConditions(model), true)
            {
                ColumnHeader = @"OnlyTimeConditions",
                BindingMember = "OnlyTimeConditions",
                MemberPath = "OnlyTimeConditions",
                ViewModelAccessorDelegate = UIAutomationRepresentationGridMetadata.ColumnAccessors.Delegates.OnlyTimeConditions,
                ViewModelPropertyName = "OnlyTimeConditions",
                ColumnIndex = 12,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = false,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = Aggregators.BoolAllTrueAggregator,
                AutoCellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
            };

            public static readonly DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, string> ActionSubText = new("ActionSubText", model => UIAutomationRepresentationGridMetadata.ActionSubText(model), true)
            {
                ColumnHeader = @"ActionsSub",
                BindingMember = "ActionSubText",
                MemberPath = "ActionSubText",
                ViewModelAccessorDelegate = UIAutomationRepresentationGridMetadata.ColumnAccessors.Delegates.ActionSubText,
                ViewModelPropertyName = "ActionSubText",
                ColumnIndex = 13,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = false,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate<string>,
                AutoCellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
            };

            public static readonly DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, string> ActionsInstrumentMainText = new("ActionsInstrumentMainText", model => UIAutomationRepresentationGridMetadata.ActionsInstrumentMainText(model), true)
            {
                ColumnHeader = @"ActionsInstrumentMainText",
                BindingMember = "ActionsInstrumentMainText",
                MemberPath = "ActionsInstrumentMainText",
                ViewModelAccessorDelegate = UIAutomationRepresentationGridMetadata.ColumnAccessors.Delegates.ActionsInstrumentMainText,
                ViewModelPropertyName = "ActionsInstrumentMainText",
                ColumnIndex = 14,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = false,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate<string>,
                AutoCellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
            };

            public static readonly DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, string> ActionsInstrumentSubText = new("ActionsInstrumentSubText", model => UIAutomationRepresentationGridMetadata.ActionsInstrumentSubText(model), true)
            {
                ColumnHeader = @"ActionsInstrumentSubText",
                BindingMember = "ActionsInstrumentSubText",
                MemberPath = "ActionsInstrumentSubText",
                ViewModelAccessorDelegate = UIAutomationRepresentationGridMetadata.ColumnAccessors.Delegates.ActionsInstrumentSubText,
                ViewModelPropertyName = "ActionsInstrumentSubText",
                ColumnIndex = 15,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = false,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate<string>,
                AutoCellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
            };

            /// <summary>
            /// BuySell is the third enum column. For rows holding Buy and Sell, the comparer
            /// returns a negative number, so Buy sorts first, and the aggregator returns null for
            /// the mixed group.
            /// </summary>
            public static readonly DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, global::System.Nullable<MITEVEX.Models.EngineModels.BuySell>> BuySell = new("BuySell", model => UIAutomationRepresentationGridMetadata.BuySell(model), true)
            {
                ColumnHeader = @"BuySell",
                BindingMember = "BuySell",
                MemberPath = "BuySell",
                ViewModelAccessorDelegate = UIAutomationRepresentationGridMetadata.ColumnAccessors.Delegates.BuySell,
                ViewModelPropertyName = "BuySell",
                ColumnIndex = 16,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = false,
                Exportable = false,
                Aggregate = true,
                IsEnum = true,
                EnumComparer = UIAutomationRepresentationGridMetadata.EnumComparers.Compare_SW_Models_EngineModels_BuySell_,
                Aggregation = UIAutomationRepresentationGridMetadata.EnumAggregators.Aggregate_SW_Models_EngineModels_BuySell_,
                AutoCellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
            };

            public static readonly DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, string> AlertSubText = new("AlertSubText", model => UIAutomationRepresentationGridMetadata.AlertSubText(model), true)
            {
                ColumnHeader = @"AlertsSub",
                BindingMember = "AlertSubText",
                MemberPath = "AlertSubText",
                ViewModelAccessorDelegate = UIAutomationRepresentationGridMetadata.ColumnAccessors.Delegates.AlertSubText,
                ViewModelPropertyName = "AlertSubText",
                ColumnIndex = 17,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = false,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate<string>,
                AutoCellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
            };

            /// <summary>
            /// The date columns at indexes 18 to 21 share one setup: Aggregate false with no
            /// Aggregation function, like SparkLineValues, while AllowSortBy stays true.
            /// </summary>
            public static readonly DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, global::System.Nullable<global::System.DateTime>> CreateionDateUtc = new("CreateionDateUtc", model => UIAutomationRepresentationGridMetadata.CreateionDateUtc(model), true)
            {
                ColumnHeader = @"CreateionDateUtc",
                BindingMember = "CreateionDateUtc",
                MemberPath = "CreateionDateUtc",
                ViewModelAccessorDelegate = UIAutomationRepresentationGridMetadata.ColumnAccessors.Delegates.CreateionDateUtc,
                ViewModelPropertyName = "CreateionDateUtc",
                ColumnIndex = 18,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = false,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                AutoCellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
            };

            public static readonly DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, global::System.Nullable<global::System.DateTime>> FirstStartTimeUtc = new("FirstStartTimeUtc", model => UIAutomationRepresentationGridMetadata.FirstStartTimeUtc(model), true)
            {
                ColumnHeader = @"FirstStartTimeUtc",
                BindingMember = "FirstStartTimeUtc",
                MemberPath = "FirstStartTimeUtc",
                ViewModelAccessorDelegate = UIAutomationRepresentationGridMetadata.ColumnAccessors.Delegates.FirstStartTimeUtc,
                ViewModelPropertyName = "FirstStartTimeUtc",
                ColumnIndex = 19,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = false,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                AutoCellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
            };

            public static readonly DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, global::System.Nullable<global::System.DateTime>> LastExecutionUtc = new("LastExecutionUtc", model => UIAutomationRepresentationGridMetadata.LastExecutionUtc(model), true)
            {
                ColumnHeader = @"LastExecutionUtc",
                BindingMember = "LastExecutionUtc",
                MemberPath = "LastExecutionUtc",
                ViewModelAccessorDelegate = UIAutomationRepresentationGridMetadata.ColumnAccessors.Delegates.LastExecutionUtc,
                ViewModelPropertyName = "LastExecutionUtc",
                ColumnIndex = 20,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = false,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                AutoCellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
            };

            public static readonly DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, global::System.Nullable<global::System.DateTime>> ExpireyDateUtc = new("ExpireyDateUtc", model => UIAutomationRepresentationGridMetadata.ExpireyDateUtc(model), true)
            {
                ColumnHeader = @"ExpireyDateUtc",
                BindingMember = "ExpireyDateUtc",
                MemberPath = "ExpireyDateUtc",
                ViewModelAccessorDelegate = UIAutomationRepresentationGridMetadata.ColumnAccessors.Delegates.ExpireyDateUtc,
                ViewModelPropertyName = "ExpireyDateUtc",
                ColumnIndex = 21,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = false,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                AutoCellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
            };

            /// <summary>
            /// Enabled is the last column, index 22, and the last entry in both All and Sortable.
            /// Its DTO accessor never returns null, so its DTO values are only true or false.
            /// </summary>
            public static readonly DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid, global::System.Nullable<bool>> Enabled = new("Enabled", model => UIAutomationRepresentationGridMetadata.Enabled(model), true)
            {
                ColumnHeader = @"Enabled",
                BindingMember = "Enabled",
                MemberPath = "Enabled",
                ViewModelAccessorDelegate = UIAutomationRepresentationGridMetadata.ColumnAccessors.Delegates.Enabled,
                ViewModelPropertyName = "Enabled",
                ColumnIndex = 22,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = false,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate<bool?>,
                AutoCellWrapperFactory = new Func<object?, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIAutomationRepresentationAutoCellViewModel.Create),
            };

            /// <summary>
            /// Static fields initialise in the order they are written, so this list and the ones
            /// below must stay after every column field they name. Moved above them, the arrays
            /// would hold nulls. Here the entries also follow ColumnIndex order, 0 to 22; keep the
            /// two in step when adding or moving a column.
            /// </summary>
            public static readonly global::System.Collections.Generic.IReadOnlyList<DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid>> All = new DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid>[] { AutomationId, Name, ConditionHeaderText, SparkLineValues, ActionHeaderText, AlertHeaderText, ButtonActionText, Menu, State, Description, ConditionSubText, ConditionBaseCurrency, OnlyTimeConditions, ActionSubText, ActionsInstrumentMainText, ActionsInstrumentSubText, BuySell, AlertSubText, CreateionDateUtc, FirstStartTimeUtc, LastExecutionUtc, ExpireyDateUtc, Enabled };
            /// <summary>
            /// This list matches the columns whose attribute leaves VisibleByDefault at its
            /// default. Every column marked VisibleByDefault = false is left out.
            /// </summary>
            public static readonly global::System.Collections.Generic.IReadOnlyList<DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid>> Visible = new DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid>[] { Name, ConditionHeaderText, SparkLineValues, ActionHeaderText, AlertHeaderText, ButtonActionText, Menu };
            /// <summary>
            /// No column sets Exportable, so this list is empty.
            /// </summary>
            public static readonly global::System.Collections.Generic.IReadOnlyList<DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid>> Exportable = new DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid>[] { };
            /// <summary>
            /// ButtonActionText is the only column with AllowGroupBy set, so it is the only
            /// grouping choice.
            /// </summary>
            public static readonly global::System.Collections.Generic.IReadOnlyList<DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid>> Groupable = new DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid>[] { ButtonActionText };
            /// <summary>
            /// This holds every column except the AutomationId key, which has AllowSortBy false.
            /// </summary>
            public static readonly global::System.Collections.Generic.IReadOnlyList<DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid>> Sortable = new DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid>[] { Name, ConditionHeaderText, SparkLineValues, ActionHeaderText, AlertHeaderText, ButtonActionText, Menu, State, Description, ConditionSubText, ConditionBaseCurrency, OnlyTimeConditions, ActionSubText, ActionsInstrumentMainText, ActionsInstrumentSubText, BuySell, AlertSubText, CreateionDateUtc, FirstStartTimeUtc, LastExecutionUtc, ExpireyDateUtc, Enabled };
            /// <summary>
            /// Key is a property, so it can reference AutomationId from anywhere in this class
            /// without depending on initialisation order.
            /// </summary>
            public static DisplayColumn<MITEVEX.ViewModels.Models.UIAutomationRepresentation, global::System.Guid> Key => AutomationId;
        }

        /// <summary>
        /// These accessors read values from the row view model, where the column lambdas read from
        /// the DTO. Each field here is the same delegate instance as its twin in Delegates.
        /// </summary>
        public static class ColumnAccessors
        {
            /// <summary>
            /// Each field here copies its reference from Delegates when ColumnAccessors is first
            /// initialised. Delegates is a separate nested type whose static fields are initialised
            /// before their first read, so these copies never pick up null, wherever the two
            /// classes sit in the source.
            /// </summary>
            public static readonly Func<UIAutomationRepresentationViewModel, global::System.Guid> AutomationId = Delegates.AutomationId;
            public static readonly Func<UIAutomationRepresentationViewModel, string> Name = Delegates.Name;
            public static readonly Func<UIAutomationRepresentationViewModel, string> ConditionHeaderText = Delegates.ConditionHeaderText;
            public static readonly Func<UIAutomationRepresentationViewModel, global::System.Collections.Generic.IEnumerable<global::System.ValueTuple<global::System.DateTime, decimal>>> SparkLineValues = Delegates.SparkLineValues;
            public static readonly Func<UIAutomationRepresentationViewModel, string> ActionHeaderText = Delegates.ActionHeaderText;
            public static readonly Func<UIAutomationRepresentationViewModel, string> AlertHeaderText = Delegates.AlertHeaderText;
            public static readonly Func<UIAutomationRepresentationViewModel, global::System.Nullable<MITEVEX.Models.EngineModels.Automations.AutomationActionButtonValue>> ButtonActionText = Delegates.ButtonActionText;
            public static readonly Func<UIAutomationRepresentationViewModel, int> Menu = Delegates.Menu;
            public static readonly Func<UIAutomationRepresentationViewModel, global::System.Nullable<MITEVEX.Models.EngineModels.Automations.AutomationState>> State = Delegates.State;
            public static readonly Func<UIAutomationRepresentationViewModel, string> Description = Delegates.Description;
            public static readonly Func<UIAutomationRepresentationViewModel, string> ConditionSubText = Delegates.ConditionSubText;
            public static readonly Func<UIAutomationRepresentationViewModel, string> ConditionBaseCurrency = Delegates.ConditionBaseCurrency;
            public static readonly Func<UIAutomationRepresentationViewModel, global::System.Nullable<bool>> OnlyTimeConditions = Delegates.OnlyTimeConditions;
            public static readonly Func<UIAutomationRepresentationViewModel, string> ActionSubText = Delegates.ActionSubText;
            public static readonly Func<UIAutomationRepresentationViewModel, string> ActionsInstrumentMainText = Delegates.ActionsInstrumentMainText;
            public static readonly Func<UIAutomationRepresentationViewModel, string> ActionsInstrumentSubText = Delegates.ActionsInstrumentSubText;
            public static readonly Func<UIAutomationRepresentationViewModel, global::System.Nullable<MITEVEX.Models.EngineModels.BuySell>> BuySell = Delegates.BuySell;
            public static readonly Func<UIAutomationRepresentationViewModel, string> AlertSubText = Delegates.AlertSubText;
            public static readonly Func<UIAutomationRepresentationViewModel, global::System.Nullable<global::System.DateTime>> CreateionDateUtc = Delegates.CreateionDateUtc;
            public static readonly Func<UIAutomationRepresentationViewModel, global::System.Nullable<global::System.DateTime>> FirstStartTimeUtc = Delegates.FirstStartTimeUtc;
            public static readonly Func<UIAutomationRepresentationViewModel, global::System.Nullable<global::System.DateTime>> LastExecutionUtc = Delegates.LastExecutionUtc;
            public static readonly Func<UIAutomationRepresentationViewModel, global::System.Nullable<global::System.DateTime>> ExpireyDateUtc = Delegates.ExpireyDateUtc;
            public static readonly Func<UIAutomationRepresentationViewModel, global::System.Nullable<bool>> Enabled = Delegates.Enabled;

            /// <summary>
            /// These lambdas read view model properties directly and add no null fallback. A string
            /// column can therefore return null here even though its DTO accessor returns empty
            /// text.
            /// </summary>
            public static class Delegates
            {
                /// <summary>
                /// This reads the row view model's AutomationId, the counterpart of the DTO key
                /// that CreateGrid's key selector reads.
                /// </summary>
                public static readonly Func<UIAutomationRepresentationViewModel, global::System.Guid> AutomationId = (UIAutomationRepresentationViewModel vm) => vm.AutomationId;
                public static readonly Func<UIAutomationRepresentationViewModel, string> Name = (UIAutomationRepresentationViewModel vm) => vm.Name;
                public static readonly Func<UIAutomationRepresentationViewModel, string> ConditionHeaderText = (UIAutomationRepresentationViewModel vm) => vm.ConditionHeaderText;
                public static readonly Func<UIAutomationRepresentationViewModel, global::System.Collections.Generic.IEnumerable<global::System.ValueTuple<global::System.DateTime, decimal>>> SparkLineValues = (UIAutomationRepresentationViewModel vm) => vm.SparkLineValues;
                public static readonly Func<UIAutomationRepresentationViewModel, string> ActionHeaderText = (UIAutomationRepresentationViewModel vm) => vm.ActionHeaderText;
                public static readonly Func<UIAutomationRepresentationViewModel, string> AlertHeaderText = (UIAutomationRepresentationViewModel vm) => vm.AlertHeaderText;
                public static readonly Func<UIAutomationRepresentationViewModel, global::System.Nullable<MITEVEX.Models.EngineModels.Automations.AutomationActionButtonValue>> ButtonActionText = (UIAutomationRepresentationViewModel vm) => vm.ButtonActionText;
                public static readonly Func<UIAutomationRepresentationViewModel, int> Menu = (UIAutomationRepresentationViewModel vm) => vm.Menu;
                public static readonly Func<UIAutomationRepresentationViewModel, global::System.Nullable<MITEVEX.Models.EngineModels.Automations.AutomationState>> State = (UIAutomationRepresentationViewModel vm) => vm.State;
                public static readonly Func<UIAutomationRepresentationViewModel, string> Description = (UIAutomationRepresentationViewModel vm) => vm.Description;
                public static readonly Func<UIAutomationRepresentationViewModel, string> ConditionSubText = (UIAutomationRepresentationViewModel vm) => vm.ConditionSubText;
                public static readonly Func<UIAutomationRepresentationViewModel, string> ConditionBaseCurrency = (UIAutomationRepresentationViewModel vm) => vm.ConditionBaseCurrency;
                public static readonly Func<UIAutomationRepresentationViewModel, global::System.Nullable<bool>> OnlyTimeConditions = (UIAutomationRepresentationViewModel vm) => vm.OnlyTimeConditions;
                public static readonly Func<UIAutomationRepresentationViewModel, string> ActionSubText = (UIAutomationRepresentationViewModel vm) => vm.ActionSubText;
                public static readonly Func<UIAutomationRepresentationViewModel, string> ActionsInstrumentMainText = (UIAutomationRepresentationViewModel vm) => vm.ActionsInstrumentMainText;
                public static readonly Func<UIAutomationRepresentationViewModel, string> ActionsInstrumentSubText = (UIAutomationRepresentationViewModel vm) => vm.ActionsInstrumentSubText;
                public static readonly Func<UIAutomationRepresentationViewModel, global::System.Nullable<MITEVEX.Models.EngineModels.BuySell>> BuySell = (UIAutomationRepresentationViewModel vm) => vm.BuySell;
                public static readonly Func<UIAutomationRepresentationViewModel, string> AlertSubText = (UIAutomationRepresentationViewModel vm) => vm.AlertSubText;
                public static readonly Func<UIAutomationRepresentationViewModel, global::System.Nullable<global::System.DateTime>> CreateionDateUtc = (UIAutomationRepresentationViewModel vm) => vm.CreateionDateUtc;
                public static readonly Func<UIAutomationRepresentationViewModel, global::System.Nullable<global::System.DateTime>> FirstStartTimeUtc = (UIAutomationRepresentationViewModel vm) => vm.FirstStartTimeUtc;
                public static readonly Func<UIAutomationRepresentationViewModel, global::System.Nullable<global::System.DateTime>> LastExecutionUtc = (UIAutomationRepresentationViewModel vm) => vm.LastExecutionUtc;
                public static readonly Func<UIAutomationRepresentationViewModel, global::System.Nullable<global::System.DateTime>> ExpireyDateUtc = (UIAutomationRepresentationViewModel vm) => vm.ExpireyDateUtc;
                /// <summary>
                /// This returns whatever the view model's Enabled holds. The rule that a null State
                /// counts as enabled lives only in the outer Enabled accessor that reads the DTO.
                /// </summary>
                public static readonly Func<UIAutomationRepresentationViewModel, global::System.Nullable<bool>> Enabled = (UIAutomationRepresentationViewModel vm) => vm.Enabled;
            }
        }

        /// <summary>
        /// Enum columns sort by the text of each value, not by its numeric value, so reordering or
        /// renumbering an enum does not change how the grid sorts it.
        /// </summary>
        private static class EnumComparers
        {
            /// <summary>
            /// Maps each named AutomationActionButtonValue to its member name as text. That text is
            /// what the comparer passes to string.CompareOrdinal.
            /// </summary>
            private static string GetEnumText_SW_Models_EngineModels_Automations_AutomationActionButtonValue(MITEVEX.Models.EngineModels.Automations.AutomationActionButtonValue value)
            {
                // A value not named in the switch falls back to ToString. For an undefined numeric
                // value that is its digits, which sort ordinally before any of the named texts.
                return value switch
                {
                    MITEVEX.Models.EngineModels.Automations.AutomationActionButtonValue.Delete => "Delete",
                    MITEVEX.Models.EngineModels.Automations.AutomationActionButtonValue.Disable => "Disable",
                    MITEVEX.Models.EngineModels.Automations.AutomationActionButtonValue.Enable => "Enable",
                    MITEVEX.Models.EngineModels.Automations.AutomationActionButtonValue.Error => "Error",
                    MITEVEX.Models.EngineModels.Automations.AutomationActionButtonValue.LoadAccounts => "LoadAccounts",
                    MITEVEX.Models.EngineModels.Automations.AutomationActionButtonValue.Loading => "Loading",
                    MITEVEX.Models.EngineModels.Automations.AutomationActionButtonValue.None => "None",
                    MITEVEX.Models.EngineModels.Automations.AutomationActionButtonValue.Resume => "Resume",
                    MITEVEX.Models.EngineModels.Automations.AutomationActionButtonValue.RunActions => "RunActions",
                    _ => value.ToString() ?? string.Empty,
                };
            }

            /// <summary>
            /// Uses the same mapping for AutomationState. In ordinal order, "Completed" comes
            /// before "ConditionsInitializedButNotMonitoring" because 'm' (109) is less than 'n'
            /// (110) at the third character. After the shared "Conditions", 'I' (73) is less than
            /// 'N' (78), so ConditionsInitializedButNotMonitoring sorts before
            /// ConditionsNotInitialized.
            /// </summary>
            private static string GetEnumText_SW_Models_EngineModels_Automations_AutomationState(MITEVEX.Models.EngineModels.Automations.AutomationState value)
            {
                return value switch
                {
                    MITEVEX.Models.EngineModels.Automations.AutomationState.ActionsNotReady => "ActionsNotReady",
                    MITEVEX.Models.EngineModels.Automations.AutomationState.Completed => "Completed",
                    MITEVEX.Models.EngineModels.Automations.AutomationState.ConditionsInitializedButNotMonitoring => "ConditionsInitializedButNotMonitoring",
                    MITEVEX.Models.EngineModels.Automations.AutomationState.ConditionsNotInitialized => "ConditionsNotInitialized",
                    MITEVEX.Models.EngineModels.Automations.AutomationState.Disabled => "Disabled",
                    MITEVEX.Models.EngineModels.Automations.AutomationState.Expired => "Expired",
                    MITEVEX.Models.EngineModels.Automations.AutomationState.ForcedComplete => "ForcedComplete",
                    MITEVEX.Models.EngineModels.Automations.AutomationState.Monitoring => "Monitoring",
                    MITEVEX.Models.EngineModels.Automations.AutomationState.NoConditions => "NoConditions",
                    MITEVEX.Models.EngineModels.Automations.AutomationState.Unknown => "Unknown",
                    MITEVEX.Models.EngineModels.Automations.AutomationState.WaitingForRepetitionTimeToLapse => "WaitingForRepetitionTimeToLapse",
                    _ => value.ToString() ?? string.Empty,
                };
            }

            /// <summary>
            /// BuySell has three named members, and in ordinal order they sort Buy, None, Sell.
            /// </summary>
            private static string GetEnumText_SW_Models_EngineModels_BuySell(MITEVEX.Models.EngineModels.BuySell value)
            {
                return value switch
                {
                    MITEVEX.Models.EngineModels.BuySell.Buy => "Buy",
                    MITEVEX.Models.EngineModels.BuySell.None => "None",
                    MITEVEX.Models.EngineModels.BuySell.Sell => "Sell",
                    _ => value.ToString() ?? string.Empty,
                };
            }

            /// <summary>
            /// For example, sorting [Resume, null, Delete] with this comparer gives null, Delete,
            /// Resume: null first by the rule below, then "Delete" before "Resume" because 'D' (68)
            /// is less than 'R' (82).
            /// </summary>
            public static int Compare_SW_Models_EngineModels_Automations_AutomationActionButtonValue_(global::System.Nullable<MITEVEX.Models.EngineModels.Automations.AutomationActionButtonValue> left, global::System.Nullable<MITEVEX.Models.EngineModels.Automations.AutomationActionButtonValue> right)
            {
                // A null sorts before every value, and two nulls compare equal. The same rule
                // holds in the comparers below.
                if (!left.HasValue)
                {
                    return right.HasValue ? -1 : 0;
                }
                // This is reached only when left has a value, so a null right sorts before it and
                // the result is positive.
                if (!right.HasValue)
                {
                    return 1;
                }

                // The comparison is ordinal, character code by character code. For example,
                // "Delete" sorts before "Disable" ('e' < 'i'), and "LoadAccounts" before "Loading"
                // ('A' = 65 < 'i' = 105).
                return string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_Automations_AutomationActionButtonValue(left.Value), GetEnumText_SW_Models_EngineModels_Automations_AutomationActionButtonValue(right.Value));
            }

            /// <summary>
            /// For example, Disabled against Expired compares "Disabled" with "Expired". 'D' (68)
            /// is less than 'E' (69), so the result is negative and Disabled sorts first.
            /// </summary>
            public static int Compare_SW_Models_EngineModels_Automations_AutomationState_(global::System.Nullable<MITEVEX.Models.EngineModels.Automations.AutomationState> left, global::System.Nullable<MITEVEX.Models.EngineModels.Automations.AutomationState> right)
            {
                if (!left.HasValue)
                {
                    return right.HasValue ? -1 : 0;
                }
                if (!right.HasValue)
                {
                    return 1;
                }

                // Only the sign of this result carries meaning. The null branches return exactly
                // -1, 0 or 1, but for two values the magnitude is whatever CompareOrdinal returns.
                return string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_Automations_AutomationState(left.Value), GetEnumText_SW_Models_EngineModels_Automations_AutomationState(right.Value));
            }

            public static int Compare_SW_Models_EngineModels_BuySell_(global::System.Nullable<MITEVEX.Models.EngineModels.BuySell> left, global::System.Nullable<MITEVEX.Models.EngineModels.BuySell> right)
            {
                if (!left.HasValue)
                {
                    return right.HasValue ? -1 : 0;
                }
                if (!right.HasValue)
                {
                    return 1;
                }

                // For example, Buy against Sell compares "Buy" with "Sell". 'B' (66) is less than
                // 'S' (83), so Buy comes first, and "None" falls between them.
                return string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_BuySell(left.Value), GetEnumText_SW_Models_EngineModels_BuySell(right.Value));
            }
        }

        /// <summary>
        /// Each aggregator returns the group's shared value, or null when the group is empty or its
        /// members differ. For example, [Buy, Buy] gives Buy, and [Buy, Sell] gives null.
        /// </summary>
        private static class EnumAggregators
        {
            /// <summary>
            /// The result cannot distinguish an empty group, a group whose members differ and a
            /// group whose members are all null, because each of these returns null.
            /// </summary>
            public static global::System.Nullable<MITEVEX.Models.EngineModels.Automations.AutomationActionButtonValue> Aggregate_SW_Models_EngineModels_Automations_AutomationActionButtonValue_(IEnumerable<global::System.Nullable<MITEVEX.Models.EngineModels.Automations.AutomationActionButtonValue>> values)
            {
                // A single pass with an explicit enumerator stops at the first mismatch and never
                // enumerates the sequence twice.
                using var enumerator = values.GetEnumerator();
                // The default of a nullable enum is null, so an empty group yields null without
                // reading anything further.
                if (!enumerator.MoveNext()) return default;

                // The first value, null or not, becomes the reference that every later value must
                // equal.
                var first = enumerator.Current;
                while (enumerator.MoveNext())
                {
                    // Null is compared like any other value, so [Buy, null] differs and yields
                    // null, while [null, null] yields null as the shared value.
                    if (!EqualityComparer<MITEVEX.Models.EngineModels.Automations.AutomationActionButtonValue?>.Default.Equals(first, enumerator.Current))
                    {
                        // For example, [Enable, Enable, Disable] finds the second value equal,
                        // meets Disable third and returns null at once, reading no further
                        // members.
                        return default;
                    }
                }

                // Reaching this point means every member equalled the first, so a single-member
                // group returns that member.
                return first;
            }

            /// <summary>
            /// Applies the same shared-value rule to AutomationState: [Monitoring, Monitoring]
            /// gives Monitoring, and [Monitoring, Disabled] gives null.
            /// </summary>
            public static global::System.Nullable<MITEVEX.Models.EngineModels.Automations.AutomationState> Aggregate_SW_Models_EngineModels_Automations_AutomationState_(IEnumerable<global::System.Nullable<MITEVEX.Models.EngineModels.Automations.AutomationState>> values)
            {
                // The using declaration disposes the enumerator on every return path, including
                // the early returns for an empty group or a mismatch.
                using var enumerator = values.GetEnumerator();
                if (!enumerator.MoveNext()) return default;

                var first = enumerator.Current;
                while (enumerator.MoveNext())
                {
                    if (!EqualityComparer<MITEVEX.Models.EngineModels.Automations.AutomationState?>.Default.Equals(first, enumerator.Current))
                    {
                        return default;
                    }
                }

                return first;
            }

            /// <summary>
            /// Applies the same rule to BuySell: [None, None] gives None, which is a real value and
            /// differs from the null returned for a mixed group.
            /// </summary>
            public static global::System.Nullable<MITEVEX.Models.EngineModels.BuySell> Aggregate_SW_Models_EngineModels_BuySell_(IEnumerable<global::System.Nullable<MITEVEX.Models.EngineModels.BuySell>> values)
            {
                using var enumerator = values.GetEnumerator();
                if (!enumerator.MoveNext()) return default;

                var first = enumerator.Current;
                while (enumerator.MoveNext())
                {
                    if (!EqualityComparer<MITEVEX.Models.EngineModels.BuySell?>.Default.Equals(first, enumerator.Current))
                    {
                        return default;
                    }
                }

                return first;
            }
        }
    }
}
