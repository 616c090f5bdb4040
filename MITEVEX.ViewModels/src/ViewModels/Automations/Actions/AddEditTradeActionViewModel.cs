/*
 * Dialog content for adding or editing one trade action inside an automation. Both public
 * constructors chain to a private one that wires the instrument selector, tickets and information
 * panels to one shared selection service. Each then starts a background load that sets IsLoading
 * back to false when it completes. The dialog's Yes and No handlers read the selected ticket's
 * trade action, wrap it in a TradeActionParametersViewModel and add it to the parent's Actions
 * list, or replace the action being edited.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels.Automations.Actions;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DMA.Header;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.InstrumentInformation;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.WebService.Models;
using System;
using System.Linq;
using System.Threading.Tasks;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;

namespace MITEVEX.ViewModels.ViewModels.Automations.Actions;
public partial class AddEditTradeActionViewModel : ViewModelBase, IAddEditActionViewModel, IDoWorkDialogContent
{
    private readonly AddEditAutomationViewModel _addEditAutomationViewModel;
    /// <summary>
    /// Owned here and shared by all four child view models, so choosing an instrument in one panel
    /// is seen by the others.
    /// </summary>
    private readonly InstrumentSelectionService _selectionService = new();
    /// <summary>
    /// Null in add mode and set only by the edit constructor; DoYesWork uses it to choose between
    /// adding and replacing.
    /// </summary>
    private readonly TradeActionParametersViewModel? _actionToEdit;
    private readonly ITheCurrencyConverter _currencyConverter;

    private AddEditTradeActionViewModel(ApiKeyWithExchangeSource apiKeyWithExchangeSource, ITheCurrencyConverter currencyConverter, IExecutionAlgoHelper executionAlgoHelper, AddEditAutomationViewModel addEditAutomationViewModel, DataGridConfigurationManager dataGridConfigurationManager)
    {
        _addEditAutomationViewModel = addEditAutomationViewModel;
        _currencyConverter = currencyConverter;
        // Add-mode button texts; the edit constructor overwrites them after this constructor has
        // run.
        YesText = "Add and Close";
        NoText = "Add Action";


        InstrumentSelectionButton = new(_selectionService, apiKeyWithExchangeSource, dataGridConfigurationManager);
        // Tickets must be built before the two information panels, because both take its
        // SetQuantityCommand.
        Tickets = new(currencyConverter, executionAlgoHelper, _selectionService, TicketsPurpose.VisualFeedback);
        AccountInformation = new(_selectionService, Tickets.SetQuantityCommand);
        InstrumentInformation = new(_selectionService, Tickets.SetQuantityCommand);

    }


    public AddEditTradeActionViewModel(ApiKeyWithExchangeSource apiKeyWithExchangeSource, ExchangeName defaultExchange, ApiKeyDTO? defaultKey, string defaultSymbol, ITheCurrencyConverter currencyConverter, IExecutionAlgoHelper executionAlgoHelper, AddEditAutomationViewModel addEditAutomationViewModel, DataGridConfigurationManager dataGridConfigurationManager) : this(apiKeyWithExchangeSource, currencyConverter, executionAlgoHelper, addEditAutomationViewModel, dataGridConfigurationManager)
    {
        IsLoading = true;
        // The load is not awaited, so the constructor returns at once and the dialog shows the
        // loading state until the task finishes.
        Task.Run(async () => {
            try
            {
                await InitializeDefaultAsync(defaultExchange, defaultKey, defaultSymbol);
            }
            catch (Exception ex)
            {
                // An exception is only logged here; nothing sets IsLoading back to false on this
                // path.
                await GlobalServices.Logger.Error_UI(ex);
            }
        });
        
    }

    public AddEditTradeActionViewModel(ApiKeyWithExchangeSource apiKeyWithExchangeSource, TradeActionParametersViewModel orderActionParameters, ITheCurrencyConverter currencyConverter, IExecutionAlgoHelper executionAlgoHelper, AddEditAutomationViewModel addEditAutomationViewModel, DataGridConfigurationManager dataGridConfigurationManager) : this(apiKeyWithExchangeSource, currencyConverter, executionAlgoHelper, addEditAutomationViewModel, dataGridConfigurationManager)
    {
        _actionToEdit = orderActionParameters;

        YesText = "Update Action";
        // Edit mode has one confirm action, so no second button text is given.
        NoText = null;

		IsLoading = true;
        Task.Run(async () => {
            try
            {
                await InitializeFromParametersAsync(_actionToEdit);
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex);
            }
        });
    }

    private async Task InitializeFromParametersAsync(TradeActionParametersViewModel orderActionParameters)
    {
        await Tickets.UpdateFromTradeAction(orderActionParameters.GetTradeAction());
        // Both flags are computed separately, so a BuySell value that is neither Buy nor Sell
        // leaves both false. The ticket is filled first, before the flags are set.
        IsBuyOrder = orderActionParameters.BuySell == MITEVEX.Models.EngineModels.BuySell.Buy;
        IsSellOrder = orderActionParameters.BuySell == MITEVEX.Models.EngineModels.BuySell.Sell;

        IsLoading = false;
    }

    private async Task InitializeDefaultAsync(ExchangeName defaultExchange, ApiKeyDTO? defaultAccount, string defaultSymbol)
    {

        // Preselection falls back in order: a non-empty symbol selects that instrument, else a
        // given account is selected, else the exchange. Example: symbol "" with a null account
        // selects defaultExchange.
        if (!string.IsNullOrEmpty(defaultSymbol))
        {
            var instrumentVM = await DesktopServices.InstrumentsService.GetInstrumentViewModel(defaultSymbol, defaultExchange, defaultAccount);
            await _selectionService.Select(instrumentVM);
        }
        else if (defaultAccount != null)
        {
            await _selectionService.Select(defaultAccount, true, false);
        }
        else
        {
            await _selectionService.Select(defaultExchange, true, false);
        }

        IsLoading = false;
    }

    [ObservableProperty]
    public partial bool IsLoading { get; set; }
    [ObservableProperty]
    public partial bool IsBuyOrder { get; set; }
    [ObservableProperty]
    public partial bool IsSellOrder { get; set; }

    public InstrumentSelectionButtonViewModel InstrumentSelectionButton { get; init; }
    public TicketsViewModel Tickets { get; init; }
    public AccountInformationViewModel AccountInformation { get; init; }
    public InstrumentInformationViewModel InstrumentInformation { get; init; }

    public async Task<(bool IsValid, ActionParametersViewModelBase? Parameters)> TryCreateActionParameters()
    {
        // Throws rather than returning invalid; both dialog handlers catch this and log it.
        if (Tickets.SelectedTradeTicket == null) { throw new InvalidOperationException("No trade ticket selected."); }
        var success = await Tickets.SelectedTradeTicket.TryGetTradeAction();
        if(!success.IsValid)
        {
            return (false,null);
        }

        // A valid result must carry a trade action; a null one is treated as an error.
        var ta = success.TradeAction ?? throw new InvalidOperationException("Trade Action is null but TryGetTradeAction returned IsValid == true");

        // Only place-order actions are tagged with the automations-ticket creation source; other
        // trade actions are wrapped unchanged.
        if (ta is PlaceOrderTradeAction orderTA)
            (orderTA.Order).AddOrderCreationSource(OrderCreationSource.AddAutomationsTicket);

        return (true, new TradeActionParametersViewModel(ta, _currencyConverter));

    }

    public string YesText { get; init; }
    public string NoText { get; init; }
    public string CancelText { get => "Cancel"; }

    public async Task<DialogResult> DoYesWork()
    {
        try
        {
            // Any exception thrown while building the parameters is caught below, logged, and
            // turned into Cancel.
            var (IsValid, Parameters) = await TryCreateActionParameters();

            if (!IsValid) return DialogResult.Cancel;

            var parameters = Parameters ?? throw new InvalidOperationException("ActionParametersViewModelBase is null but CreateActionParameters returned IsValid == true");

            //add or update
            if (_actionToEdit == null)
            {
                _addEditAutomationViewModel.Actions.Add(parameters);
            }
            else
            {
                // IndexOf finds the old entry in the parent's list. If it is not found (index -1),
                // nothing is added or disposed, yet Yes is still returned.
                var index = _addEditAutomationViewModel.Actions.IndexOf(_actionToEdit);
                if (index >= 0)
                {
                    _addEditAutomationViewModel.Actions[index] = parameters;
                    // The replaced view model is disposed only after the list no longer refers to
                    // it.
                    _actionToEdit.Dispose();
                }
            }
            return DialogResult.Yes;
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(DoYesWork));
            return DialogResult.Cancel;
        }
    }


    public async Task<DialogResult> DoNoWork()
    {
        try
        {
            var (IsValid, Parameters) = await TryCreateActionParameters();

            if (!IsValid) return DialogResult.Cancel;

            var parameters = Parameters ?? throw new InvalidOperationException("ActionParametersViewModelBase is null but CreateActionParameters returned IsValid == true");
            // Unlike DoYesWork, this always appends, even in edit mode.
            _addEditAutomationViewModel.Actions.Add(parameters);

        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(DoNoWork));
        }

        // Cancel is returned on every path, including after a successful add.
        return DialogResult.Cancel;
    }

    public void Dispose()
    {
        // Children are disposed before the selection service they were built with.
        AccountInformation.Dispose();
        InstrumentInformation.Dispose();
        Tickets.Dispose();
        InstrumentSelectionButton.Dispose();
        _selectionService.Dispose();
    }
}
