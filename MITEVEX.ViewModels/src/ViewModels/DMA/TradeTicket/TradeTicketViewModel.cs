/*
 * Runs the DMA trade ticket panel. It builds the ticket list plus account and instrument panels
 * that share one selection service, and mirrors the selected ticket into its button texts and algo
 * flag. When a preview service is supplied, it also sends the limit or scale ticket to a chart
 * preview, and feeds prices dragged on that chart back into the ticket.
 * `_isApplyingTradingViewPreviewChange` stops those writes from being sent out again by the
 * property subscriptions. The commands validate the selected ticket, then place orders, create or
 * start an algo, or open the automation editor. `StopAsync` undoes the event hookup and disposes
 * everything the constructor created.
 */
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using ReactiveUI.Binding;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.Enums;
using MITEVEX.Models.UIModels;
using MITEVEX.ViewModels.ViewModels.DMA.TradeConfirmation;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Algos;
using MITEVEX.ViewModels.ViewModels.DMA.Chart;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.InstrumentInformation;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.ViewModels.ViewModels.Trading;
using MITEVEX.ViewModels.ViewModels.Automations;
using MITEVEX.ViewModels.ViewModels.Automations.Actions;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces.Algos;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using MITEVEX.Models.Interfaces;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using MITEVEX.Models.DTO.Settings;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket;

[DataContract]
public partial class TradeTicketViewModel : ViewModelBase, IDockableContent
{
    public const string Header = "Trade Ticket";

    /// <summary>
    /// Used by `CreateAndStartAlgo` to create an algo session by name and account id.
    /// </summary>
    private readonly IExecutionAlgoHelper _algoHelper;
    private readonly UIAutomationRepresentationSource _automationSource;
    private readonly DataGridConfigurationManager _automationGridConfigurationManager;
    /// <summary>
    /// May be null; every preview path checks it first and does nothing when it is absent.
    /// </summary>
    private readonly TradingViewOrderTicketPreviewService? _tradingViewPreview;
    /// <summary>
    /// The limit and scale tickets are kept by reference so later code can use `ReferenceEquals` on
    /// `SelectedTradeTicket` to tell which one the user is editing.
    /// </summary>
    private readonly LimitOrderTicketViewModel _limitTicket;
    private readonly ScaleTicketViewModel _scaleTicket;
    /// <summary>
    /// These ids are fixed for the life of this view model and differ per ticket kind. The
    /// price-change handler compares `preview.TicketId` with them to make sure a drag belongs to
    /// the ticket that is selected now.
    /// </summary>
    private readonly Guid _limitPreviewTicketId = Guid.NewGuid();
    private readonly Guid _scalePreviewTicketId = Guid.NewGuid();
    /// <summary>
    /// True only while the price-change handler writes a price into the ticket. The merged property
    /// stream drops changes while it is set, and the handler publishes once itself afterwards.
    /// </summary>
    private bool _isApplyingTradingViewPreviewChange;
    private readonly CompositeDisposable _disposable = new();

    public TicketsViewModel Tickets { get; }
    public AccountInformationViewModel AccountInformation { get; }
    public InstrumentInformationViewModel InstrumentInformation { get; }

    [ObservableProperty]
    private ICommand? loadAccountCommand;

