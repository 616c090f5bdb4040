/*
 * Base for rows that show a live automation condition, with display strings bound by the UI and
 * the latest model. Subclasses supply two update paths: one for runtime progress together with the
 * automation's state, and one for replacing the whole condition model.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Conditions;
using MITEVEX.Models.EngineModels.Automations.UpdateDTOs;

namespace MITEVEX.ViewModels.ViewModels.Automations.Conditions;

public abstract partial class ConditionViewModelBase : ViewModelBase
{
	[ObservableProperty]
	public partial string StatusString { get; protected set; }

	[ObservableProperty]
	public partial string StateString { get; protected set; } = "-";

	[ObservableProperty]
	public partial string Name { get; protected set; } = "";

	[ObservableProperty]
	public partial string DistanceToTrigger { get; protected set; } = "-";

	[ObservableProperty]
	public partial string ConditionIsMetString { get; protected set; } = "-";
	public ConditionModelBase LatestModel { get; protected set; }

	public ConditionViewModelBase(ConditionModelBase model)
	{
		LatestModel = model;
		// A model without a name shows as empty text.
		Name = model.Name ?? "";
	}

	public abstract void Update(ConditionUpdateDTO condition, AutomationState state);

	public abstract void Update(ConditionModelBase model);
}
