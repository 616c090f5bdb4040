/*
 * Dialog view model that carries a details string and a maximum width, which is 600 when the
 * caller gives none.
 */
using System.Reactive;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;

namespace MITEVEX.ViewModels.ViewModels;

public class DetailsDialogViewModel : DialogViewModelBase<Unit>
{
    public DetailsDialogViewModel(string details, double maximumWidth = 600)
    {
        Details = details;
        MaximumWidth = maximumWidth;
    }

    public string Details { get; }
    public double MaximumWidth { get; }
}
