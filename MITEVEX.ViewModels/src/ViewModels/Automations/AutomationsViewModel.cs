/*
 * Shows automations in a virtual grid and builds a detail view model for the single selected row.
 * The constructor wires the grid and its header to the shared automation source. InitializeAsync
 * copies the request-instrument command and menu header, applies the table id, sort and layout,
 * and then initializes the grid. StartAsync subscribes to prefiltered grid changes and to
 * selection events before starting the grid, and StopAsync removes both, so selection tracking
 * runs only between those two calls.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.Interfaces.Automations;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.Services;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows.Input;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.Automations;


[DataContract]
public partial class AutomationsViewModel : ViewModelBase, IDockableContent, ICanRequestToTrade
{
    public const string Header = "Automations";
    public const string IconKey = "iconAutomations";

    /// <summary>
    /// The same source is handed to the grid, its header and each AutomationViewModel built on
    /// selection.
    /// </summary>
    private readonly UIAutomationRepresentationSource _source;

    /// <summary>
    /// Disposed and replaced on every StartAsync and cleared on StopAsync, so only one change
    /// subscription is live at a time.
    /// </summary>
    private IDisposable? _automationPrefilteredDataChanged;

    [ObservableProperty]
    public partial AutomationGridViewModel AutomationGrid { get; private set; }

    [ObservableProperty]
    public partial AutomationViewModel? SelectedAutomation { get; private set; }

    [ObservableProperty]
    public partial bool IsEmptySelection { get; private set; } = true;

    public ICommand? RequestInstrumentCommand { get; set; }

    public string? RequestInstrumentMenuHeader { get; set; }

    /// <summary>
    /// Each instance gets a new Guid unless one is restored by serialization. InitializeAsync
    /// passes it to SetTableId, so a restored value must be in place before that call.
    /// </summary>
    [DataMember(IsRequired = true)]
    public Guid TableConfigId { get; set; } = Guid.NewGuid();

    public AutomationsViewModel(DataGridConfigurationManager gridConfigurationManager, UIAutomationRepresentationSource source)
    {
        _source = source;

        AutomationGrid = new AutomationGridViewModel(source, gridConfigurationManager);
        AutomationGrid.DataGrid.HeaderContent = new AutomationsTableHeaderViewModel(AutomationGrid, source, gridConfigurationManager);
    }

    /// <summary>
    /// Rebuilds SelectedAutomation from scratch on each change. Being async void, it logs any
    /// exception instead of letting it reach the event raiser.
    /// </summary>
    private async void OnSelectionChanged(object? sender, EventArgs e)
    {
        try
        {
            // Save current automation grid selected index because changing SelectedAutomation will reset it to 0.
            var index = SelectedAutomation?.SelectedIndex;

            SelectedAutomation?.Dispose(); // Dispose must be out of the dispatcher.

            var selectedRows = AutomationGrid.DataGrid.SelectedRows.ToList();

            // Zero selected rows or two or more selected rows both count as an empty selection.
            if (selectedRows.Count != 1)
            {
                IsEmptySelection = true;
                SelectedAutomation = null;
                return;
            }

            var worker = selectedRows.SingleOrDefault()?.Row?.AutomationWorker;
            var automation = selectedRows.SingleOrDefault()?.Row;

            // A row without a worker, or with an empty AutomationId, is treated like no selection.
            if (worker == null || automation == null || automation.AutomationId == Guid.Empty)
            {
                IsEmptySelection = true;
                SelectedAutomation = null;
                return;
            }

            SelectedAutomation = new AutomationViewModel(_source, automation.AutomationId, worker, true);

            // Carries the previous detail view's index over, so an index of 2 stays 2 after
            // switching rows.
            if (index.HasValue)
            {
                SelectedAutomation.SelectedIndex = index.Value;
            }

            IsEmptySelection = false;
        }
        catch (Exception e2)
        {
            await MITEVEX.Utilities.GlobalServices.Logger.Error_UI(e2, nameof(OnSelectionChanged));
        }
    }

    public async Task InitializeAsync()
    {
        try
        {
            // These are copied once, so they must be set before InitializeAsync; later changes to
            // them do not reach the grid.
            AutomationGrid.RequestInstrumentCommand = RequestInstrumentCommand;
            AutomationGrid.RequestInstrumentMenuHeader = RequestInstrumentMenuHeader;

            AutomationGrid.SetTableId(TableConfigId);

            // Sorts by creation date descending, which puts the newest automation first.
            AutomationGrid.DataGrid
                .WithSort((UIAutomationRepresentationGridMetadata.Columns.CreateionDateUtc, ListSortDirection.Descending))

                .ConfigureAllColumns(x =>
                {
                    x.ColumnSettings.ShowSettingsIcon = false;
                })
                .Configure(x =>
                {
                    x.RowSize = GridElementSize.Compact;
                    x.UserCanArrangeColumns = false;
                    x.UserCanGroupColumns = false;
                    x.ShowToolbox = false;
                    x.ShowColumnSeparators = false;
                });

            await AutomationGrid.InitializeAsync();
        }
        catch (Exception e)
        {
            // Errors are logged and not rethrown, so the caller's await completes normally.
            await MITEVEX.Utilities.GlobalServices.Logger.Error_UI(e, nameof(InitializeAsync));
        }
    }

    public Task StartAsync()
    {
        _automationPrefilteredDataChanged?.Dispose();
        _automationPrefilteredDataChanged = AutomationGrid.DataGrid.Grid.PrefilteredChanges
            .Do(async x =>
            {
                try
                {
                    // Select newly started algo.

                    if (x.Adds > 0) // Start of the algo.
                    {
                        // Only rows added by this change set are considered, and the last of them
                        // is the one selected.
                        var adds = x.Where(y => y.Reason == ChangeReason.Add).ToList();

                        if (adds.Count >= 1)
                        {
                            // Makes up to three attempts, each after a 50 ms delay (about 150 ms
                            // at most), and stops as soon as SelectSingle reports success.
                            for (int i = 0; i < 3; i++)
                            {
                                await Task.Delay(50);

                                if (AutomationGrid.DataGrid.Grid.SelectSingle(adds.Last().Current.AutomationId))
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    await MITEVEX.Utilities.GlobalServices.Logger.Error_UI(e, nameof(StartAsync));
                }
            })
            .Subscribe();

        AutomationGrid.DataGrid.SelectionChanged += OnSelectionChanged;

        // The grid's own start task is returned, so awaiting StartAsync waits for the grid to
        // start.
        return AutomationGrid.StartAsync();
    }

    public Task StopAsync()
    {
        _automationPrefilteredDataChanged?.Dispose();
        _automationPrefilteredDataChanged = null;

        AutomationGrid.DataGrid.SelectionChanged -= OnSelectionChanged;

        return AutomationGrid.StopAsync();
    }

    /// <summary>
    /// Pausing only forwards to the grid; the change subscription and selection handler stay
    /// attached until StopAsync.
    /// </summary>
    public async Task PauseAsync()
    {
        await AutomationGrid.PauseAsync();
    }

    public async Task ResumeAsync()
    {
        await AutomationGrid.ResumeAsync();
    }
}
