/*
 * Builds action parameters asynchronously and reports whether the input was valid.
 */
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.ViewModels.Automations.Actions;

public interface IAddEditActionViewModel
{
    Task<(bool IsValid, ActionParametersViewModelBase? Parameters)> TryCreateActionParameters();
}
