/*
 * Describes how BillingDeposit records appear in a virtualized data grid, and builds the grids and
 * view models that show them. Private static accessor methods pull each cell value from a deposit.
 * The Columns class wraps each accessor in a DisplayColumn with its header, index, sort, group and
 * aggregation settings, and ColumnAccessors reads the same values back from a row view model.
 * Every column shares one sentiment rule: a row whose Description is exactly "Pending Deposit" is
 * marked Negative. The factories chain together: CreateDataGrid builds a DataGridViewModel whose
 * GridFactory calls CreateGrid, which takes its row options from CreateDefaultRowCollectionOptions
 * and its rows from CreateRowViewModel.
 */
namespace MITEVEX.ViewModels.ViewModels.Billing;

using MITEVEX.WebService.Models;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using static VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes;
using VirtualGrid.Avalonia.Utils;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Common;
using VirtualGrid.Avalonia.ViewModels;
using MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
using MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;
using global::System.Reactive.Concurrency;
using global::System.Windows.Input;
using global::System.Collections.Generic;
using DynamicData;
using ReactiveUI;

/// <summary>
/// The VirtualGridMetadata attribute ties this class to BillingDeposit. The headers and flags set
/// in the GridColumn attributes on the private accessors below agree with the matching
/// DisplayColumn entries in Columns, so a change to one column should be made in both places.
/// </summary>
[VirtualGridMetadata(typeof(BillingDeposit), GenerateViewModel = true)]
public class BillingDepositGridMetadata
{
    /// <summary>
    /// A row projection where the deposit is still pending payment will be displayed in a different
    /// way to other rows that have reconciled payments
    /// </summary>
    public static Sentiment PendingPaymentSentiment(RowPresentation<BillingDeposit, Guid> rowProjection, Guid value)
    {
        // Each overload takes the cell value typed as its column's value type, so every
        // DisplayColumn's SentimentCalculator lambda binds to one of them by overload resolution.
        // The value itself is ignored and only the row decides the result. This overload serves
        // the Guid key column.
        return PendingDepositSentiment(rowProjection.Row);
    }

    public static Sentiment PendingPaymentSentiment(RowPresentation<BillingDeposit, Guid> rowProjection, string value)
    {
        // Used by the text columns (Transaction Id, Payment Currency, Description, Loaded By); as
        // with every overload, the cell text has no effect on the result.
        return PendingDepositSentiment(rowProjection.Row);
    }

    public static Sentiment PendingPaymentSentiment(RowPresentation<BillingDeposit, Guid> rowProjection, int value)
    {
        // Used by the Billing Account ID column, whose int value is ignored.
        return PendingDepositSentiment(rowProjection.Row);
    }

    public static Sentiment PendingPaymentSentiment(RowPresentation<BillingDeposit, Guid> rowProjection, DateTime value)
    {
        // Used by the Deposit Time column.
        return PendingDepositSentiment(rowProjection.Row);
    }

    public static Sentiment PendingPaymentSentiment(RowPresentation<BillingDeposit, Guid> rowProjection, CurrencyValue value)
    {
        // Used by both CurrencyValue columns, Credits Added and Payment Amount.
        return PendingDepositSentiment(rowProjection.Row);
    }

    /// <summary>
    /// Holds the one rule behind all the overloads, so a row gets the same sentiment in every
    /// column. A null row yields Neutral, because the null-conditional access turns the test into
    /// null == "Pending Deposit", which is false.
    /// </summary>
    private static Sentiment PendingDepositSentiment(BillingDeposit? row)
    {
        // This is an exact, case-sensitive ordinal match. A Description of "Pending Deposit" gives
        // Negative, while "pending deposit", "Pending Deposit " with a trailing space, or null all
        // fall through to Neutral.
        if (row?.Description == "Pending Deposit")
        {
            // Because all nine columns route through this method, Negative applies to every cell
            // of the matching row.
            return Sentiment.Negative;
        }

        return Sentiment.Neutral;
    }


