/*
 * Holds the watchlist data grid and its saved layout, and acts as dockable content that can
 * request trades. The constructor builds the grid with a column chooser and assigns a fresh
 * configuration ID. InitializeAsync installs the add-item header, loads the stored layout under
 * that ID, binds the grid to the provider's cache and starts auto-saving. StopAsync releases what
 * InitializeAsync set up. InitializeAsync is expected to run before StopAsync, since the auto-save
 * handle is only created there.
 */
using System.Runtime.Serialization;
using System.Windows.Input;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.UIModels.Watchlist;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;
using VirtualGrid.Avalonia.ViewModels;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MITEVEX.ViewModels.ViewModels.Watchlist;

[DataContract]
public partial class WatchlistGridViewModel : GridViewModelBase, IDockableContent, ICanRequestToTrade
{
    private WatchlistDTOSource _provider;
    private DataGridConfigurationManager _dataGridConfigurationManager;
    private IFavouriteInstrumentsService _favouriteInstrumentsService;

    public const string Header = "Watchlist";
    public const string IconKey = "iconWatchlist";
    /// <summary>
    /// Set only by InitializeAsync, so it stays null if StopAsync runs before initialization.
    /// </summary>
    private IDisposable? _autoSaveDisposable;

    public WatchlistGridViewModel(WatchlistDTOSource provider, DataGridConfigurationManager dataGridConfigurationManager, IFavouriteInstrumentsService favouriteInstrumentsService)
    {
        _provider = provider;
        _dataGridConfigurationManager = dataGridConfigurationManager;
        _favouriteInstrumentsService = favouriteInstrumentsService;

        DataGrid = SWWatchlistGridMetadata.CreateDataGrid().WithColumnChooser();

        // As a required data member this ID is part of the serialized state, and it keys both
        // loading and auto-saving of the grid layout.
        TableConfigId = Guid.NewGuid();
    }

    public DataGridViewModel<WatchlistItem, int, WatchlistItemViewModel> DataGrid { get; }

    protected override DataGridViewModel DataGridBase => DataGrid;

    [DataMember(IsRequired = true)]
    public Guid TableConfigId { get; set; }

    /// <summary>
    /// The toolkit's generated setter raises change notification, so bound menus update when the
    /// command is replaced.
    /// </summary>
    [ObservableProperty]
    public partial ICommand? RequestInstrumentCommand { get; set; }
    public string? RequestInstrumentMenuHeader { get; set; }

    public Task InitializeAsync()
    {
        DataGrid.HeaderContent = new WatchlistAddItemViewModel(_favouriteInstrumentsService);
        // The saved layout is applied before the grid is connected to the provider's cache.
        DataGrid.LoadConfiguration(_dataGridConfigurationManager, TableConfigId).Connect(_provider.Cache);
        _autoSaveDisposable = DataGrid.AutoSaveConfiguration(_dataGridConfigurationManager, TableConfigId);

        return Task.CompletedTask;
    }

    public Task StartAsync() => Task.CompletedTask;
    public Task StopAsync()
    {
        // The auto-save subscription is disposed before the grid it saves from.
        _autoSaveDisposable?.Dispose();
        DataGrid.Dispose();
        // Header content is disposed only when it implements IDisposable.
        if (DataGrid.HeaderContent is IDisposable dispose) dispose.Dispose();
        return Task.CompletedTask;
    }
}
