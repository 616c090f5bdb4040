/*
 * Builds the Sim Exchange dev tool as a window of five tabs, each created once in the constructor
 * and exposed as a read-only property for the view to bind, with SelectedTabIndex tracking which
 * tab is shown.
 */
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DevTools;
using System;
using System.Reactive.Disposables;
using MITEVEX.Utilities;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BriveZa.DevTools.ViewModels.SimExchange;

[DevToolName("Sim Exchange")]
public partial class DevToolsSimExchangeViewModel : DevToolViewModelBase, IDisposable
{
    public override bool ShowAsDialog => false;

    public override bool CanMaximize => true;

    /// <summary>
    /// Starts at 0, the int default, until the view changes it.
    /// </summary>
    [ObservableProperty]
    public partial int SelectedTabIndex { get; set; }

    public DevToolsSimExchangeSetupTabViewModel SetupTab { get; }
    public DevToolsSimExchangeInstrumentChangesTabViewModel InstrumentChangesTab { get; }
    public DevToolsSimExchangeTradingHaltTabViewModel TradingHaltTab { get; }
    public DevToolsSimExchangeDelistingTabViewModel DelistingTab { get; }
    public DevToolsSimExchangePersistenceTabViewModel PersistenceTab { get; }

    /// <summary>
    /// Every tab is created once here and lives as long as this view model.
    /// </summary>
    public DevToolsSimExchangeViewModel(InstrumentSelectionService selectionService, ApiKeyWithExchangeSource apiKeyViewModelProvider, VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration.DataGridConfigurationManager dataGridConfigurationManager, MITEVEX.Utilities.FilePathService.IFilePathService filePathService)
        : base(new DialogSize(1024, 768))
    {
        // Receives the selection, API key and grid configuration services; no other tab is given
        // them.
        SetupTab = new DevToolsSimExchangeSetupTabViewModel(selectionService, apiKeyViewModelProvider, dataGridConfigurationManager);
        // The instrument changes, trading halt and delisting tabs take no constructor arguments.
        InstrumentChangesTab = new DevToolsSimExchangeInstrumentChangesTabViewModel();
        // Constructing this tab immediately starts loading the sim instruments.
        TradingHaltTab = new DevToolsSimExchangeTradingHaltTabViewModel();
        DelistingTab = new DevToolsSimExchangeDelistingTabViewModel();
        // Only the persistence tab is handed the file path service.
        PersistenceTab = new DevToolsSimExchangePersistenceTabViewModel(filePathService);
    }

    public void Dispose()
    {
        // The setup tab is the only tab disposed with this view model.
        SetupTab.Dispose();
    }
}
