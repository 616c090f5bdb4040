/*
 * Holds the text of one diagnostic run for a dialog. RunDiagnosticTest awaits the injected tool's
 * full diagnostic and copies its DiagnosticTest text into the observable property so bound views
 * update. Any exception is logged, not rethrown.
 */
using MITEVEX.Core.ViewModels.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Utilities;
using static MITEVEX.Utilities.GlobalServices;

namespace MITEVEX.ViewModels.ViewModels.TaskManager;

public partial class DiagnosticTestViewModel : ViewModelBase
{
    private readonly IDiagnosticTool _diagnosticTool;
    [ObservableProperty] public partial string DiagnosticTest { get; private set; }

    public DiagnosticTestViewModel(IDiagnosticTool diagnosticTool)
    {
        _diagnosticTool = diagnosticTool;
    }

    public async Task RunDiagnosticTest()
    {
        try
        {
            // If the call throws, the property keeps its previous value.
            DiagnosticTest = (await _diagnosticTool.RunFullDiagnostic()).DiagnosticTest;
        }
        catch (Exception e)
        {
            await Logger.Error(e, nameof(RunDiagnosticTest));
        }
    }
}
