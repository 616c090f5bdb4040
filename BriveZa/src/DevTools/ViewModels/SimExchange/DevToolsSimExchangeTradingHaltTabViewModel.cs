/*
 * Lets a developer view and toggle a per-symbol trading-halt flag on the simulated exchange.
 * Construction and Refresh fetch the sim exchange and rebuild a cache of each symbol's halted flag
 * from its current config. They then repopulate the symbol list on the UI thread, keeping the
 * prior selection if it still exists. Halt and Resume send the flag to the exchange, then update
 * the cache and status text; selection changes read the halted state from that cache.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Engine.Exchanges.SimExchange;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using System.Windows.Input;

namespace BriveZa.DevTools.ViewModels.SimExchange;

/// <summary>
/// Tab for per-instrument trading halt.
/// </summary>
public partial class DevToolsSimExchangeTradingHaltTabViewModel : ObservableObject
{
    public ObservableCollection<string> SimSymbols { get; } = new();

    /// <summary>
    /// Rebuilt on each refresh and patched after each successful halt or resume, so selection
    /// changes need no exchange call.
    /// </summary>
    private readonly Dictionary<string, bool> _haltedBySymbol = new();

    [ObservableProperty]
    public partial string SelectedSymbol { get; set; }

    [ObservableProperty]
    public partial bool CanActOnSelection { get; set; }

    [ObservableProperty]
    public partial bool IsSelectedInstrumentHalted { get; set; }

    [ObservableProperty]
    public partial string StatusMessage { get; set; } = string.Empty;

    public ICommand RefreshCommand { get; }

    public ICommand HaltCommand { get; }

    public ICommand ResumeCommand { get; }

    public DevToolsSimExchangeTradingHaltTabViewModel()
    {
        RefreshCommand = ReactiveCommand.CreateFromTask(RefreshSimInstruments);
        // Both commands are enabled only while CanActOnSelection is true, which means a symbol is
        // selected.
        HaltCommand = ReactiveCommand.CreateFromTask(HaltTrading, this.WhenAnyValue(x => x.CanActOnSelection));
        ResumeCommand = ReactiveCommand.CreateFromTask(ResumeTrading, this.WhenAnyValue(x => x.CanActOnSelection));

        // The initial load is not awaited; errors are logged inside RefreshSimInstruments.
        _ = RefreshSimInstruments();
    }

    partial void OnSelectedSymbolChanged(string value)
    {
        CanActOnSelection = value != null;
        IsSelectedInstrumentHalted = value != null
            && _haltedBySymbol.TryGetValue(value, out bool halted)
            && halted;
    }

    private async Task RefreshSimInstruments()
    {
        try
        {
            SimExchangeBob simBob = await GetSimExchangeBob();
            if (simBob == null)
            {
                StatusMessage = "Sim exchange is not available.";
                return;
            }

            var instruments = simBob.GetCurrentSimExchangeConfig().SimExchangeInstruments
                .OrderBy(e => e.SimulationConfiguration.Symbol)
                .ToList();

            // If two instruments share a symbol, they collapse to one entry and the last one wins.
            _haltedBySymbol.Clear();
            foreach (var inst in instruments)
            {
                _haltedBySymbol[inst.SimulationConfiguration.Symbol] = inst.SimulationConfiguration.TradingHalted;
            }

            var symbols = _haltedBySymbol.Keys.ToList();
            // Captured so the selection can be restored after the list is rebuilt. For example, if
            // "ABC" was selected and is still configured, it stays selected; otherwise the
            // selection becomes null.
            string previouslySelected = SelectedSymbol;

            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                SimSymbols.Clear();
                foreach (string symbol in symbols)
                    SimSymbols.Add(symbol);

                SelectedSymbol = previouslySelected != null && _haltedBySymbol.ContainsKey(previouslySelected)
                    ? previouslySelected
                    : null;

                // Set explicitly because an unchanged selection does not trigger
                // OnSelectedSymbolChanged, so the flag would keep a stale value after the cache
                // was reloaded.
                IsSelectedInstrumentHalted = SelectedSymbol != null
                    && _haltedBySymbol.TryGetValue(SelectedSymbol, out bool halted)
                    && halted;
            });
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error(ex, "RefreshSimInstruments");
        }
    }

    private Task HaltTrading() => SetTradingHalted(true);
    private Task ResumeTrading() => SetTradingHalted(false);

    private async Task SetTradingHalted(bool halted)
    {
        try
        {
            if (SelectedSymbol == null)
            {
                return;
            }

            SimExchangeBob simBob = await GetSimExchangeBob();
            if (simBob == null)
            {
                StatusMessage = "Sim exchange is not available.";
                return;
            }

            // Copied before the await so the cache and message refer to the symbol actually sent,
            // even if the selection changes meanwhile.
            string symbol = SelectedSymbol;
            await simBob.SetSimulationTradingHaltedOnSimExchange(symbol, halted);
            // Reached only if the exchange call did not throw; on failure the cache and status
            // stay unchanged and only a log entry is written.
            _haltedBySymbol[symbol] = halted;
            IsSelectedInstrumentHalted = halted;
            StatusMessage = halted
                ? $"Halted generated trading for {symbol}."
                : $"Resumed generated trading for {symbol}.";
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error(ex, "SetTradingHalted");
        }
    }

    private static async Task<SimExchangeBob> GetSimExchangeBob()
    {
        var bob = await DesktopServices.Subway.GetBob(MITEVEX.WebService.Models.ExchangeName.SimExchange, MITEVEX.WebService.Models.ExchangeSite.UsProd, false);
        // Null when the lookup returns no SimExchangeBob; callers report this as the sim exchange
        // being unavailable.
        return bob as SimExchangeBob;
    }
}