    #region Data grid column members

    /// <summary>
    /// Gets the key from a BillingDeposit
    /// </summary>
    [GridColumn("Guid", VisibleByDefault = false, CanBeShown = false, AllowSort = false, AllowGroup = false,
        SentimentCalculatorType = typeof(BillingDepositGridMetadata), SentimentCalculatorMethodName = nameof(PendingPaymentSentiment)), KeyColumn]
    private static Guid Guid(BillingDeposit billingDeposit) => billingDeposit.Guid;

    /// <summary>
    /// Gets the transaction id column from a BillingDeposit
    /// </summary>
    [GridColumn("Transaction Id", AllowSort = true, AllowGroup = true, ColumnType = typeof(TextColumn),
        SentimentCalculatorType = typeof(BillingDepositGridMetadata), SentimentCalculatorMethodName = nameof(PendingPaymentSentiment))]
    private static string TransactionId(BillingDeposit billingDeposit) => billingDeposit.TransactionIdOrBankAccountNum;

    /// <summary>
    /// Gets the deposit time column from a BillingDeposit
    /// </summary>
    [GridColumn("Deposit Time", AllowSort = true, AllowGroup = true, ColumnType = typeof(DateTimeColumn),
        SentimentCalculatorType = typeof(BillingDepositGridMetadata), SentimentCalculatorMethodName = nameof(PendingPaymentSentiment))]
    private static DateTime DepositTime(BillingDeposit billingDeposit) => billingDeposit.DepositsTime;

    /// <summary>
    /// Gets the billing account id column from a BillingDeposit
    /// </summary>
    [GridColumn("Billing Account ID", AllowSort = true, AllowGroup = true, ColumnType = typeof(TextColumn),
        SentimentCalculatorType = typeof(BillingDepositGridMetadata), SentimentCalculatorMethodName = nameof(PendingPaymentSentiment))]
    private static int BillingAccountId(BillingDeposit billingDeposit) => billingDeposit.BillingAccountId;

    /// <summary>
    /// Gets the credits added column from a BillingDeposit
    /// </summary>
    [GridCalculatedColumn("Credits Added", AllowSort = true, AllowGroup = true, Format = ColumnFormatting.CurrencyC2,
        SentimentCalculatorType = typeof(BillingDepositGridMetadata), SentimentCalculatorMethodName = nameof(PendingPaymentSentiment))]
    private static CurrencyValue CreditsAdded(BillingDeposit billingDeposit) => CurrencyValue.From("USD", (decimal)billingDeposit.CreditsAdded);

    /// <summary>
    /// Gets the payment currency column from a BillingDeposit
    /// </summary>
    [GridColumn("Payment Currency", VisibleByDefault = false, ColumnType = typeof(TextColumn),
        SentimentCalculatorType = typeof(BillingDepositGridMetadata), SentimentCalculatorMethodName = nameof(PendingPaymentSentiment))]
    private static string PaymentCurrency(BillingDeposit billingDeposit) => billingDeposit.PaymentCurrency;

    /// <summary>
    /// Gets the payment amount column from a BillingDeposit
    /// </summary>
    [GridCalculatedColumn("Payment Amount", AllowSort = true, AllowGroup = true, Format = ColumnFormatting.CurrencyC2,
        SentimentCalculatorType = typeof(BillingDepositGridMetadata), SentimentCalculatorMethodName = nameof(PendingPaymentSentiment))]
    private static CurrencyValue PaymentAmount(BillingDeposit billingDeposit) => CurrencyValue.From(billingDeposit.PaymentCurrency, billingDeposit.PaymentAmount);

    /// <summary>
    /// Gets the description column from a BillingDeposit
    /// </summary>
    [GridColumn("Description", AllowSort = true, AllowGroup = true, ColumnType = typeof(TextColumn),
        SentimentCalculatorType = typeof(BillingDepositGridMetadata), SentimentCalculatorMethodName = nameof(PendingPaymentSentiment))]
    private static string? Description(BillingDeposit billingDeposit) => billingDeposit.Description;

