/*
 * Lets a developer pick a sim exchange instrument and edit its metadata. Refreshing copies each
 * instrument's configuration into _configsBySymbol, then rebuilds the symbol list on the UI
 * thread; selecting a symbol loads that cached configuration into InstrumentEditor and enables the
 * update command. Updating sends the editor's built configuration to the sim exchange and stores
 * it in the cache too. The cache must be filled before SelectedSymbol is set, because the change
 * hook reads it.
 */
using System;
using System.Collections.Generic;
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

public partial class DevToolsSimExchangeInstrumentChangesTabViewModel : ObservableObject
{
    public DevToolsSimExchangeInstrumentChangesTabViewModel()
    {
        RefreshCommand = ReactiveCommand.CreateFromTask(RefreshSimInstruments);
        UpdateInstrumentCommand = ReactiveCommand.CreateFromTask(
            UpdateInstrument,
            this.WhenAnyValue(x => x.CanUpdate));

        // Not awaited, so the list may still be empty when the constructor returns.
        RefreshSimInstruments();
    }

    public ObservableCollection<string> SimSymbols { get; } = new();

    public SimExchangeInstrumentEditorViewModel InstrumentEditor { get; } =
        new()
        {
            // The dev tool edits the metadata fields only, not the currency assignments.
            CurrenciesEditable = false
        };

    [ObservableProperty]
    private string? _selectedSymbol;

    [ObservableProperty]
    public partial bool CanUpdate { get; set; }

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public ICommand RefreshCommand { get; }
    public ICommand UpdateInstrumentCommand { get; }

    /// <summary>
    /// Symbol-keyed copy of the instrument configurations from the last refresh plus any saved
    /// edits; the selection hook reads from it.
    /// </summary>
    private readonly Dictionary<string, SimExchangeInstrumentConfiguration> _configsBySymbol = new();

    private async Task RefreshSimInstruments()
    {
        try
        {
            var exchangeBob = await DesktopServices.Subway.GetBob(
                ExchangeName.SimExchange,
                ExchangeSite.None,
                initAndCache: false);

            if (exchangeBob is not SimExchangeBob bob)
            {
                StatusMessage = "Sim exchange is not available.";
                return;
            }

            var config = bob.GetCurrentSimExchangeConfig();

            // Cleared and refilled on each refresh, so removed instruments drop out; with
            // duplicate symbols the later entry overwrites the earlier one.
            _configsBySymbol.Clear();

            foreach (var entry in config.SimExchangeInstruments)
            {
                _configsBySymbol[entry.SimulationConfiguration.Symbol] =
                    entry.SimExchangeInstrumentConfiguration;
            }

            // Built from the keys, so each symbol appears once.
            var symbols = _configsBySymbol.Keys.OrderBy(x => x).ToList();
            var previouslySelected = SelectedSymbol;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                SimSymbols.Clear();

                foreach (var s in symbols)
                {
                    SimSymbols.Add(s);
                }

                // Keep the selection only if it still exists, otherwise clear it.
                SelectedSymbol = previouslySelected is not null && _configsBySymbol.ContainsKey(previouslySelected)
                    ? previouslySelected
                    : null;
            });
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error(ex, nameof(RefreshSimInstruments));
        }
    }

    private async Task UpdateInstrument()
    {
        try
        {
            if (SelectedSymbol is null)
            {
                return;
            }

            var exchangeBob = await DesktopServices.Subway.GetBob(
                ExchangeName.SimExchange,
                ExchangeSite.None,
                initAndCache: false);

            if (exchangeBob is not SimExchangeBob bob)
            {
                StatusMessage = "Sim exchange is not available.";
                return;
            }

            var symbol = SelectedSymbol;

            // The cache is updated only after this call succeeds; if it throws, the cached values
            // stay as before.
            await bob.UpdateInstrumentMetadataOnSimExchange(symbol, InstrumentEditor.Build());

            // Refresh the local cache so switching away and back shows the saved values.
            _configsBySymbol[symbol] = InstrumentEditor.Build();

            StatusMessage = $"Updated metadata for {symbol}.";
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error(ex, nameof(UpdateInstrument));
        }
    }

    partial void OnSelectedSymbolChanged(string? value)
    {
        // For an unknown or null symbol the editor keeps whatever it last loaded, but the update
        // command is disabled.
        if (value is not null && _configsBySymbol.TryGetValue(value, out var config))
        {
            InstrumentEditor.LoadFrom(config);
            CanUpdate = true;
        }
        else
        {
            CanUpdate = false;
        }
    }
}
