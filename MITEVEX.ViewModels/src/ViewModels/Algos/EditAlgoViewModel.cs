/*
 * Builds dialog content that prefills an algo order ticket from an existing algo trade action and,
 * on confirmation, creates a new session algo from it. The constructor wires the instrument
 * button, tickets, account and instrument panels around one shared selection service. It then
 * starts a background prefill that resolves the instrument, selects it and fills the tickets. The
 * Yes path creates the algo and starts it, the No path only creates it, and the Cancel result
 * covers failure in either path. Dispose releases the child view models and then the shared
 * service.
 */
#nullable disable

using Avalonia.Media.Imaging;
using DynamicData;
using DynamicData.Binding;
using DynamicData.PLinq;
using ReactiveUI;
using Serilog;
using System;
using System.Data;
using System.Linq;
using System.Net.Http.Json;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Transactions;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Enums;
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

namespace MITEVEX.ViewModels.ViewModels.Algos
{
    public class EditAlgoViewModel : ViewModelBase, IDoWorkDialogContent
    {
        private readonly IExecutionAlgoHelper _executionAlgoHelper;
        /// <summary>
        /// Shared by all four child view models, so one selection updates every panel.
        /// </summary>
        private readonly InstrumentSelectionService _selectionService = new(null);

        public string YesText => "Create & Start";
        public string NoText => "Create";
        public string CancelText => "Cancel";

        public InstrumentSelectionButtonViewModel InstrumentSelectionButton { get; init; }
        public TicketsViewModel Tickets { get; init; }
        public AccountInformationViewModel AccountInformation { get; init; }
        public InstrumentInformationViewModel InstrumentInformation { get; init; }

        public EditAlgoViewModel(
            ApiKeyWithExchangeSource apiKeyWithExchangeSource,
            ITheCurrencyConverter currencyConverter,
            IExecutionAlgoHelper executionAlgoHelper,
            AlgoTradeAction tradeAction,
            DataGridConfigurationManager dataGridConfigurationManager
        ) : base()
        {
            _executionAlgoHelper = executionAlgoHelper;

            InstrumentSelectionButton = new InstrumentSelectionButtonViewModel(_selectionService, apiKeyWithExchangeSource, dataGridConfigurationManager, null);
            Tickets = new TicketsViewModel(currencyConverter, _executionAlgoHelper, _selectionService, TicketsPurpose.EditAlgoOrder);
            // Both panels receive the tickets' quantity command, so actions in either panel write
            // into the ticket.
            AccountInformation = new AccountInformationViewModel(_selectionService, Tickets.SetQuantityCommand);
            InstrumentInformation = new InstrumentInformationViewModel(_selectionService, Tickets.SetQuantityCommand);

            // The constructor returns without waiting; the instrument and ticket values arrive
            // later through the selection service and Tickets.
            _ = Task.Run(async () => await InitializeAsync(tradeAction)); // <-- Fire and forget
        }

        // Prefill as much as you can
        private async Task InitializeAsync(AlgoTradeAction orderActionParameters)
        {
            // The instrument must come prior to anything to allow futures to validate some properties against tick size properly.
            var selectedInstrument = await DesktopServices.InstrumentsService.GetInstrumentViewModel(orderActionParameters.SymbolSW,
                                                                                                     orderActionParameters.ExchangeName,
                                                                                                     orderActionParameters.ApiKeyDTO);
            // Selecting through the shared service lets every panel see the instrument before the
            // ticket fields are filled.
            await _selectionService.Select(selectedInstrument);

            await Tickets.UpdateFromTradeAction(orderActionParameters);
        }

        #region IDoWorkDialogContent

        /// <summary>
        /// Returns Yes only if creation succeeded and Start completed; a reported creation failure
        /// or any exception, including one from Start, yields Cancel.
        /// </summary>
        public async Task<DialogResult> DoYesWork()
        {
            try
            {
                (bool success, ISessionAlgo algo) = await CreateNewSessionAlgo();
                if (!success)
                {
                    return DialogResult.Cancel;
                }

                // A success flag with a null algo is turned into an exception so the catch below
                // logs it and returns Cancel.
                if (algo == null)
                {
                    throw new NullReferenceException("Not expecting session algo to be null if creation result is success");
                }

                await algo.Start();

                return DialogResult.Yes;
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, "DoYesWork");
                return DialogResult.Cancel;
            }
        }

        /// <summary>
        /// Same creation path as DoYesWork but leaves the algo unstarted, returning No on success.
        /// </summary>
        public async Task<DialogResult> DoNoWork()
        {
            try
            {
                (bool success, ISessionAlgo algo) = await CreateNewSessionAlgo();
                if (!success)
                {
                    return DialogResult.Cancel;
                }

                return DialogResult.No;
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, "DoNoWork");
                return DialogResult.Cancel;
            }
        }

        /// <summary>
        /// Gives (false, null) when the ticket cannot yield a trade action or Create reports
        /// failure, and throws when the action is missing, not an algo action, or the algo cannot
        /// be instantiated; both callers map throws to Cancel.
        /// </summary>
        private async Task<(bool, ISessionAlgo)> CreateNewSessionAlgo()
        {
            TradeAction tradeAction = null;

            // With no selected ticket, tradeAction stays null, so the type check below throws with
            // "NULL" in the message.
            if (Tickets.SelectedTradeTicket != null)
            {
                (bool success, tradeAction) = await Tickets.SelectedTradeTicket.TryGetTradeAction();
                if (!success)
                {
                    return (false, null);
                }
            }

            if (tradeAction is not AlgoTradeAction algoAction)
            {
                throw new Exception($"Cannot clone algo into a place order. new trade action is {tradeAction?.GetType().Name ?? "NULL"}");
            }

            (bool instantiateSucceeded, ISessionAlgo algo, ExecutionAlgoParameters _) = await _executionAlgoHelper.InstantiateSessionAlgo(algoAction.AlgoName,
                                                                                                                                         tradeAction.ApiKeyDTO.UniqueId);
            // Instantiation uses the algo name and the API key's unique id; a false flag or null
            // algo both count as failure here.
            if (!instantiateSucceeded || algo == null)
            {
                throw new Exception($"Unable to Instantiate algo from {algoAction.AlgoName}");
            }

            // This dialog is for creating new algos only
            var algoCreateResult = await algo.Create(algoAction.Parameters, OrderCreationSource.StopEditing);
            // A failed Create is reported as (false, null) rather than thrown, so the caller
            // returns Cancel without logging.
            if (!algoCreateResult.Success)
            {
                return (false, null);
            }

            return (true, algo);
        }

        /// <summary>
        /// Child view models are released before the selection service they were all given.
        /// </summary>
        public void Dispose()
        {
            InstrumentSelectionButton.Dispose();
            AccountInformation.Dispose();
            InstrumentInformation.Dispose();
            Tickets.Dispose();

            _selectionService.Dispose();
        }

        #endregion IDoWorkDialogContent
    }
}
