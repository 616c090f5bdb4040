/*
 * Backs the header bar above the automations grid. It keeps a sort dropdown in step with the
 * grid's column sorting in both directions, and offers commands to add automations, delete
 * completed ones, and start or disable the selected rows or all rows. The constructor subscribes
 * to the grid's ConfigurationChanged event, which rewrites SelectedSorted from whichever column is
 * sorted. Picking a dropdown entry goes the other way, through OnSelectedSortedChanged into
 * WithSort. The start and disable commands gather rows and pass them to EnableDisableAutomations,
 * which filters them, asks for confirmation, then runs each action through the source in turn.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.ViewModels.Models;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using MITEVEX.ViewModels.ViewModels.PremiumButton;
using MITEVEX.Utilities;
using VirtualGrid.Common;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.Automations;

public partial class AutomationsTableHeaderViewModel : ViewModelBase, IDisposable
{
    private readonly AutomationGridViewModel _automationGrid;
    private readonly UIAutomationRepresentationSource _source;
    private readonly DataGridConfigurationManager _gridConfigurationManager;
    /// <summary>
    /// Set only while the ConfigurationChanged handler writes SelectedSorted, so
    /// OnSelectedSortedChanged does not push that value back into the grid and trigger another
    /// configuration change.
    /// </summary>
    private bool _suppressSelectedSortChanged;

    public PremiumButtonViewModel PremiumButton { get; }

    [ObservableProperty]
    private SortBy<UIAutomationRepresentation>? _selectedSorted;

    /// <summary>
    /// Each read builds a fresh list. Name, Description and Creation Date have both directions,
    /// while Enabled, Last Execution and Expiry appear only as Descending.
    /// </summary>
    public List<SortBy<UIAutomationRepresentation>> AvailableSortColumns =>
    [
        new SortBy<UIAutomationRepresentation>("Name - Ascending",
            ListSortDirection.Ascending,
            UIAutomationRepresentationGridMetadata.Columns.Name),

        new SortBy<UIAutomationRepresentation>("Name - Descending",
            ListSortDirection.Descending,
            UIAutomationRepresentationGridMetadata.Columns.Name),

        new SortBy<UIAutomationRepresentation>("Description - Ascending",
            ListSortDirection.Ascending,
            UIAutomationRepresentationGridMetadata.Columns.Description),

        new SortBy<UIAutomationRepresentation>("Description - Descending",
            ListSortDirection.Descending,
            UIAutomationRepresentationGridMetadata.Columns.Description),

        new SortBy<UIAutomationRepresentation>("Enabled",
            ListSortDirection.Descending,
            UIAutomationRepresentationGridMetadata.Columns.Enabled),

        new SortBy<UIAutomationRepresentation>("Last Execution - Newest First",
            ListSortDirection.Descending,
            UIAutomationRepresentationGridMetadata.Columns.LastExecutionUtc),

        new SortBy<UIAutomationRepresentation>("Expiry - Newest First",
            ListSortDirection.Descending,
            UIAutomationRepresentationGridMetadata.Columns.ExpireyDateUtc),

        new SortBy<UIAutomationRepresentation>("Creation Date - Newest First",
            ListSortDirection.Descending,
            UIAutomationRepresentationGridMetadata.Columns.CreateionDateUtc),

        new SortBy<UIAutomationRepresentation>("Creation Date - Oldest First",
            ListSortDirection.Ascending,
            UIAutomationRepresentationGridMetadata.Columns.CreateionDateUtc)
    ];

    /// <summary>
    /// Owns PremiumButton, which Dispose releases together with anything else added here.
    /// </summary>
    private CompositeDisposable _disposables = [];

    public AutomationsTableHeaderViewModel(
        AutomationGridViewModel automationGrid,
        UIAutomationRepresentationSource source,
        DataGridConfigurationManager gridConfigurationManager)
    {
        _automationGrid = automationGrid;
        _source = source;
        _gridConfigurationManager = gridConfigurationManager;
        PremiumButton = new PremiumButtonViewModel().DisposeWith(_disposables);
        automationGrid.DataGrid.ConfigurationChanged += (_, _) =>
        {
            try
            {
                // Nothing is synced until the grid has default columns and is initialized.
                if (automationGrid.DataGrid.DefaultAllColumns is null)
                    return;
                if (!automationGrid.DataGrid.IsInitialized)
                    return;
                // Raised before the dropdown is cleared. The finally block lowers it again even
                // when the handler returns early or throws.
                _suppressSelectedSortChanged = true;

                // Clear sorting from the dropdown
                SelectedSorted = null;

                // Expects at most one sorted column. With two or more, SingleOrDefault throws, the
                // catch logs it, and the dropdown stays cleared.
                var sortedItem = automationGrid.DataGrid
                    .AllColumns.Values.SingleOrDefault(x => x.SortDirection != null);
                if (sortedItem == null)
                    return;

                // An exact column-and-direction match is tried first, falling back to the column
                // alone. If Enabled is sorted Ascending, there is no exact entry, so the fallback
                // finds the single Descending "Enabled" item. Columns with two entries always
                // match exactly, because a non-null direction is either Ascending or Descending.
                SortBy<UIAutomationRepresentation>? newItem =
                    AvailableSortColumns.Where(x => automationGrid.DataGrid.GetHeader(x.Column) == sortedItem &&
                                                    x.Direction == sortedItem.SortDirection).SingleOrDefault()
                    ?? AvailableSortColumns.Where(x => automationGrid.DataGrid.GetHeader(x.Column) == sortedItem)
                        .SingleOrDefault();

                SelectedSorted = newItem;
            }
            catch (Exception ex)
            {
                GlobalServices.Logger.LogErrorMessageOnce(ex.Message);
            }
            finally
            {
                _suppressSelectedSortChanged = false;
            }
        };
    }

    /// <summary>
    /// Shared by the four start and disable commands. The start flag chooses which button states
    /// qualify and the wording of the dialogs.
    /// </summary>
    private async Task EnableDisableAutomations(IReadOnlyList<RowPresentation<UIAutomationRepresentation, Guid>> selection, bool start)
    {
        try
        {
            // Starting accepts rows whose action button shows Synchronizing or Start. Disabling
            // accepts only rows showing Disable.
            var actions = start ? [AutomationActionButtonValue.Synchronizing, AutomationActionButtonValue.Start] : new List<AutomationActionButtonValue>(1) { AutomationActionButtonValue.Disable };
            // Non-data rows are dropped, and a missing button value is replaced by 0 before the
            // Contains check.
            var selectedAutomationRows = selection.Where(y => y.IsDataRow && actions.Contains(y.GetValue(UIAutomationRepresentationGridMetadata.Columns.ButtonActionText) ?? 0)).ToList();

            // Zero matches shows an info dialog, one uses singular wording, and more show the
            // count, for example "disable 3 automations".
            switch (selectedAutomationRows.Count())
            {
                case 0:
                    await DesktopServices.WindowDialogService.ShowDialog("Info", $"There are no automations to {(start ? "start":"disable")}.", "OK");
                    break;
                case 1:
                {
                    var result = await DesktopServices.WindowDialogService.ShowDialog("Confirmation", $"Are you sure you want to {(start ? "start" : "disable")} 1 automation?", "OK", "Cancel");
                    if (result == DialogResult.OK)
                    {
                        foreach (var automation in selectedAutomationRows)
                        {
                            // Rows without an AutomationId or AutomationWorker are skipped
                            // silently. Actions are awaited one after another, so an exception
                            // stops the remaining rows and is logged below.
                            if (automation.IsDataRow && automation.Row?.AutomationId is not null && automation.Row.AutomationWorker is not null)
                                await _source.RunAction(automation.Row.ButtonActionText, automation.Row.AutomationId, automation.Row.AutomationWorker, automation.Row.Name!);
                        }
                    }
                    break;
                }
                default:
                {
                    var result = await DesktopServices.WindowDialogService.ShowDialog("Confirmation", $"Are you sure you want to {(start ? "start" : "disable")} {selectedAutomationRows.Count} automations?", "OK", "Cancel");
                    if (result == DialogResult.OK)
                    {
                        foreach (var automation in selectedAutomationRows)
                        {
                            if (automation.IsDataRow && automation.Row?.AutomationId is not null && automation.Row.AutomationWorker is not null)
                                await _source.RunAction(automation.Row.ButtonActionText, automation.Row.AutomationId, automation.Row.AutomationWorker, automation.Row.Name!);
                        }
                    }
                    break;
                }
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e);
        }
    }

    [RelayCommand]
    private async Task AddNewAutomation()
    {
        try
        {
            // The dialog result is not inspected here. The view model is disposed once the dialog
            // returns.
            var vm = new AddEditAutomationViewModel(_source, _gridConfigurationManager);

            var config = new WindowDialogConfig
            {
                Title = "Add Automation",
                YesText = "Add Automation",
                NoText = "Cancel",
                Content = vm,
                InitialSize = new MITEVEX.Core.ViewModels.Services.Dialogs.DialogSize(700, 700)
            };

            await DesktopServices.WindowDialogService.ShowDialog(config);
            vm.Dispose();
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex);
        }
    }

    [RelayCommand]
    private async Task DeleteCompleted()
    {
        try
        {
            await _source.DeleteCompleted();
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex);
        }
    }

    [RelayCommand]
    private async Task StartSelected()
    {
        try
        {
            // ToList snapshots the selection, so changes made while dialogs are open do not alter
            // the rows processed.
            var selection = _automationGrid.DataGrid.SelectedRows.ToList();
            await EnableDisableAutomations(selection, true);
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex);
        }
    }

    [RelayCommand]
    private async Task StartAll()
    {
        try
        {
            // ReadRows with an identity selector returns every grid row rather than just the
            // selection. Rows that are not data rows are filtered out later.
            var selection = _automationGrid.DataGrid.Grid.ReadRows(x => x);
            await EnableDisableAutomations(selection, true);
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex);
        }
    }

    [RelayCommand]
    private async Task DisableSelected()
    {
        try
        {
            // Same snapshot as StartSelected, passed with start set to false.
            var selection = _automationGrid.DataGrid.SelectedRows.ToList();
            await EnableDisableAutomations(selection, false);
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex);
        }
    }

    [RelayCommand]
    private async Task DisableAll()
    {
        try
        {
            // Every row is read, as in StartAll, and then filtered for rows showing Disable.
            var selection = _automationGrid.DataGrid.Grid.ReadRows(x => x);
            await EnableDisableAutomations(selection, false);
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex);
        }
    }

    public void Dispose()
    {
        _disposables.Dispose();
    }

    /// <summary>
    /// Runs when SelectedSorted changes. A null value, as set while clearing in the constructor
    /// handler, leaves the grid's current sort untouched.
    /// </summary>
    partial void OnSelectedSortedChanged(SortBy<UIAutomationRepresentation>? value)
    {
        try
        {
            if (_suppressSelectedSortChanged)
                return;
            // Replaces the grid sort with the single chosen column and direction.
            if (value is not null)
                _automationGrid.DataGrid.WithSort(
                [
                    (value.Column, value.Direction),
                ]);
        }
        catch (Exception ex)
        {
            // Called without await because this change hook is synchronous.
            GlobalServices.Logger.Error_UI(ex);
        }
    }
}