    /// <summary>
    /// Gets the loaded by column from a BillingDeposit
    /// </summary>
    [GridColumn("Loaded By", VisibleByDefault = false, ColumnType = typeof(TextColumn),
        SentimentCalculatorType = typeof(BillingDepositGridMetadata), SentimentCalculatorMethodName = nameof(PendingPaymentSentiment))]
    private static string? LoadedBy(BillingDeposit billingDeposit) => billingDeposit.LoadedBy;

    /// <summary>
    /// Creates default row-collection options for BillingDeposit.
    /// </summary>
    public static VirtualizingRowCollectionOptions<BillingDeposit, Guid, BillingDepositViewModel> CreateDefaultRowCollectionOptions(
        IScheduler? notificationScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<BillingDepositViewModel>? configureRow = null,
        int pageSize = 60,
        int maxTrackedPages = 3)
    {
        // Every argument is optional. With none given, the options hold pages of 60 rows and track
        // at most 3 pages. The notification scheduler falls back first to
        // DataGridDefaults.NotificationScheduler and, if that is null, to Scheduler.Immediate, so
        // it is never left null. The row factory ignores the projection it receives and builds a
        // fresh BillingDepositViewModel on each call, passing the same command and callback each
        // time. The DefaultRowCollectionOptions property calls this method on every read, so each
        // read returns a new options object.
        return new VirtualizingRowCollectionOptions<BillingDeposit, Guid, BillingDepositViewModel>
        {
            PageSize = pageSize,
            MaxTrackedPages = maxTrackedPages,
            NotificationScheduler = notificationScheduler ?? DataGridDefaults.NotificationScheduler ?? Scheduler.Immediate,
            RowViewModelFactory = projection => CreateRowViewModel(toggleGroupCommand, configureRow)
        };
    }

    /// <summary>
    /// Default row collection options for BillingDeposit.
    /// </summary>
    public static VirtualizingRowCollectionOptions<BillingDeposit, Guid, BillingDepositViewModel> DefaultRowCollectionOptions
        => CreateDefaultRowCollectionOptions();

