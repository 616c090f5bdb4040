using System.ComponentModel;

namespace MITEVEX.Core.ViewModels.Services.Dialogs;

/// <summary>
/// Dialog that can determine if it can proceed with a given action.
/// </summary>
public interface ICanProceedDialog: INotifyPropertyChanged
{
    /// <summary>
    /// Determines if the dialog can proceed.  This is used to disable the dialog buttons, depending on the requirements of yor dialog. 
    /// </summary>
    bool CanProceed => true;
}
