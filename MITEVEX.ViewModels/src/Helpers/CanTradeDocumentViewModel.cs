/*
 * Lets a document's content ask for a new DMA dashboard for a symbol and exchange. The constructor
 * assigns the generated CreateNewDMACommand to the content's RequestInstrumentCommand, so a trade
 * request raised by the content runs CreateNewDMA on this document. That method checks three
 * things in turn: that the exchange is permissioned, that the instrument exists, and that it is
 * tradeable. It then makes sure an API key id is known, and only after that asks the dashboard
 * manager to add the dashboard. The first failed check ends the request.
 */
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DMA;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.Helpers;

/// <summary>
/// Provides a base class for any document view model whose content needs to request a new instrument.
/// </summary>
public abstract partial class CanTradeDocumentViewModel<T> : DocumentViewModel<T> 
    where T : IDockableContent, ICanRequestToTrade
{
    private readonly DashboardManager _dashboardManager;
    private readonly ITabManager _tabManager;

    public CanTradeDocumentViewModel(DashboardManager dashboardManager, T content, ITabManager tabManager, string title, string? iconName = null) 
        : base(content, title, iconName)
    {
        _dashboardManager = dashboardManager;
        _tabManager = tabManager;
        // CreateNewDMACommand is generated from the RelayCommand attribute on CreateNewDMA, and
        // assigning it here replaces any command the content already held.
        content.RequestInstrumentCommand = CreateNewDMACommand;
    }

    [RelayCommand]
    private async Task CreateNewDMA(IRequestDMAParameters param)
    {
        try
        {
            if (!DesktopServices.Credentials.GetPermissionedCateredForExchanges().Contains(param.Exchange))
            {
                await DesktopServices.WindowDialogService.ShowDialog("Instrument Unavailable", $"{param.Exchange} is currently not supported.", "OK");
                return;
            }

            var instrument = await DesktopServices.InstrumentsService.GetInstrumentViewModel(param.SymbolSW, param.Exchange);

            if (instrument == null)
            {
                await DesktopServices.WindowDialogService.ShowDialog("Instrument Unavailable", $"{param.SymbolSW} could not be found. {Environment.NewLine}{Environment.NewLine}It may no longer be listed on {param.Exchange}.", "OK");
                return;
            }

            if (!instrument.Instrument.SWInstrumentTradeable)
            {
                await DesktopServices.WindowDialogService.ShowDialog("Instrument Unavailable", $"{param.SymbolSW} is currently not tradeable on {param.Exchange}", "OK");
                return;
            }

            // If the parameters carry no key id, DMAViewModel.TryGetAPIKeyForExchange is asked for
            // one, and an unsuccessful result ends the request without a dialog from this method.
            var apiKeyUniqueId = param.ApiKeyUniqueId;
            if (string.IsNullOrEmpty(apiKeyUniqueId))
            {
                var (success, key) = await DMAViewModel.TryGetAPIKeyForExchange(param.Exchange, null);
                if (!success)
                {
                    return;
                }

                // A successful lookup can still give a null key, and then a null id is passed on
                // to the dashboard manager.
                apiKeyUniqueId = key?.UniqueId;
            }

            await _dashboardManager.AddNewDMADashBoard(_tabManager, param.SymbolSW, param.Exchange, apiKeyUniqueId, this);
        }
        catch (Exception ex)
        {
            // Any exception from the checks or the dashboard creation is logged through the UI
            // error logger and does not escape the async command.
            await GlobalServices.Logger.Error_UI(ex, nameof(CreateNewDMA));
        }
    }
}
