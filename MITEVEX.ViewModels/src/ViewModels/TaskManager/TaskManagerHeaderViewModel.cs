/*
 * Supplies the task-manager dashboard header with a diagnostic-test command. The command creates a
 * DiagnosticTestViewModel, starts its run and shows it in an 800 by 800 dialog titled Diagnostic
 * Test through the desktop window dialog service. Failures while creating or showing the dialog
 * are logged to the UI log.
 */
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System;
using MITEVEX.Utilities;
using static MITEVEX.Utilities.GlobalServices;

namespace MITEVEX.ViewModels.ViewModels.TaskManager;

public partial class TaskManagerHeaderViewModel : DashboardHeaderViewModel
{
    private readonly IDiagnosticTool _diagnosticTool;

    public TaskManagerHeaderViewModel(IDiagnosticTool diagnosticTool)
    {
        _diagnosticTool = diagnosticTool;
    }

    /// <summary>
    /// RelayCommand generates a RunDiagnosticTestCommand property that views can bind to.
    /// </summary>
    [RelayCommand]
    public async Task RunDiagnosticTest()
    {
        try
        {
            var diagnosticTestViewModel = new DiagnosticTestViewModel(_diagnosticTool);
            // Not awaited, so the dialog opens at once and its text fills in when the run
            // finishes. Errors from the run are logged inside DiagnosticTestViewModel.
            diagnosticTestViewModel.RunDiagnosticTest();

            await DialogServiceExtensions.ShowDialog(
                DesktopServices.WindowDialogService,
                "Diagnostic Test",
                diagnosticTestViewModel,
                "Ok",
                string.Empty,
                new DialogSize(800, 800));
        }
        catch (Exception e)
        {
            await Logger.Error_UI(e, nameof(RunDiagnosticTest));
        }
    }
}
