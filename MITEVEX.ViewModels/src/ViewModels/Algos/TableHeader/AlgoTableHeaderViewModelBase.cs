/*
 * Runs the start, stop, archive and delete commands behind an algo grid's table header, working on
 * the rows of the grid held in algoGrid. The selected-row commands hand the selection to
 * ActionSelectedAlgosWithChecks, which expands groups into their child algos, filters them, asks
 * for confirmation and then starts or stops them. The "All" commands filter the grid rows
 * themselves, run the confirmation steps in ValidateSelection, and then act on each row's
 * SessionAlgo. Archiving and deleting pass rows to the ExecutionAlgoManager of algoGrid's
 * AlgoProvider. Every command and helper catches its exceptions and logs them through Error_UI
 * instead of letting them reach the caller.
 */
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.Models;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Algos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VirtualGrid.Common;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.ViewModels.Services;
using MITEVEX.Core.ViewModels.Services.Platform;
using System.Threading.Channels;
using MITEVEX.ViewModels.ViewModels.Algos.TableHeader;
using System.ComponentModel.DataAnnotations;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.Algos.TableHeader;

public abstract partial class AlgoTableHeaderViewModelBase : ViewModelBase
{
    /// <summary>
    /// Grid that every command reads from: it supplies the selected rows, all rows through
    /// ReadRows, descendant rows for groups, and the AlgoProvider used for archiving.
    /// </summary>
    private readonly AlgoGridViewModel algoGrid;

    protected AlgoTableHeaderViewModelBase(AlgoGridViewModel algoGrid)
    {
        this.algoGrid = algoGrid;
    }

