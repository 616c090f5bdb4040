/*
 * Base for view models that show a condition's creation parameters as a one-line trigger summary.
 * It also holds a factory that picks the subclass by the runtime type of the parameters.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Conditions;
using MITEVEX.Models.EngineModels.Automations.Conditions.CreationParameters;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.ViewModels.Automations.Conditions;

public abstract partial class ConditionParametersViewModelBase : ViewModelBase
{
	public IConditionParameters Parameters { get; init; }
	[ObservableProperty] public partial string TriggerString { get; protected set; } = "";

	protected ConditionParametersViewModelBase(IConditionParameters parameters)
	{
		Parameters = parameters;
	}

	public static ConditionParametersViewModelBase Create(IConditionParameters parameters)
	{
		// Arms are tried in order, so the first fitting type wins. Any type not listed throws
		// NotSupportedException.
		return parameters switch
		{
			PriceOverTimeConditionParameterBase priceOverTimeParams => new PriceConditionParametersViewModel(priceOverTimeParams),
			TimeConditionParameters timeParams => new TimeConditionParametersViewModel(timeParams),
			_ => throw new NotSupportedException($"Unsupported condition parameters type: {parameters.GetType()}")
		};
	}
}