    /// <summary>
    /// Creates a typed VirtualGrid instance with generated defaults.
    /// </summary>
    public static VirtualGrid<BillingDeposit, Guid, BillingDepositViewModel> CreateGrid(
        ISourceCache<BillingDeposit, Guid> sourceCache,
        VirtualizingRowCollectionOptions<BillingDeposit, Guid, BillingDepositViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<BillingDepositViewModel>? configureRow = null,
        Func<Guid, string>? keyStringSelector = null,
        IEqualityComparer<Guid>? keyComparer = null)
    {
        // Only the source cache is required; every other argument may be null.
        if (sourceCache == null) throw new ArgumentNullException(nameof(sourceCache));

        // When the caller gives no options, the default options already fold toggleGroupCommand
        // and configureRow into their row factory, so no wrapping is needed in that case.
        var effectiveOptions = options ?? CreateDefaultRowCollectionOptions(toggleGroupCommand: toggleGroupCommand, configureRow: configureRow);

        // If caller supplied options but also commands/configure, wrap factory to apply them
        if (options != null && (toggleGroupCommand != null || configureRow != null))
        {
            // The caller's factory is captured and a new options object is built around it, so the
            // caller's own options instance is left as it was.
            var originalFactory = options.RowViewModelFactory;
            // Copies the nine listed settings from the caller's options and replaces only
            // RowViewModelFactory.
            effectiveOptions = new VirtualizingRowCollectionOptions<BillingDeposit, Guid, BillingDepositViewModel>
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
                    // The caller's factory always runs first; the lines below only adjust the view
                    // model it returns.
                    var vm = originalFactory(projection);
                    // The group command is filled in only when the caller's factory left it null,
                    // so a command that factory set is kept rather than overwritten.
                    if (toggleGroupCommand != null && vm.ToggleGroupCommand == null) vm.ToggleGroupCommand = toggleGroupCommand;
                    // configureRow runs after the command is set, on every row view model created
                    // through these options.
                    configureRow?.Invoke(vm);
                    return vm;
                }
            };
        }

        // The key selector reads Guid straight from the deposit, matching the key column.
        // projectionScheduler, keyStringSelector and keyComparer are passed through as given, null
        // included.
        var grid = new VirtualGrid<BillingDeposit, Guid, BillingDepositViewModel>(
            sourceCache,
            item => item.Guid!, // KeySelector - returns the key column value
            projectionScheduler,
            effectiveOptions,
            keyStringSelector,
            keyComparer);
        // The grid always receives all nine columns in ColumnIndex order. Which of them are shown
        // by default is set by the DataGridViewModel overloads through Columns.Visible.
        grid.SetDisplayColumns(Columns.All);
        return grid;
    }

    /// <summary>
    /// Creates a fully configured DataGridViewModel.
    /// </summary>
    public static DataGridViewModel<BillingDeposit, Guid, BillingDepositViewModel> CreateDataGrid(
        ISourceCache<BillingDeposit, Guid> sourceCache,
        VirtualizingRowCollectionOptions<BillingDeposit, Guid, BillingDepositViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        Action<BillingDepositViewModel>? configureRow = null,
        Func<Guid, string>? keyStringSelector = null,
        IEqualityComparer<Guid>? keyComparer = null)
    {
        // Same null check as CreateGrid, made before any view model is built.
        if (sourceCache == null) throw new ArgumentNullException(nameof(sourceCache));

        // The parameterless overload wires GridFactory and the default column lists. This overload
        // adds the grid arguments, the configurator, the columns and the source.
        var viewModel = CreateDataGrid();
        // Replaces the factory wired by the parameterless overload. Values given to this overload
        // win over the ones the view model passes into the factory; for example, options ??
        // gridOptions means a caller's options object is used for every grid this view model
        // builds. RowConfigurator is read from the view model each time the factory runs, not when
        // the factory is assigned, so a configurator applied afterwards still reaches CreateGrid.
        viewModel.GridFactory = (cache, toggleCommand, gridOptions, gridProjectionScheduler, gridKeyStringSelector, gridKeyComparer) =>
            CreateGrid(cache, options ?? gridOptions, projectionScheduler ?? gridProjectionScheduler, toggleCommand,
                viewModel.RowConfigurator, keyStringSelector ?? gridKeyStringSelector, keyComparer ?? gridKeyComparer);
        viewModel.SetRowConfigurator(configureRow);

        // Apply columns after configuration
        viewModel.WithColumns([.. Columns.All], [.. Columns.Visible]);
        // Connect is the last step, after the factory, configurator and column lists are in place.
        viewModel.Connect(sourceCache);

        return viewModel;
    }

    /// <summary>
    /// Creates a DataGridViewModel with generated defaults (no source/configurator applied).
    /// Use this overload when you need default columns/factory wiring but want caller-controlled setup for source data, configurator and grid building. The caller is expected to call
    /// <see cref="SetRowConfigurator"/>, then Connect, etc
    /// </summary>
    public static DataGridViewModel<BillingDeposit, Guid, BillingDepositViewModel> CreateDataGrid()
    {
        // The spread syntax copies both default column lists into new collections, so the view
        // model does not hold the static lists themselves.
        var viewModel = new DataGridViewModel<BillingDeposit, Guid, BillingDepositViewModel>
        {
            DefaultAllColumns = [.. Columns.All],
            DefaultVisibleColumns = [.. Columns.Visible],
        };
        // The lambda captures viewModel itself and reads RowConfigurator whenever a grid is built,
        // so a configurator set after this method returns is still used.
        viewModel.GridFactory = (cache, toggleCommand, options, projectionScheduler, keyStringSelector, keyComparer) =>
            CreateGrid(cache, options, projectionScheduler, toggleCommand, viewModel.RowConfigurator, keyStringSelector, keyComparer);

        return viewModel;
    }

    /// <summary>
    /// Creates a fully configured DataGridViewModel (convenience overload using the default notification scheduler and the main thread as projection scheduler).
    /// </summary>
    public static DataGridViewModel<BillingDeposit, Guid, BillingDepositViewModel> CreateDataGrid(
        ISourceCache<BillingDeposit, Guid> sourceCache,
        Action<BillingDepositViewModel>? configureRow)
    {
        // Builds default options with the shared notification scheduler and with configureRow
        // already inside their row factory; pages stay at 60 rows and 3 tracked pages.
        var options = CreateDefaultRowCollectionOptions(notificationScheduler: DataGridDefaults.NotificationScheduler,
                    configureRow: configureRow);
        // RxApp.MainThreadScheduler is ReactiveUI's UI-thread scheduler. configureRow is passed
        // again here, so it is set as the view model's row configurator as well as inside the
        // options' factory.
        return CreateDataGrid(sourceCache, options, projectionScheduler: RxApp.MainThreadScheduler, configureRow);
    }

    /// <summary>
    /// Creates a row view model for BillingDeposit.
    /// </summary>
    public static BillingDepositViewModel CreateRowViewModel(
        ICommand? toggleGroupCommand = null,
        Action<BillingDepositViewModel>? configureRow = null)
    {
        // The command is set in the initializer, before configureRow runs, so the callback sees it
        // and may replace it.
        var vm = new BillingDepositViewModel
        {
            ToggleGroupCommand = toggleGroupCommand
        };
        // A null configureRow leaves the view model as created.
        configureRow?.Invoke(vm);
        return vm;
    }

    /// <summary>
    /// Provides all reachable columns.
    /// </summary>
    public static class Columns
    {
        /// <summary>
        /// Each DisplayColumn pairs a column name with its accessor from the outer class, and
        /// ColumnIndex follows the order of the All list, 0 to 8. The key column cannot be shown:
        /// CanBeShown is false and it is not in Visible. It also allows neither sorting nor
        /// grouping.
        /// </summary>
        public static readonly DisplayColumn<BillingDeposit, Guid, Guid> Guid = new(
                "Guid",
                model => BillingDepositGridMetadata.Guid(model),
                true)
            {
                ColumnHeader = "Guid",
                BindingMember = "Guid",
                MemberPath = "Guid",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.Guid,
                ViewModelPropertyName = "Guid",
                ColumnIndex = 0,
                Aggregate = false,
                IsEnum = false,
                AllowGroupBy = false,
                AllowSortBy = false,
                CanBeHidden = true,
                CanBeShown = false,
                Exportable = false,
                SentimentCalculator = (_, projection, value) => BillingDepositGridMetadata.PendingPaymentSentiment(projection, value),
                AutoCellWrapperFactory = BillingDepositAutoCellViewModel.Create,
            };

        /// <summary>
        /// Text columns such as this one aggregate through AggregationHelpers.Aggregate. Deposit
        /// Time, Billing Account ID and the key set Aggregate to false and give no Aggregation.
        /// </summary>
        public static readonly DisplayColumn<BillingDeposit, Guid, string> TransactionId = new(
                "TransactionId",
                model => BillingDepositGridMetadata.TransactionId(model),
                true)
            {
                ColumnHeader = "Transaction Id",
                BindingMember = "TransactionId",
                MemberPath = "TransactionId",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.TransactionId,
                ViewModelPropertyName = "TransactionId",
                ColumnIndex = 1,
                Aggregate = true,
                Aggregation = AggregationHelpers.Aggregate,
                IsEnum = false,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                SentimentCalculator = (_, projection, value) => BillingDepositGridMetadata.PendingPaymentSentiment(projection, value),
                ColumnType = typeof(TextColumn),
                AutoCellWrapperFactory = BillingDepositAutoCellViewModel.Create,
            };

        /// <summary>
        /// Deposit Time uses DateTimeColumn as its cell type and has no aggregation.
        /// </summary>
        public static readonly DisplayColumn<BillingDeposit, Guid, DateTime> DepositTime = new(
                "DepositTime",
                model => BillingDepositGridMetadata.DepositTime(model),
                true)
            {
                ColumnHeader = "Deposit Time",
                BindingMember = "DepositTime",
                MemberPath = "DepositTime",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.DepositTime,
                ViewModelPropertyName = "DepositTime",
                ColumnIndex = 2,
                Aggregate = false,
                IsEnum = false,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                SentimentCalculator = (_, projection, value) => BillingDepositGridMetadata.PendingPaymentSentiment(projection, value),
                ColumnType = typeof(DateTimeColumn),
                AutoCellWrapperFactory = BillingDepositAutoCellViewModel.Create,
            };

        /// <summary>
        /// The int account id is shown through a TextColumn, and it is groupable and sortable like
        /// the other visible columns.
        /// </summary>
        public static readonly DisplayColumn<BillingDeposit, Guid, int> BillingAccountId = new(
                "BillingAccountId",
                model => BillingDepositGridMetadata.BillingAccountId(model),
                true)
            {
                ColumnHeader = "Billing Account ID",
                BindingMember = "BillingAccountId",
                MemberPath = "BillingAccountId",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.BillingAccountId,
                ViewModelPropertyName = "BillingAccountId",
                ColumnIndex = 3,
                Aggregate = false,
                IsEnum = false,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                SentimentCalculator = (_, projection, value) => BillingDepositGridMetadata.PendingPaymentSentiment(projection, value),
                ColumnType = typeof(TextColumn),
                AutoCellWrapperFactory = BillingDepositAutoCellViewModel.Create,
            };

        /// <summary>
        /// Currency columns differ from the rest: they aggregate with CurrencyValue.Aggregate, wrap
        /// cells with CurrencyValueCellWithSettings, and have a settings factory that builds a new
        /// C2-formatted settings object on each call. The value always carries the currency code
        /// "USD"; for example, a row with CreditsAdded 25 yields a USD value of 25, whatever its
        /// payment currency.
        /// </summary>
        public static readonly DisplayColumn<BillingDeposit, Guid, CurrencyValue> CreditsAdded = new(
                "CreditsAdded",
                model => BillingDepositGridMetadata.CreditsAdded(model),
                true)
            {
                ColumnHeader = "Credits Added",
                BindingMember = "CreditsAdded",
                MemberPath = "CreditsAdded",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.CreditsAdded,
                ViewModelPropertyName = "CreditsAdded",
                ColumnIndex = 4,
                Aggregate = true,
                Aggregation = CurrencyValue.Aggregate,
                IsEnum = false,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                SentimentCalculator = (_, projection, value) => BillingDepositGridMetadata.PendingPaymentSentiment(projection, value),
                CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
                CellSettingsFactory = () => new CurrencyColumnSettingsViewModel
                                            {
                                                Format = ColumnFormatting.CurrencyC2,
                                            },
                CellWrapperFactory = CurrencyValueCellWithSettings.Create,
                AutoCellWrapperFactory = BillingDepositAutoCellViewModel.Create,
            };

        /// <summary>
        /// Payment Currency is sortable but not groupable, and it is not visible by default. It
        /// also supplies the currency code for Payment Amount.
        /// </summary>
        public static readonly DisplayColumn<BillingDeposit, Guid, string> PaymentCurrency = new(
                "PaymentCurrency",
                model => BillingDepositGridMetadata.PaymentCurrency(model),
                true)
            {
                ColumnHeader = "Payment Currency",
                BindingMember = "PaymentCurrency",
                MemberPath = "PaymentCurrency",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.PaymentCurrency,
                ViewModelPropertyName = "PaymentCurrency",
                ColumnIndex = 5,
                Aggregate = true,
                Aggregation = AggregationHelpers.Aggregate,
                IsEnum = false,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                SentimentCalculator = (_, projection, value) => BillingDepositGridMetadata.PendingPaymentSentiment(projection, value),
                ColumnType = typeof(TextColumn),
                AutoCellWrapperFactory = BillingDepositAutoCellViewModel.Create,
            };

        /// <summary>
        /// Unlike Credits Added, this value takes the row's own PaymentCurrency. For example, a row
        /// with PaymentCurrency "EUR" and PaymentAmount 20 yields a EUR value of 20, while its
        /// credits stay in USD.
        /// </summary>
        public static readonly DisplayColumn<BillingDeposit, Guid, CurrencyValue> PaymentAmount = new(
                "PaymentAmount",
                model => BillingDepositGridMetadata.PaymentAmount(model),
                true)
            {
                ColumnHeader = "Payment Amount",
                BindingMember = "PaymentAmount",
                MemberPath = "PaymentAmount",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.PaymentAmount,
                ViewModelPropertyName = "PaymentAmount",
                ColumnIndex = 6,
                Aggregate = true,
                Aggregation = CurrencyValue.Aggregate,
                IsEnum = false,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                SentimentCalculator = (_, projection, value) => BillingDepositGridMetadata.PendingPaymentSentiment(projection, value),
                CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
                CellSettingsFactory = () => new CurrencyColumnSettingsViewModel
                                            {
                                                Format = ColumnFormatting.CurrencyC2,
                                            },
                CellWrapperFactory = CurrencyValueCellWithSettings.Create,
                AutoCellWrapperFactory = BillingDepositAutoCellViewModel.Create,
            };

        /// <summary>
        /// Description is also the field the sentiment rule reads, so this column shows the text
        /// that makes its row Negative or Neutral.
        /// </summary>
        public static readonly DisplayColumn<BillingDeposit, Guid, string> Description = new(
                "Description",
                model => BillingDepositGridMetadata.Description(model),
                true)
            {
                ColumnHeader = "Description",
                BindingMember = "Description",
                MemberPath = "Description",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.Description,
                ViewModelPropertyName = "Description",
                ColumnIndex = 7,
                Aggregate = true,
                Aggregation = AggregationHelpers.Aggregate,
                IsEnum = false,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                SentimentCalculator = (_, projection, value) => BillingDepositGridMetadata.PendingPaymentSentiment(projection, value),
                ColumnType = typeof(TextColumn),
                AutoCellWrapperFactory = BillingDepositAutoCellViewModel.Create,
            };

        /// <summary>
        /// Loaded By is set up like Payment Currency: sortable, not groupable, and hidden by
        /// default.
        /// </summary>
        public static readonly DisplayColumn<BillingDeposit, Guid, string> LoadedBy = new(
                "LoadedBy",
                model => BillingDepositGridMetadata.LoadedBy(model),
                true)
            {
                ColumnHeader = "Loaded By",
                BindingMember = "LoadedBy",
                MemberPath = "LoadedBy",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.LoadedBy,
                ViewModelPropertyName = "LoadedBy",
                ColumnIndex = 8,
                Aggregate = true,
                Aggregation = AggregationHelpers.Aggregate,
                IsEnum = false,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                SentimentCalculator = (_, projection, value) => BillingDepositGridMetadata.PendingPaymentSentiment(projection, value),
                ColumnType = typeof(TextColumn),
                AutoCellWrapperFactory = BillingDepositAutoCellViewModel.Create,
            };

        /// <summary>
        /// These lists must stay below the column fields. Static field initializers run in textual
        /// order, so a list placed above them would capture null entries. All is in ColumnIndex
        /// order, and it is what CreateGrid sets as the display columns.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<BillingDeposit, Guid>> All =
        [
            Guid, TransactionId, DepositTime, BillingAccountId, CreditsAdded, PaymentCurrency, PaymentAmount, Description, LoadedBy
        ];

        /// <summary>
        /// The default visible set: All minus the key, Payment Currency and Loaded By.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<BillingDeposit, Guid>> Visible =
        [
            TransactionId, DepositTime, BillingAccountId, CreditsAdded, PaymentAmount, Description
        ];

        /// <summary>
        /// Empty because every column sets Exportable to false.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<BillingDeposit, Guid>> Exportable =
        [
        ];

        /// <summary>
        /// Holds the columns whose AllowGroupBy is true; it matches Visible member for member.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<BillingDeposit, Guid>> Groupable =
        [
            TransactionId, DepositTime, BillingAccountId, CreditsAdded, PaymentAmount, Description
        ];

        /// <summary>
        /// Holds every column except the key, which sets AllowSortBy to false.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<BillingDeposit, Guid>> Sortable =
        [
            TransactionId, DepositTime, BillingAccountId, CreditsAdded, PaymentCurrency, PaymentAmount, Description, LoadedBy
        ];

        /// <summary>
        /// A property rather than a field, so it reads Guid when called and does not depend on
        /// initializer order.
        /// </summary>
        public static DisplayColumn<BillingDeposit, Guid> Key => Guid;
    }

    /// <summary>
    /// Contains row accessor delegates.
    /// </summary>
    public static class ColumnAccessors
    {
        /// <summary>
        /// These fields hand out the same delegate instances as Delegates, so both names refer to
        /// one accessor per column. The Columns entries use Delegates directly.
        /// </summary>
        public static readonly Func<BillingDepositViewModel, Guid> Guid = ColumnAccessors.Delegates.Guid;
        public static readonly Func<BillingDepositViewModel, string> TransactionId = ColumnAccessors.Delegates.TransactionId;
        public static readonly Func<BillingDepositViewModel, DateTime> DepositTime = ColumnAccessors.Delegates.DepositTime;
        public static readonly Func<BillingDepositViewModel, int> BillingAccountId = ColumnAccessors.Delegates.BillingAccountId;
        public static readonly Func<BillingDepositViewModel, CurrencyValue> CreditsAdded = ColumnAccessors.Delegates.CreditsAdded;
        public static readonly Func<BillingDepositViewModel, string> PaymentCurrency = ColumnAccessors.Delegates.PaymentCurrency;
        public static readonly Func<BillingDepositViewModel, CurrencyValue> PaymentAmount = ColumnAccessors.Delegates.PaymentAmount;
        public static readonly Func<BillingDepositViewModel, string?> Description = ColumnAccessors.Delegates.Description;
        public static readonly Func<BillingDepositViewModel, string?> LoadedBy = ColumnAccessors.Delegates.LoadedBy;
        
        /// <summary>
        /// Each delegate reads the row view model property named by the column's
        /// ViewModelPropertyName and serves as that column's ViewModelAccessorDelegate.
        /// </summary>
        public static class Delegates
        {
            public static readonly Func<BillingDepositViewModel, Guid> Guid = vm => vm.Guid;
            public static readonly Func<BillingDepositViewModel, string> TransactionId = vm => vm.TransactionId;
            public static readonly Func<BillingDepositViewModel, DateTime> DepositTime = vm => vm.DepositTime;
            public static readonly Func<BillingDepositViewModel, int> BillingAccountId = vm => vm.BillingAccountId;
            public static readonly Func<BillingDepositViewModel, CurrencyValue> CreditsAdded = vm => vm.CreditsAdded;
            public static readonly Func<BillingDepositViewModel, string> PaymentCurrency = vm => vm.PaymentCurrency;
            public static readonly Func<BillingDepositViewModel, CurrencyValue> PaymentAmount = vm => vm.PaymentAmount;
            /// <summary>
            /// Description and Loaded By are typed string? here, matching their accessors in the
            /// outer class.
            /// </summary>
            public static readonly Func<BillingDepositViewModel, string?> Description = vm => vm.Description;
            public static readonly Func<BillingDepositViewModel, string?> LoadedBy = vm => vm.LoadedBy;
        }
    }

    #endregion
}
