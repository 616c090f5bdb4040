using System.Threading.Tasks;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;

namespace MITEVEX.Core.ViewModels.Services.Dialogs;

/// <summary>
/// Content of a dialog which will do some work asynchronously and decide what result is expected.
/// </summary>
public interface IDoWorkDialogContent : ICanProceedDialog
{
    /// <summary>
    /// Text for the Yes button.
    /// </summary>
    string? YesText => null;

    /// <summary>
    /// Text for the No button.
    /// </summary>
    string? NoText => null;

    /// <summary>
    /// Text for the Cancel button.
    /// </summary>
    string? CancelText => null;

    /// <summary>
    /// Do the work which should be done when Yes button is clicked.
    /// </summary>
    Task<DialogResult> DoYesWork();

    /// <summary>
    /// Do the work which should be done when No button is clicked.
    /// </summary>
    Task<DialogResult> DoNoWork()
    {
        // Default No work does nothing and reports No, so implementers only have to supply
        // DoYesWork.
        return Task.FromResult(DialogResult.No);
    }
    
    /// <summary>
    /// Do the work which should be done when Cancel button is clicked.
    /// </summary>
    Task<DialogResult> DoCancelWork()
    {
        // Default Cancel work does nothing and reports Cancel.
        return Task.FromResult(DialogResult.Cancel);
    }
}