    /// <summary>
    /// Returns true only when the selection is non-empty, the sleep-risk check passes and the user
    /// answers OK; an exception also yields false, so the calling "All" command then does nothing.
    /// </summary>
    private async Task<bool> ValidateSelection(IReadOnlyList<RowPresentation<UIAlgoRepresentation, Guid>> selection, AlgoButtonText status)
    {
        try
        {
            // Only Start and Stop map to a verb for the messages; any other status is logged as
            // unsupported and rejected.
            var action = status == AlgoButtonText.Start ? "start" : status == AlgoButtonText.Stop ? "stop" : null;
            if (action is null)
            {
                await GlobalServices.Logger.Error_UI(new Exception("This action is not supported."),
                    callingMemberName: nameof(ValidateSelection));
                return false;
            }
            // Picks singular or plural wording, e.g. 1 row gives "start 1 algo?" and 3 rows give
            // "start 3 algos?"; zero rows only shows an info dialog.
            var selectedAlgosCount = selection.Count();
            string message;
            if(selectedAlgosCount == 0)
            {
                await DesktopServices.WindowDialogService.ShowDialog("Info", $"There are no algos to {action}.", "OK");
                return false;
            }
            else if(selectedAlgosCount == 1)
                message = $"Are you sure you want to {action} 1 algo?";
            else
                message = $"Are you sure you want to {action} {selectedAlgosCount} algos?";

            // Only Item1 and Item3 of the sleep state feed IsRiskState; if ConfirmRiskIfNeeded
            // returns false, the flow stops before the main confirmation dialog is shown.
            var sleepState = await DesktopServices.SleepHelper.ComputerIsSetToSleep();
            var sleepRisk = UIAlgoRepresentationViewModel.IsRiskState(sleepState.Item1, sleepState.Item3);
            if (!await UIAlgoRepresentationViewModel.ConfirmRiskIfNeeded(sleepRisk, status == AlgoButtonText.Start))
                return false;

            var confirmation = await DesktopServices.WindowDialogService.ShowDialog("Confirmation", message, "OK", "Cancel");
            // Only an explicit OK returns true here; Cancel or any other result returns false.
            if (confirmation != DialogResult.OK)
                return false;

            return true;
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, callingMemberName: nameof(ValidateSelection));
            return false;
        }
    }

    /// <summary>
    /// Backs StartSelected and StopSelected; unlike ValidateSelection it also works out which algos
    /// are affected and then acts on them itself.
    /// </summary>
    private async Task ActionSelectedAlgosWithChecks(IReadOnlyList<RowPresentation<UIAlgoRepresentation, Guid>> selection, AlgoButtonText status)
    {
        try
        {
            var logStr = "";
            var command = status == AlgoButtonText.Start ? "start" : status == AlgoButtonText.Stop ? "stop" : null;
            if (command is null)
            {
                await GlobalServices.Logger.Error_UI(new Exception("This action is not supported."),
                    callingMemberName: nameof(ActionSelectedAlgosWithChecks));
                return;
            }

            // The selection may contain group rows; GetChildItemsForAction expands them through
            // GetDescendantRows and returns the algo items in Item1 and the number of groups in
            // Item2.
            var expandedItemsForAction = await SWDataGridHelpers.GetChildItemsForAction(selection.ToList(), algoGrid.DataGrid.Grid.GetDescendantRows);
            // Keeps only algos whose ActionText matches the requested action and removes
            // duplicates by AlgoGuid, so an algo reached both through its group and by direct
            // selection is counted and acted on once; a group of 2 algos plus one of them picked
            // directly gives 2.
            var actualItemsForAction = expandedItemsForAction.Item1.Where(x => UIAlgoRepresentationGridMetadata.Columns.ActionText.GetValue(x) == status).DistinctBy(x => x.AlgoGuid).ToList();
            var actualGroupsForAction = expandedItemsForAction.Item2;

            if(actualItemsForAction.Count <= 1)
            {
                if (actualItemsForAction.Count == 0)
                {
                    logStr = $"There are no algos to {command}.";
                    await DesktopServices.WindowDialogService.ShowDialog("Actionable Algos", logStr, "OK");
                    return;
                }
                else
                    logStr = $"Are you sure you want to {command} {actualItemsForAction.Count} algo?";
            }
            else
                logStr = $"Are you sure you want to {command} {actualItemsForAction.Count} algos?";

            // Puts the group count in front of the question, e.g. 1 group with 2 algos reads "You
            // have 1 group/s selected." followed on a new line by the start question for 2 algos.
            if (actualGroupsForAction > 0)
                logStr = logStr.Insert(0, $"You have {actualGroupsForAction} group/s selected.{Environment.NewLine}");

            // sleepRisk is kept for the start loop below, where each algo started under that risk
            // is reported.
            var sleepState = await DesktopServices.SleepHelper.ComputerIsSetToSleep();
            var sleepRisk = UIAlgoRepresentationViewModel.IsRiskState(sleepState.Item1, sleepState.Item3);
            if (!await UIAlgoRepresentationViewModel.ConfirmRiskIfNeeded(sleepRisk, status == AlgoButtonText.Start))
                return;

            var confirmation = await DesktopServices.WindowDialogService.ShowDialog("Actionable Algos", logStr, "Yes", "Cancel");
            if (confirmation != DialogResult.OK)
                return;

            switch (status)
            {
                case AlgoButtonText.Start:
                    foreach (var x in actualItemsForAction)
                    {
                        // A missing SessionAlgo is logged once but the loop still continues; the
                        // null-conditional calls below then skip that algo.
                        if (x.SessionAlgo is null)
                        {
                            await GlobalServices.Logger.LogErrorMessageOnce($"Algo {x.AlgoGuid} does not have a DTO assigned to it. This should not have happened.",
                    callingMemberName: nameof(ActionSelectedAlgosWithChecks));
                        }
                        if (sleepRisk)
                        {
                            var info = x.SessionAlgo?.GetAlgoInfo();
                            UIAlgoRepresentationViewModel.ReportSleepRiskStart(info.ExchangeName, info.AlgoName, null);
                        }
                        // The value returned by Start is not awaited here, so the loop moves on
                        // without waiting for one algo to start before the next.
                        x.SessionAlgo?.Start();
                    }
                    break;
                case AlgoButtonText.Stop:
                    foreach (var x in actualItemsForAction)
                        x.SessionAlgo?.Stop(AlgorithmStopReason.StopRequestedByUser);
                    break;
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, callingMemberName: nameof(ActionSelectedAlgosWithChecks));
        }
    }

    #region Commands

    /// <summary>
    /// Each call works on a snapshot of the grid selection taken when the command runs.
    /// </summary>
    [RelayCommand]
    private async Task StartSelected()
    {
        try
        {
            var selectedAlgos = algoGrid.DataGrid.SelectedRows.ToList();
            await ActionSelectedAlgosWithChecks(selectedAlgos, AlgoButtonText.Start);
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, callingMemberName: nameof(StartSelected));
        }
    }

    [RelayCommand]
    private async Task StartAll()
    {
        try
        {
            // Only data rows whose button currently reads Start are taken, so group rows and algos
            // offering Stop are left out before ValidateSelection asks the user.
            var algos = algoGrid.DataGrid.Grid.ReadRows((x => x.Where(y => y.IsDataRow && y.GetValue(UIAlgoRepresentationGridMetadata.Columns.ActionText) == AlgoButtonText.Start).ToList()));
            if (await ValidateSelection(algos, AlgoButtonText.Start))
            {
                // The sleep state is queried again after confirmation, and the risk is reported
                // for each algo just before its start, which is awaited before the next row.
                var sleepState = await DesktopServices.SleepHelper.ComputerIsSetToSleep();
                foreach (var algo in algos)
                {
                    if (algo.IsDataRow && algo.Row.SessionAlgo is not null)
                    {
                        if (UIAlgoRepresentationViewModel.IsRiskState(sleepState.Item1, sleepState.Item3))
                        {
                            var info = algo.Row?.SessionAlgo.GetAlgoInfo();
                            UIAlgoRepresentationViewModel.ReportSleepRiskStart(info.ExchangeName, info.AlgoName, null);
                        }
                        await algo.Row.SessionAlgo.Start();
                    }
                }
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, callingMemberName: nameof(StartAll));
        }
    }

    [RelayCommand]
    private async Task StopSelected()
    {
        try
        {
            var selectedAlgos = algoGrid.DataGrid.SelectedRows.ToList();
            await ActionSelectedAlgosWithChecks(selectedAlgos, AlgoButtonText.Stop);
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, callingMemberName: nameof(StopSelected));
        }
    }

    [RelayCommand]
    private async Task StopAll()
    {
        try
        {
            // Rows are chosen by an ActionText of Stop; rows without a Row or SessionAlgo are
            // skipped by the null check below.
            var algos = algoGrid.DataGrid.Grid.ReadRows((x => x.Where(y => y.GetValue(UIAlgoRepresentationGridMetadata.Columns.ActionText) == AlgoButtonText.Stop).ToList()));
            if (await ValidateSelection(algos, AlgoButtonText.Stop))
            {
                foreach (var algo in algos)
                {
                    if (algo.Row?.SessionAlgo is not null)
                        await algo.Row.SessionAlgo.Stop(AlgorithmStopReason.StopRequestedByUser);
                }
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, callingMemberName: nameof(StopAll));
        }
    }

    [RelayCommand]
    private async Task ArchiveCompleted()
    {
        try
        {
            // Row can be null for rows that are not algos; those are skipped below.
            var rows = algoGrid.DataGrid.Grid.ReadRows(x => x.Select(y => y.Row).ToList());
            foreach (var row in rows)
            {
                if (row is not null)
                {
                    // A row is archived unless it is live (IsHistorical false) and its algo is
                    // Starting or Running: a Running live algo stays, while a live algo in any
                    // other state, or any historical row with a SessionAlgo, is archived.
                    if (!(row.IsHistorical is false && row.SessionAlgo?.GetAlgoInfo().State is AlgorithmState.Starting or AlgorithmState.Running))
                        if (row.SessionAlgo is not null)
                            await algoGrid.AlgoProvider.ExecutionAlgoManager.ArchiveAlgo(row.SessionAlgo);
                }
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, callingMemberName: nameof(ArchiveCompleted));
        }
    }

    [RelayCommand]
    private async Task DeleteArchived()
    {
        try
        {
            // OfType drops null rows; only rows flagged Archived are then removed from the cache,
            // keyed by AlgoGuid.
            var allRows = algoGrid.DataGrid.Grid.ReadRows(x => x.Where(y => y.IsDataRow).Select(y => y.Row).ToList().OfType<UIAlgoRepresentation>());
            foreach(var row in allRows)
            {
                if (row.Archived)
                    await algoGrid.AlgoProvider.ExecutionAlgoManager.RemoveArchivedAlgoFromCache(row.AlgoGuid);
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, callingMemberName: nameof(DeleteArchived));
        }
    }

    #endregion
}
