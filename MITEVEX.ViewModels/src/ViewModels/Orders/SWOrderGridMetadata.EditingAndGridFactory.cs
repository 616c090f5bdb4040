/*
 * Builds the order-grid pieces used when orders arrive from the API. It merges prices across
 * several rows, decides whether an order may be edited, and produces quantity and price edit
 * callbacks. Each callback can ask the user to confirm and then sends an amend request through the
 * exchange looked up by the order's API key. The CreateDataGrid overloads create a
 * DataGridViewModel whose GridFactory calls CreateGrid. CreateGrid takes either default row
 * options or the caller's options, rewrapped to add a toggle command and a row configurator. Row
 * view models come from CreateRowViewModel.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Concurrency;
using System.Windows.Input;
using CommunityToolkit.Diagnostics;
using DynamicData;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.WebService.Models;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.ViewModels.ViewModels.Orders;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.ViewModels.Orders;

/// <summary>
/// Helper extension to create a MITEVEX order collection when displaying MITEVEX orders from API.
/// </summary>
public partial class SWOrderGridMetadata
{
    /// <summary>
    /// Returns one price only when every value is non-null, has a non-blank currency code, matches
    /// the first value's code ignoring case, and has the same amount as the first value; any other
    /// input gives null. For example, USD 10 and usd 10 give USD 10, while USD 10 and USD 11 give
    /// null.
    /// </summary>
    public static EditableCurrencyValue? AggregatePrice(IEnumerable<EditableCurrencyValue?>? values)
    {
        try
        {
            if (values is null || !values.Any())
            {
                return null;
            }

            // The first element supplies the reference code and amount, so a null first element
            // ends the method before the loop reads them.
            EditableCurrencyValue? firstElementCurrencyValue = values.First();
            if (firstElementCurrencyValue is null)
            {
                return null;
            }

            string code = firstElementCurrencyValue.Value.CurrencyCode;
            decimal amount = firstElementCurrencyValue.Value.Amount;

            foreach (EditableCurrencyValue? value in values)
            {
                if (value is null)
                {
                    return null;
                }

                if (string.IsNullOrWhiteSpace(value.Value.CurrencyCode))
                {
                    return null;
                }

                if (!string.Equals(code, value.Value.CurrencyCode, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                if (amount != value.Value.Amount)
                {
                    return null;
                }
            }

            // The edit callback does nothing, so editing a merged price sends no amendment for any
            // of the underlying orders.
            return EditableCurrencyValue.CreateIfNotNullOrZero(code, amount, false, _ => Task.CompletedTask, 0);
        }
        catch (Exception ex)
        {
            // Any exception is logged through LogErrorMessageOnce, keyed by the message and this
            // method's name, and the merge result becomes null.
            GlobalServices.Logger.LogErrorMessageOnce(ex.Message, nameof(AggregatePrice));
            return null;
        }
    }

    /// <summary>
    /// Editable means: not flagged as an execution algo order (a null flag counts as not algo),
    /// CanAmendOrder is set, and the state is Open, PartiallyFilledOpen, PartiallyFilledClosed or
    /// Triggered. A Triggered order with CanAmendOrder false is therefore not editable.
    /// </summary>
    private static bool OrderIsInEditableState(SWOrderDTO order)
    {
        if (order.ExecutionAlgoOrder is not null)
        {
            if (order.ExecutionAlgoOrder == true)
            {
                return false;
            }
        }

        if (order.CanAmendOrder)
        {
            if (order.OrderState is MITEVEX.Models.EngineModels.OrderState.Open or MITEVEX.Models.EngineModels.OrderState.PartiallyFilledClosed or MITEVEX.Models.EngineModels.OrderState.PartiallyFilledOpen or MITEVEX.Models.EngineModels.OrderState.Triggered)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns a callback that captures the order; the editor calls it with the new quantity, and a
    /// null quantity does nothing.
    /// </summary>
    private static Func<decimal?, Task> GetEditQuantityTask(SWOrderDTO dto)
    {
        return async editAmount =>
        {
            if (editAmount is null)
            {
                return;
            }

            // The typed quantity takes the sign of the existing QuantityExchange whatever sign the
            // user enters. For an order at -5, entering 3 or -3 gives -3. For an order at 5,
            // entering -3 gives 3. If the result equals the current quantity, no amendment is
            // sent.
            decimal editAmountMatchingOrderDirection = dto.QuantityExchange < 0 ? -Math.Abs(editAmount.Value) : Math.Abs(editAmount.Value);
            if (editAmountMatchingOrderDirection == dto.QuantityExchange)
            {
                return;
            }

            // The exchange is found by ApiKeyUniqueId; if it is missing, an error notification is
            // shown and nothing is sent.
            if (!DesktopServices.Subway.TryGetSWExchange(dto.ApiKeyUniqueId, out ISWExchange? swExchange))
            {
                DesktopServices.NotificationService.PushManualNotification(MITEVEX.Models.Logging.LoggerLevel.Error,
                    dto.ExchangeName, "Amend Order Failed", "Could not amend order as SWExchange could not be found.", DateTime.Now);

                return;
            }

            // The confirmation dialog appears only when the setting is on and the order has a
            // price. An order with a null price is amended without asking. Any dialog result other
            // than Primary cancels the amendment.
            if (DesktopServices.UISettingsService.GetUISettingsClone().ConfirmOrderAmendment)
            {
                if (dto.Price is not null)
                {
                    AmendOrderConfirmationViewModel viewModel = new AmendOrderConfirmationViewModel(
                        dto,
                        dto.Price.Value,
                        editAmountMatchingOrderDirection);

                    DialogResult result = await DesktopServices.WindowDialogService.ShowOptionalConfirmationDialog(
                        string.Empty,
                        viewModel,
                        "ConfirmOrderAmendment",
                        "Don't show on order amendment again.");

                    if (result != DialogResult.Primary)
                    {
                        return;
                    }
                }
            }

            // Only the quantity is set on the request, so the price is left as SWAmendOrder's
            // default.
            SWAmendOrder swAmendOrder = new SWAmendOrder
            {
                OrderId = dto.Id,
                Quantity = editAmountMatchingOrderDirection,
                SourceGuid = dto.SourceGuid,
            };

            // The amend call is awaited here, so its exceptions reach whoever awaits this
            // callback.
            await swExchange.AmendOrder(swAmendOrder);
        };
    }

    private static Func<decimal?, Task> GetEditPriceTask(SWOrderDTO dto)
    {
        return async editPrice =>
        {
            // A null price or one equal to the current price sends nothing.
            if (editPrice is null || editPrice == dto.Price)
            {
                return;
            }

            if (!DesktopServices.Subway.TryGetSWExchange(dto.ApiKeyUniqueId, out ISWExchange? swExchange))
            {
                DesktopServices.NotificationService.PushManualNotification(MITEVEX.Models.Logging.LoggerLevel.Error,
                    dto.ExchangeName, "Amend Order Failed", "Could not amend order as SWExchange could not be found.", DateTime.Now);

                return;
            }

            if (DesktopServices.UISettingsService.GetUISettingsClone().ConfirmOrderAmendment)
            {
                if (dto.Price is not null)
                {
                    // The quantity argument is null because only the price changes; the new price
                    // is passed as the last argument.
                    AmendOrderConfirmationViewModel viewModel = new AmendOrderConfirmationViewModel(dto, dto.Price.Value, null, editPrice);
                    DialogResult result = await DesktopServices.WindowDialogService.ShowOptionalConfirmationDialog(
                        string.Empty,
                        viewModel,
                        "ConfirmOrderAmendment",
                        "Don't show on order amendment again.");

                    if (result != DialogResult.Primary)
                    {
                        return;
                    }
                }
            }

            // Only the price is set on the request, so the quantity is left as SWAmendOrder's
            // default.
            SWAmendOrder swAmendOrder = new SWAmendOrder
            {
                OrderId = dto.Id,
                Price = editPrice,
                SourceGuid = dto.SourceGuid,
            };

            await swExchange.AmendOrder(swAmendOrder);
        };
    }

    /// <summary>
    /// Backup increment size for numeric editors when the underlying symbol data does not specify an increment (9 decimal places).
    /// </summary>
    private static readonly decimal _backupIncrementSize = 0.000000001m;

    /// <summary>
    /// Defaults are 60 rows per page with at most 3 tracked pages. The notification scheduler falls
    /// back to DataGridDefaults and then to Scheduler.Immediate. The row factory ignores the
    /// projection and builds a fresh row view model for each call.
    /// </summary>
    public static VirtualizingRowCollectionOptions<SWOrderDTO, int, SWOrderDTOViewModel> CreateDefaultRowCollectionOptions(
        IScheduler? notificationScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<SWOrderDTOViewModel>? configureRow = null,
        int pageSize = 60,
        int maxTrackedPages = 3)
    {
        VirtualizingRowCollectionOptions<SWOrderDTO, int, SWOrderDTOViewModel> options = new()
        {
            PageSize = pageSize,
            MaxTrackedPages = maxTrackedPages,
            NotificationScheduler = notificationScheduler ?? DataGridDefaults.NotificationScheduler ?? Scheduler.Immediate,
            RowViewModelFactory = projection => CreateRowViewModel(toggleGroupCommand, configureRow),
        };

        return options;
    }

    /// <summary>
    /// Each read builds a new options object; nothing is cached.
    /// </summary>
    public static VirtualizingRowCollectionOptions<SWOrderDTO, int, SWOrderDTOViewModel> DefaultRowCollectionOptions
        => CreateDefaultRowCollectionOptions();

    /// <summary>
    /// Builds a virtual grid keyed by each order's UniqueId, showing all columns. A null cache
    /// throws before any options are built.
    /// </summary>
    public static VirtualGrid<SWOrderDTO, int, SWOrderDTOViewModel> CreateGrid(
        ISourceCache<SWOrderDTO, int> sourceCache,
        VirtualizingRowCollectionOptions<SWOrderDTO, int, SWOrderDTOViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<SWOrderDTOViewModel>? configureRow = null,
        Func<int, string>? keyStringSelector = null,
        IEqualityComparer<int>? keyComparer = null)
    {
        if (sourceCache is null)
        {
            throw new ArgumentNullException(nameof(sourceCache));
        }

        VirtualizingRowCollectionOptions<SWOrderDTO, int, SWOrderDTOViewModel> effectiveOptions =
            options ?? CreateDefaultRowCollectionOptions(toggleGroupCommand: toggleGroupCommand, configureRow: configureRow);

        // When explicit options come with a toggle command or configurator, the options are copied
        // into a new object whose row factory wraps the caller's. Only the properties listed here
        // carry over.
        if (options is not null && (toggleGroupCommand is not null || configureRow is not null))
        {
            // If the caller supplied explicit options we still want to honour the provided command/configuration overrides.
            effectiveOptions = new VirtualizingRowCollectionOptions<SWOrderDTO, int, SWOrderDTOViewModel>()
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
                    // The caller's factory runs first. The toggle command is filled in only when
                    // that row has none, and the configurator runs last, so it sees the final
                    // command.
                    SWOrderDTOViewModel row = options.RowViewModelFactory(projection);
                    if (toggleGroupCommand is not null && row.ToggleGroupCommand is null)
                    {
                        row.ToggleGroupCommand = toggleGroupCommand;
                    }

                    configureRow?.Invoke(row);
                    return row;
                },
            };
        }

        VirtualGrid<SWOrderDTO, int, SWOrderDTOViewModel> grid = new(
            sourceCache,
            item => item.UniqueId,
            projectionScheduler,
            effectiveOptions,
            keyStringSelector,
            keyComparer);

        grid.SetDisplayColumns(Columns.All);
        return grid;
    }

    public static DataGridViewModel<SWOrderDTO, int, SWOrderDTOViewModel> CreateDataGrid(
        ISourceCache<SWOrderDTO, int> sourceCache,
        VirtualizingRowCollectionOptions<SWOrderDTO, int, SWOrderDTOViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        Action<SWOrderDTOViewModel>? configureRow = null,
        Func<int, string>? keyStringSelector = null,
        IEqualityComparer<int>? keyComparer = null)
    {
        if (sourceCache is null)
        {
            throw new ArgumentNullException(nameof(sourceCache));
        }

        // Starts from the parameterless overload and then replaces its GridFactory. Arguments
        // given to this call win over the ones the view model passes to the factory.
        DataGridViewModel<SWOrderDTO, int, SWOrderDTOViewModel> viewModel = CreateDataGrid();
        // RowConfigurator is read each time the factory runs rather than captured now, so the
        // configurator set two statements later is still used.
        viewModel.GridFactory = (cache,
                                 toggleCommand,
                                 factoryOptions,
                                 factoryProjectionScheduler,
                                 factoryKeyStringSelector,
                                 factoryKeyComparer) =>
            CreateGrid(
                cache,
                options ?? factoryOptions,
                projectionScheduler ?? factoryProjectionScheduler,
                toggleCommand,
                viewModel.RowConfigurator,
                keyStringSelector ?? factoryKeyStringSelector,
                keyComparer ?? factoryKeyComparer);
        viewModel.SetRowConfigurator(configureRow);
        viewModel.WithColumns(Columns.All, Columns.Visible);
        // Connect comes after the factory, configurator and columns are set, so the first grid it
        // builds uses them.
        viewModel.Connect(sourceCache);
        return viewModel;
    }

    /// <summary>
    /// No source is connected here; the caller must connect one before the grid holds data.
    /// </summary>
    public static DataGridViewModel<SWOrderDTO, int, SWOrderDTOViewModel> CreateDataGrid()
    {
        DataGridViewModel<SWOrderDTO, int, SWOrderDTOViewModel> viewModel = new()
        {
            DefaultAllColumns = Columns.All,
            DefaultVisibleColumns = Columns.Visible,
        };

        // Scheduler, options, key selector and comparer all come from the view model's own call,
        // and the row configurator is read when the grid is built.
        viewModel.GridFactory = (cache,
                                 toggleCommand,
                                 options,
                                 projectionScheduler,
                                 keyStringSelector,
                                 keyComparer) =>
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

    public static DataGridViewModel<SWOrderDTO, int, SWOrderDTOViewModel> CreateDataGrid(ISourceCache<SWOrderDTO, int> sourceCache, Action<SWOrderDTOViewModel> configureRow)
    {
        // The default options' row factory already applies configureRow. The rows are then
        // projected on RxApp.MainThreadScheduler.
        VirtualizingRowCollectionOptions<SWOrderDTO, int, SWOrderDTOViewModel> options =
            CreateDefaultRowCollectionOptions(
                notificationScheduler: DataGridDefaults.NotificationScheduler,
                configureRow: configureRow);

        return CreateDataGrid(sourceCache, options, RxApp.MainThreadScheduler, configureRow);
    }

    /// <summary>
    /// The toggle command is set before configureRow runs, so a configurator can replace or clear
    /// it.
    /// </summary>
    public static SWOrderDTOViewModel CreateRowViewModel(ICommand? toggleGroupCommand = null, Action<SWOrderDTOViewModel>? configureRow = null)
    {
        SWOrderDTOViewModel rowViewModel = new()
        {
            ToggleGroupCommand = toggleGroupCommand,
        };

        configureRow?.Invoke(rowViewModel);
        return rowViewModel;
    }
}
