/*
 * Lists the sim exchange's instrument symbols and lets a developer mark the selected one not
 * tradable or delist it. Selecting a symbol sets CanActOnSelection through the change hook, which
 * enables both action commands. Each action looks up the sim exchange through Subway, writes the
 * outcome to StatusMessage, and logs and swallows exceptions.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI.Binding;
using ReactiveUI;
using MITEVEX.Engine.Exchanges.SimExchange;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.WebService.Models;

namespace BriveZa.DevTools.ViewModels.SimExchange;

public partial class DevToolsSimExchangeDelistingTabViewModel : ObservableObject
{
    public DevToolsSimExchangeDelistingTabViewModel()
    {
        RefreshCommand = ReactiveCommand.CreateFromTask(RefreshSimInstruments);

        // Both action commands observe CanActOnSelection, so they stay disabled until a symbol is
        // selected and disable again when the selection is cleared.
        MarkNotTradableCommand = ReactiveCommand.CreateFromTask(
            MarkNotTradable,
            this.WhenAnyValue(x => x.CanActOnSelection));

        DelistCommand = ReactiveCommand.CreateFromTask(
            Delist,
            this.WhenAnyValue(x => x.CanActOnSelection));

        // Starts the first load without awaiting it, so the constructor returns before SimSymbols
        // is filled.
        RefreshSimInstruments();
    }

    public ObservableCollection<string> SimSymbols { get; } = new();

    [ObservableProperty]
    private string? _selectedSymbol;

    [ObservableProperty]
    public partial bool CanActOnSelection { get; set; }

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public ICommand RefreshCommand { get; }
    public ICommand MarkNotTradableCommand { get; }
    public ICommand DelistCommand { get; }

    private async Task RefreshSimInstruments()
    {
        try
        {
            var bob = await GetSimExchangeBob();
            if (bob == null)
            {
                StatusMessage = "Sim exchange is not available.";
                return;
            }

            // Reads the symbols from the current config and sorts them, so the list order does not
            // depend on the config's order.
            var config = bob.GetCurrentSimExchangeConfig();
            var symbols = config.SimExchangeInstruments
                .Select(e => e.SimulationConfiguration.Symbol)
                .OrderBy(s => s)
                .ToList();

            // Captured before the list is rebuilt; e.g. if ABC was selected and has just been
            // delisted, it is absent from symbols and the selection becomes null.
            var previouslySelected = SelectedSymbol;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                SimSymbols.Clear();

                foreach (var s in symbols)
                {
                    SimSymbols.Add(s);
                }

                // Keep the selection only if it still exists, otherwise clear it so the
                // action buttons disable themselves.
                SelectedSymbol = previouslySelected is not null && symbols.Contains(previouslySelected)
                    ? previouslySelected
                    : null;
            });
        }
        catch (Exception ex)
        {
            // A failure leaves the list and the status as they were; only the log records it.
            await GlobalServices.Logger.Error(ex, nameof(RefreshSimInstruments));
        }
    }

    private async Task MarkNotTradable()
    {
        try
        {
            if (SelectedSymbol is null)
            {
                return;
            }

            var bob = await GetSimExchangeBob();
            if (bob == null)
            {
                StatusMessage = "Sim exchange is not available.";
                return;
            }

            // Copied into a local so the call and the status message name the same symbol even if
            // the selection changes while awaiting.
            var symbol = SelectedSymbol;
            await bob.SetInstrumentTradeableOnSimExchange(symbol, false);
            StatusMessage = $"Marked {symbol} as not tradable.";
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error(ex, nameof(MarkNotTradable));
        }
    }

    private async Task Delist()
    {
        try
        {
            if (SelectedSymbol is null)
            {
                return;
            }

            var bob = await GetSimExchangeBob();
            if (bob == null)
            {
                StatusMessage = "Sim exchange is not available.";
                return;
            }

            var symbol = SelectedSymbol;
            await bob.DelistInstrumentFromSimExchange(symbol);
            StatusMessage = $"Delisted {symbol}.";

            // Reloads so the delisted symbol leaves the list, which also clears the selection and
            // disables the buttons.
            await RefreshSimInstruments();
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error(ex, nameof(Delist));
        }
    }

    private static async Task<SimExchangeBob?> GetSimExchangeBob()
    {
        var exchangeBob = await DesktopServices.Subway.GetBob(
            ExchangeName.SimExchange,
            ExchangeSite.None,
            initAndCache: false);

        // The as-cast yields null when the lookup returns nothing or an exchange of another type;
        // callers treat both as unavailable.
        return exchangeBob as SimExchangeBob;
    }

    partial void OnSelectedSymbolChanged(string? value)
    {
        CanActOnSelection = value is not null;
    }
}
