/*
 * Creates condition parameters from a condition editor view model.
 */
namespace MITEVEX.ViewModels.ViewModels.Automations.Conditions
{
    public interface IAddEditConditionViewModel
    {
        ConditionParametersViewModelBase CreateConditionParameters();
    }
}
