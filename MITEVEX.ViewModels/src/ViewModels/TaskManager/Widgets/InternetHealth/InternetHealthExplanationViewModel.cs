/*
 * Declares a view model with no state or behavior beyond what ViewModelBase supplies.
 */
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth;

public sealed class InternetHealthExplanationViewModel : ViewModelBase
{
    public InternetHealthExplanationViewModel()
    {
    }
}