    [ObservableProperty] 
    public partial string? TradeText { get; set; }
    [ObservableProperty] 
    private string? addToAutomationText;
    [ObservableProperty] 
    private string? createText;
    /// <summary>
    /// Private setter. It is written only by the selected-ticket subscription in the constructor,
    /// through the static helper in the second part of this class.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSelectedTicketAlgoTicket { get; private set; }

    
    public TradeTicketViewModel(IExecutionAlgoHelper algoHelper, InstrumentSelectionService selectionService, UIAutomationRepresentationSource automationSource, DataGridConfigurationManager automationGridConfigurationManager, TradingViewOrderTicketPreviewService? tradingViewPreview)
    {
        _algoHelper = algoHelper;
        _automationSource = automationSource;
        _automationGridConfigurationManager = automationGridConfigurationManager;
        _tradingViewPreview = tradingViewPreview;
        Tickets = new TicketsViewModel(automationSource.CurrencyConverter, algoHelper, selectionService, TicketsPurpose.DMA);
        AccountInformation = new AccountInformationViewModel(selectionService, Tickets.SetQuantityCommand);
        InstrumentInformation = new InstrumentInformationViewModel(selectionService, Tickets.SetQuantityCommand);
        // `Single` throws unless `TradeTickets` holds exactly one ticket of each of these two
        // types, so construction fails otherwise.
        _limitTicket = Tickets.TradeTickets.OfType<LimitOrderTicketViewModel>().Single();
        _scaleTicket = Tickets.TradeTickets.OfType<ScaleTicketViewModel>().Single();
        
        this.WhenAnyValue(x => x.Tickets.SelectedTradeTicket.TradeText)
            .BindTo(this, x => x.TradeText)
            .DisposeWith(_disposable);

        // Because of `WhereNotNull`, clearing the selection leaves `IsSelectedTicketAlgoTicket` at
        // its last value.
        this.WhenAnyValue(x => x.Tickets.SelectedTradeTicket)
            .WhereNotNull()
            .Select(x => x is AlgoTicketViewModelBase)
            .BindTo(this, x => x.IsSelectedTicketAlgoTicket)
            .DisposeWith(_disposable);

        // A non-algo ticket whose `TicketType` is "Limit" gives "Limit Order", so the texts become
        // "Create Limit Order" and "Add Limit Order to Automation". For algo tickets the name
        // comes from `SeparateOnCapitalLetters`, and "Algo" is used when that returns null.
        this.WhenAnyValue(x => x.Tickets.SelectedTradeTicket)
            .WhereNotNull()
            .Select(x => x is not AlgoTicketViewModelBase ? $"{x.TicketType} Order" : StringUtils.SeparateOnCapitalLetters(x.TicketType) ?? "Algo")
            .Do(x => CreateText = $"Create {x}")
            .Do(x => AddToAutomationText = $"Add {x} to Automation")
            .Subscribe()
            .DisposeWith(_disposable);

        if (_tradingViewPreview != null)
        {
            // Each of the nine watched values is mapped to the same `bool` only so the streams can
            // be merged; the value itself is ignored. Any change to the instrument, side, limit
            // price, quantity, selected ticket or scale settings republishes the preview.
            Observable.Merge(
                    this.WhenAnyValue(x => x.Tickets.SelectedTradeTicket).Select(_ => false),
                    this.WhenAnyValue(x => x.Tickets.TicketData.LimitPrice).Select(_ => false),
                    this.WhenAnyValue(x => x.Tickets.TicketData.QuantityDefault).Select(_ => false),
                    this.WhenAnyValue(x => x.Tickets.TicketData.SelectedBuySell).Select(_ => false),
                    this.WhenAnyValue(x => x.Tickets.TicketData.SelectedInstrument).Select(_ => false),
                    _scaleTicket.WhenAnyValue(x => x.PreviewPriceLevels).Select(_ => false),
                    _scaleTicket.WhenAnyValue(x => x.UpperPriceBound).Select(_ => false),
                    _scaleTicket.WhenAnyValue(x => x.LowerPriceBound).Select(_ => false),
                    _scaleTicket.WhenAnyValue(x => x.IsOffBook).Select(_ => false))
                .Where(_ => !_isApplyingTradingViewPreviewChange)
                .Subscribe(_ => PublishTradingViewPreview())
                .DisposeWith(_disposable);
            // Chart drags come back through this event. `StopAsync` removes the handler.
            _tradingViewPreview.PriceChangeRequested += OnTradingViewPreviewPriceChangeRequested;
            // Publishes once at construction so the chart shows the initial ticket state.
            PublishTradingViewPreview();
        }
    }

