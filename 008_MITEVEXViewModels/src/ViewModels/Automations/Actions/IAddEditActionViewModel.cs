using System.Threading.Tasks;

namespace MITEVEX.ViewModels.ViewModels.Automations.Actions;

public interface IAddEditActionViewModel
{
    Task<(bool success, ActionParametersViewModelBase viewModel)> TryCreateActionParameters();
}
