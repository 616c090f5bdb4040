/*
 * Abstract view model for an automation action that keeps the last model it was given. Subclasses
 * take updates either as an update DTO or as a full model, and render a display string.
 */
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.EngineModels.Automations.Actions;
using MITEVEX.Models.EngineModels.Automations.UpdateDTOs;

namespace MITEVEX.ViewModels.ViewModels.Automations.Actions;

public abstract class ActionViewModelBase : ViewModelBase
{
    /// <summary>
    /// Only this base class sets this value, from the constructor argument.
    /// </summary>
    public ActionModelBase LatestModel { get; private set; }

    public ActionViewModelBase(ActionModelBase action)
    {
        LatestModel = action;
    }

    public abstract void Update(ActionUpdateDTO actionViewModel);
    public abstract void Update(ActionModelBase model);

    public abstract string ToDisplayString();
}
