/*
 * Turns a time condition's stored UTC instant into a trigger summary in local time. For example,
 * 14:00 UTC on a machine at UTC+2 reads "Time is greater than 16:00 on …" followed by the local
 * zone name.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.EngineModels.Automations.Conditions.CreationParameters;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels.Automations;
using TimeZoneInfo = System.TimeZoneInfo;

namespace MITEVEX.ViewModels.ViewModels.Automations.Conditions;

public class TimeConditionParametersViewModel : ConditionParametersViewModelBase
{
	public TimeConditionParameters TimeParameters { get; }

    public TimeConditionParametersViewModel(TimeConditionParameters parameters) : base(parameters)
    {
	    TimeParameters = parameters;
	    // ToLocalTime treats an unspecified Kind as UTC and returns a Local value unchanged.
	    var expiryTimeLocal = parameters.ConditionTimeUtc.ToLocalTime();
	    TriggerString = $"Time is greater than {expiryTimeLocal:HH:mm} on {expiryTimeLocal:dd/MM/yyyy} - {TimeZoneInfo.Local.DisplayName}";
    }
}