    /// <summary>
    /// Works out one of three outcomes: a single-line limit preview, a multi-line scale preview, or
    /// null, which clears the chart. With `refreshIfUnchanged`, it calls `Refresh` when publishing
    /// left `Current` as the same object it was before. The price-change handler uses this so the
    /// chart is told again even when nothing new was published.
    /// </summary>
    private void PublishTradingViewPreview(bool refreshIfUnchanged = false)
    {
        if (_tradingViewPreview == null)
            return;

        // Taken before any `Publish`, so the local function can tell whether `Current` changed.
        var previousPreview = _tradingViewPreview.Current;
        if (Tickets.TicketData.SelectedInstrument?.Instrument is not AccountInstrumentDTO instrument)
        {
            Publish(null);
            return;
        }

        // Any side other than Buy or Sell maps to null, and the preview is cleared just below.
        var action = Tickets.TicketData.SelectedBuySell switch
        {
            BuySell.Buy => "buy",
            BuySell.Sell => "sell",
            _ => null
        };
        if (action is null)
        {
            Publish(null);
            return;
        }

        // `is > 0` is false for a null `LimitPrice`, so a missing or non-positive price falls
        // through. It then ends in the null publish at the bottom.
        if (ReferenceEquals(Tickets.SelectedTradeTicket, _limitTicket) &&
            Tickets.TicketData.LimitPrice is > 0)
        {
            // Only a positive quantity is shown. For example, 5 stays 5, while 0, -3 or null give
            // no quantity on the line.
            decimal? quantity = Tickets.TicketData.QuantityDefault is > 0 ? Math.Abs(Tickets.TicketData.QuantityDefault.Value) : null;
            // The last argument passed to `CreateLimitLine` is whether the instrument has a
            // positive price step size.
            var limitPreview = new TradingViewOrderTicketPreview(
                _limitPreviewTicketId,
                instrument.ApiKeyUniqueId,
                instrument.HashCode,
                instrument.SymbolSW,
                [TradingViewOrderTicketPreviewProjector.CreateLimitLine(
                    action,
                    Tickets.TicketData.LimitPrice.Value,
                    quantity,
                    instrument.PriceStepSize is > 0)]);
            Publish(limitPreview);
            return;
        }

        // Both bounds must be present and positive; otherwise the scale ticket gets no preview.
        if (ReferenceEquals(Tickets.SelectedTradeTicket, _scaleTicket) &&
            _scaleTicket.UpperPriceBound is > 0 &&
            _scaleTicket.LowerPriceBound is > 0)
        {
            // A missing step size is passed as 0.
            var lines = TradingViewOrderTicketPreviewProjector.CreateScaleLines(
                _scaleTicket.PreviewPriceLevels,
                action,
                instrument.PriceStepSize ?? 0,
                _scaleTicket.UpperPriceBound.Value,
                _scaleTicket.LowerPriceBound.Value,
                _scaleTicket.IsOffBook);
            Publish(new TradingViewOrderTicketPreview(
                _scalePreviewTicketId,
                instrument.ApiKeyUniqueId,
                instrument.HashCode,
                instrument.SymbolSW,
                lines));
            return;
        }

        // Reached for any other selected ticket, or when the limit or scale inputs are incomplete.
        Publish(null);

        // Every exit above goes through this, so the `refreshIfUnchanged` check runs on each
        // outcome, including a cleared preview.
        void Publish(TradingViewOrderTicketPreview? preview)
        {
            _tradingViewPreview.Publish(preview);
            if (refreshIfUnchanged && ReferenceEquals(previousPreview, _tradingViewPreview.Current))
                _tradingViewPreview.Refresh();
        }
    }

