/*
 * Shows bot representations in a dockable grid, with a header checkbox that decides whether
 * archived bots are listed. The constructor builds the grid with a filter that is re-run whenever
 * the checkbox's ShowArchived value changes, adds a column chooser, and hands the header to the
 * grid to render. InitializeAsync loads the saved layout for TableConfigId, connects the
 * provider's cache and starts auto-saving. StopAsync undoes these steps. TableConfigId is read in
 * InitializeAsync, so SetTableId has to be called before it to take effect.
 */
using System;
using System.Runtime.Serialization;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

[DataContract]
public class BotProtoGridViewModel : GridViewModelBase, IDockableContent
{
    private readonly UIBotRepresentationSource _provider;
    private readonly DataGridConfigurationManager _dataGridConfigurationManager;
    private readonly BotProtoTableHeaderViewModel _headerContent;
    /// <summary>
    /// Each ShowArchived change is mapped to a Unit, and the grid uses that signal to apply
    /// FilterBots to the rows again.
    /// </summary>
    private readonly IObservable<global::System.Reactive.Unit> _reapplySignals;
    private IDisposable? _autoSaveDisposable;

    /// <summary>
    /// This is a required data member, so it is serialized with the view model. A new instance
    /// starts with a fresh Guid until SetTableId or deserialization replaces it.
    /// </summary>
    [DataMember(IsRequired = true)]
    public Guid TableConfigId { get; set; } = Guid.NewGuid();

    public BotProtoGridViewModel(UIBotRepresentationSource provider, DataGridConfigurationManager dataGridConfigurationManager)
    {
        _provider = provider;
        _dataGridConfigurationManager = dataGridConfigurationManager;
        _headerContent = new BotProtoTableHeaderViewModel();

        // Tie filter changes to the checkbox
        _reapplySignals = _headerContent
                          .WhenAnyValue(x => x.ShowArchived)
                          .Select(_ => global::System.Reactive.Unit.Default);

        DataGrid = UIBotRepresentationGridMetadata.CreateDataGrid()
                                                  .WithFilter(FilterBots, _reapplySignals)
                                                  .WithColumnChooser();

        // Give the DataGrid control the checkbox header to render
        DataGrid.HeaderContent = _headerContent;
    }

    public DataGridViewModel<UIBotRepresentation, Guid, UIBotRepresentationViewModel> DataGrid { get; }

    protected override DataGridViewModel DataGridBase => DataGrid;

    /// <summary>
    /// A bot that is not archived always passes. An archived bot passes only while ShowArchived is
    /// true, so with the checkbox cleared, archived bots are hidden.
    /// </summary>
    private bool FilterBots(UIBotRepresentation bot)
    {
        return !bot.IsArchived || _headerContent.ShowArchived;
    }

    public void SetTableId(Guid tableConfigId)
    {
        TableConfigId = tableConfigId;
    }

    public global::System.Threading.Tasks.Task InitializeAsync()
    {
        // The saved configuration is loaded before the cache is connected.
        DataGrid.LoadConfiguration(_dataGridConfigurationManager, TableConfigId)
                .Connect(_provider.Cache);

        // The returned handle is kept so that StopAsync can stop auto-saving before the grid is
        // disposed.
        _autoSaveDisposable = DataGrid.AutoSaveConfiguration(_dataGridConfigurationManager, TableConfigId);
        return global::System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>
    /// Starting needs no work, because the grid is already wired up in InitializeAsync.
    /// </summary>
    public global::System.Threading.Tasks.Task StartAsync()
    {
        return global::System.Threading.Tasks.Task.CompletedTask;
    }

    public global::System.Threading.Tasks.Task StopAsync()
    {
        _autoSaveDisposable?.Dispose();
        DataGrid.Dispose();

        // The header is disposed only if it implements IDisposable.
        if (DataGrid.HeaderContent is IDisposable headerDisposable)
            headerDisposable.Dispose();

        return global::System.Threading.Tasks.Task.CompletedTask;
    }
}