    /// <summary>
    /// The work is queued with `Dispatcher.Post`, so the ticket is read and written on the
    /// dispatcher rather than inside the event call. Any check that fails ends in `Refresh` instead
    /// of changing the ticket.
    /// </summary>
    private void OnTradingViewPreviewPriceChangeRequested(TradingViewOrderTicketPreview preview, TradingViewOrderTicketPreviewLine line, decimal requestedPrice)
    {
        if (_tradingViewPreview == null)
            return;

        PlatformServices.Dispatcher.Post(() =>
        {
            // Rejects a drag on a preview that is no longer `Current`, or whose account,
            // instrument hash or symbol no longer match the selected instrument. This covers a
            // selection change made between the drag and this queued callback.
            if (Tickets.TicketData.SelectedInstrument?.Instrument is not AccountInstrumentDTO instrument ||
                _tradingViewPreview.Current != preview ||
                preview.AccountId != instrument.ApiKeyUniqueId ||
                preview.InstrumentHashCode != instrument.HashCode ||
                preview.SymbolSW != instrument.SymbolSW)
            {
                _tradingViewPreview.Refresh();
                return;
            }

            decimal roundedPrice;
            if (line.Role == "limit")
            {
                // A limit drag is applied only if it came from the limit preview id, the limit
                // ticket is still selected, and a positive step size exists to round to.
                if (preview.TicketId != _limitPreviewTicketId || !ReferenceEquals(Tickets.SelectedTradeTicket, _limitTicket) || instrument.PriceStepSize is not > 0)
                {
                    _tradingViewPreview.Refresh();
                    return;
                }

                try
                {
                    // `RoundPriceToStep` can throw `OverflowException`; that drag is then rejected
                    // rather than ending the callback with an error.
                    roundedPrice = TradingViewTradingProjector.RoundPriceToStep(requestedPrice, instrument.PriceStepSize.Value);
                }
                catch (OverflowException)
                {
                    _tradingViewPreview.Refresh();
                    return;
                }

                // A price that rounds to zero or below is never written. A drag toward zero on a
                // coarse step is one way this happens.
                if (roundedPrice <= 0)
                {
                    _tradingViewPreview.Refresh();
                    return;
                }

                // The flag stops the `LimitPrice` change stream from publishing in the middle of
                // this write. The `finally` block clears it even if the setter throws, so later
                // changes are not silently dropped.
                _isApplyingTradingViewPreviewChange = true;
                try
                {
                    Tickets.TicketData.LimitPrice = roundedPrice;
                }
                finally
                {
                    _isApplyingTradingViewPreviewChange = false;
                }

                // Publishes the updated ticket explicitly, asking for a `Refresh` if the result is
                // the same preview object.
                PublishTradingViewPreview(true);
                return;
            }

            // Only the two scale-bound roles reach here with a successful result, and any unknown
            // role is rejected. `TryGetScaleBoundPrice` gets the current bounds and step size,
            // produces the rounded price, and can turn the drag down.
            if (line.Role is not ("scaleUpperBound" or "scaleLowerBound") ||
                preview.TicketId != _scalePreviewTicketId ||
                !ReferenceEquals(Tickets.SelectedTradeTicket, _scaleTicket) ||
                instrument.PriceStepSize is not > 0 ||
                !TradingViewOrderTicketPreviewProjector.TryGetScaleBoundPrice(line.Role, requestedPrice, _scaleTicket.UpperPriceBound, _scaleTicket.LowerPriceBound, instrument.PriceStepSize.Value, out roundedPrice))
            {
                _tradingViewPreview.Refresh();
                return;
            }

            _isApplyingTradingViewPreviewChange = true;
            try
            {
                // Only the bound named by the dragged line's role is changed; the other keeps its
                // value.
                if (line.Role == "scaleUpperBound")
                {
                    _scaleTicket.UpperPriceBound = roundedPrice;
                }
                else
                {
                    _scaleTicket.LowerPriceBound = roundedPrice;
                }
            }
            finally
            {
                _isApplyingTradingViewPreviewChange = false;
            }

            PublishTradingViewPreview(true);
        });
    }
    
    /// <summary>
    /// Validates the selected ticket and then branches. Algo actions are created and started, and
    /// sized order actions are tagged, optionally confirmed and placed. Any other valid action type
    /// does nothing. All errors, including having no ticket selected, are logged through `Error_UI`
    /// and not rethrown.
    /// </summary>
    [RelayCommand]
    private async Task Trade()
    {
        try
        {
            if(Tickets.SelectedTradeTicket is null)
                throw new Exception("No trade ticket selected");
            
            var validationResult = await Tickets.SelectedTradeTicket.TryGetTradeAction();
            // Validation failure returns quietly; the ticket's own validation is left to report
            // it.
            if(!validationResult.IsValid)
                return;
           
            var validatedTradeAction = validationResult.TradeAction ?? throw new InvalidOperationException("Trade Action is null but TryGetTradeAction returned IsValid == true");

            if (validatedTradeAction is AlgoTradeAction algoTradeAction)
            {
                await CreateAndStartAlgo(algoTradeAction, true);
            }
            else if (validatedTradeAction is PlaceOrderTradeActionWithCorrectlySizedOrders placeOrderAction)
            {
                // Each order is marked with a DMA creation source before confirmation, so orders
                // placed later carry it.
                placeOrderAction.CorrectlySizedOrders.ForEach(x => x.AddOrderCreationSource(OrderCreationSource.UnknownDMA));
                // Read from a settings clone at click time, so a "don't show again" choice takes
                // effect on the next trade.
                var showConfirmation = DesktopServices.UISettingsService.GetUISettingsClone().ConfirmOrderPlacement;
                await ConfirmAndPlaceOrder(placeOrderAction, showConfirmation, nameof(UISettingsDTO.ConfirmOrderPlacement), "Don't show on place order again");
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, "Trade");
        }
    }

    /// <summary>
    /// Turns the validated action of the selected ticket into the first action of a new automation,
    /// then shows the editor in a 700 by 700 dialog. The dialog result is not inspected here.
    /// </summary>
    [RelayCommand]
    private async Task AddActionToAutomation()
    {
        try
        {
            if(Tickets.SelectedTradeTicket is null)
                throw new Exception("No trade ticket selected");
            
            var validationResult = await Tickets.SelectedTradeTicket.TryGetTradeAction();
            if(!validationResult.IsValid)
                return;
            
            var validatedTradeAction = validationResult.TradeAction ?? throw new InvalidOperationException("Trade Action is null but TryGetTradeAction returned IsValid == true");

            // Only single-order `PlaceOrderTradeAction` instances are tagged with the automation
            // source; algo actions are passed on unchanged.
            if (validatedTradeAction is PlaceOrderTradeAction placeOrderTradeAction)
            {
                placeOrderTradeAction.Order.AddOrderCreationSource(OrderCreationSource.UnknownPlaceOrderAutomation);
            }

            var actionParameters = new TradeActionParametersViewModel(validatedTradeAction, _automationSource.CurrencyConverter);
            var automationVM = new AddEditAutomationViewModel(_automationSource, _automationGridConfigurationManager);
            automationVM.Actions.Add(actionParameters);
            var config = new WindowDialogConfig { Title = "Add Automation", YesText = "Add Automation", NoText = "Cancel", Content = automationVM, InitialSize = new DialogSize(700, 700) };
            await DesktopServices.WindowDialogService.ShowDialog(config);
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, "AddActionToAutomation");
        }
    }

    /// <summary>
    /// Like `Trade`, but the algo is only created and not started. A valid non-algo action throws
    /// and is logged.
    /// </summary>
    [RelayCommand]
    private async Task CreateAlgoWithoutStarting()
    {
        try
        {
            if(Tickets.SelectedTradeTicket is null)
                throw new Exception("No trade ticket selected");
            
            var validationResult = await Tickets.SelectedTradeTicket.TryGetTradeAction();
            if(!validationResult.IsValid)
                return;
            
            var algoTradeAction = (validationResult.TradeAction ?? throw new NullReferenceException("Trade Action is null but TryGetTradeAction returned IsValid == true")) as AlgoTradeAction ?? throw new Exception("Selected trade action is not an algo trade action");

            await CreateAndStartAlgo(algoTradeAction, false);
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, "CreateAlgoWithoutStarting");
        }
    }

    /// <summary>
    /// Steps, in order: read sleep and power state, confirm risk, optionally show the creation
    /// confirmation, create the session, and call `Create` with the parameters. When `start` is
    /// true it finally reports any sleep risk and calls `Start`. Each failure returns early, and
    /// error messages are shown only when a window overlay service exists.
    /// </summary>
    private async Task CreateAndStartAlgo(AlgoTradeAction algoTradeAction, bool start)
    {
        var algoName = algoTradeAction.AlgoName.SeparateOnCapitalLetters();
        // With `start` false the button text begins with "Create", otherwise with "Start",
        // followed by the spaced algo name.
        var confirmationButtonText = ((start) ? "Start" : "Create") + $" {algoName}";
        // Read once. The same state is used both for the risk confirmation and for the risk report
        // before starting.
        var state = await DesktopServices.SleepHelper.ComputerIsSetToSleep();
        if (!await UIAlgoRepresentationViewModel.ConfirmRiskIfNeeded(UIAlgoRepresentationViewModel.IsRiskState(state.ComputerIsSetToSleep, state.ACLineStatus), start))
            return;
        if (DesktopServices.UISettingsService.GetUISettingsClone().ConfirmAlgoCreation)
        {
            // If no overlay dialog service is found, the confirmation step is skipped and creation
            // goes ahead.
            if (GetService<IOverlayDialogService>(OverlayScope.Window) is { } overlayDialogService)
            {
                var confirmTradeAction = new TradeConfirmationViewModel(algoTradeAction);
                var result = await overlayDialogService.ShowOptionalConfirmationDialog(
                    string.Empty,
                    confirmTradeAction,
                    nameof(UISettingsDTO.ConfirmAlgoCreation),
                    "Don't show on algo creation again",
                    confirmationButtonText,
                    "Cancel");
                // Disposed once the dialog has closed, whatever the user chose.
                confirmTradeAction.Dispose();
                if (result != DialogResult.Confirmed) { return; }
            }
        }

        var (success, session, returnModel) = await _algoHelper.InstantiateSessionAlgo(algoTradeAction.AlgoName, algoTradeAction.ApiKeyDTO.UniqueId);
        
        if (success is false)
        {
            if (GetService<IOverlayDialogService>(OverlayScope.Window) is { } overlayDialogService)
            {
                await overlayDialogService.ShowMessage("Error", $"Could not instantiate {algoTradeAction.AlgoName} algo");
            }
            return;
        }

        // `Create` and `Start` run on the thread pool through `Task.Run`, away from the calling
        // context.
        var algoCreationResponse = await Task.Run(async () => await session.Create(algoTradeAction.Parameters, OrderCreationSource.UnknownDMA));
        if (algoCreationResponse.Success is false)
        {
            if (GetService<IOverlayDialogService>(OverlayScope.Window) is { } overlayDialogService)
            {
                await overlayDialogService.ShowMessage("Error", $"Could not create {algoTradeAction.AlgoName} algo{Environment.NewLine}{Environment.NewLine}{algoCreationResponse.ErrorMessage}");
            }
            return;
        }
        // For create-only calls the algo is left created but not started.
        if (!start)
            return;
        if(UIAlgoRepresentationViewModel.IsRiskState(state.ComputerIsSetToSleep, state.ACLineStatus))
            UIAlgoRepresentationViewModel.ReportSleepRiskStart(algoTradeAction.ExchangeName, algoTradeAction.AlgoName, algoTradeAction.ApiKeyDTO.AccountName);
        await Task.Run(async () => await session.Start());
    }

    /// <summary>
    /// Same confirmation pattern as algo creation, but with a null title and the dialog's default
    /// button texts. If no overlay service is available, the orders are placed without a prompt.
    /// </summary>
    private async Task ConfirmAndPlaceOrder(PlaceOrderTradeActionWithCorrectlySizedOrders placeOrderAction, bool showConfirmation, string settingsConfirmationPropertyName, string dontShowAgainMessage)
    {
        if (showConfirmation)
        {
            if (GetService<IOverlayDialogService>(OverlayScope.Window) is { } overlayDialogService)
            {
                var confirmTradeAction = new TradeConfirmationViewModel(placeOrderAction);
                var result = await overlayDialogService.ShowOptionalConfirmationDialog(
                    null,
                    confirmTradeAction,
                    settingsConfirmationPropertyName,
                    dontShowAgainMessage);
                confirmTradeAction.Dispose();
                if (result != DialogResult.Confirmed) { return; }
            }
        }

        await PlaceOrders(placeOrderAction.CorrectlySizedOrders);
    }

    /// <summary>
    /// With no selected account nothing is sent. Exactly one order uses `PlaceOrder`; any other
    /// count, including an empty list, goes to `PlaceBatchOrder`.
    /// </summary>
    private Task PlaceOrders(List<SWPlaceOrder> placeOrders)
    {
        if (Tickets.TicketData?.SelectedAccount is null)
            return Task.CompletedTask;
        if (placeOrders.Count == 1)
        {
            return Tickets.TicketData.SelectedAccount.PlaceOrder(placeOrders.First());
        }

        return Tickets.TicketData.SelectedAccount.PlaceBatchOrder(placeOrders);
    }
    
    
    async Task IDockableContent.InitializeAsync()
    {
        await Task.CompletedTask;
    }

    async Task IDockableContent.StartAsync()
    {
        await Task.CompletedTask;
    }

    /// <summary>
    /// The handler is detached before the null publish, so no chart drag can reach this view model
    /// after the preview is cleared. The child view models and all constructor subscriptions are
    /// then disposed.
    /// </summary>
    Task IDockableContent.StopAsync()
    {
        if (_tradingViewPreview != null)
        {
            _tradingViewPreview.PriceChangeRequested -= OnTradingViewPreviewPriceChangeRequested;
            _tradingViewPreview.Publish(null);
        }
        Tickets.Dispose();
        AccountInformation.Dispose();
        InstrumentInformation.Dispose();
        _disposable.Dispose();
        return Task.CompletedTask;
    }
}

public partial class TradeTicketViewModel
{
    /// <summary>
    /// Lets the generated BindTo code in TradeTicket.SWBindings set a property whose setter is private.
    /// </summary>
    internal static void __SWBindingSet_IsSelectedTicketAlgoTicket(TradeTicketViewModel host, bool value)
    {
        host.IsSelectedTicketAlgoTicket = value;
    }
}
