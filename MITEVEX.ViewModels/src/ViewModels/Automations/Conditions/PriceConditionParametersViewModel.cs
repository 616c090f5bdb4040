/*
 * Shows a price condition's parameters as the instrument's symbol display plus the parameters'
 * short trigger message. One constructor looks the instrument up through the instruments service.
 * The other takes an instrument already at hand and sets both values at once.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.EngineModels.Automations.Conditions.CreationParameters;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels.Automations;

namespace MITEVEX.ViewModels.ViewModels.Automations.Conditions;

public partial class PriceConditionParametersViewModel : ConditionParametersViewModelBase
{
	public PriceOverTimeConditionParameterBase PriceParameters { get; }

	[ObservableProperty] public partial SymbolDisplayValue SymbolDisplay { get; private set; }
    
    public PriceConditionParametersViewModel(PriceOverTimeConditionParameterBase parameters)
        : base(parameters)
    {
	    PriceParameters = parameters;
	    
	    // Only the first non-null instrument is used. Until it arrives, SymbolDisplay is unset and
	    // TriggerString stays empty.
	    var instrumentSubscription = DesktopServices.InstrumentsService.GetInstrument(parameters.SymbolSW, parameters.ExchangeName)
		    .WhereNotNull().Take(1)
		    .Subscribe((x)=>
	    {
		    SymbolDisplay = SymbolDisplayValue.From(x.Instrument, parameters.SymbolSW, null);
		    SetTriggerString(parameters);
	    });
    }
    
    public PriceConditionParametersViewModel(PriceOverTimeConditionParameterBase parameters, SWInstrumentDTO instrument)
	    : base(parameters)
    {
	    PriceParameters = parameters;
	    // Here the symbol comes from the instrument itself rather than from the parameters.
	    SymbolDisplay = SymbolDisplayValue.From(instrument, instrument.SymbolSW, null);
	    
	    SetTriggerString(parameters);
    }

    private void SetTriggerString(PriceOverTimeConditionParameterBase parameters)
    {
	    TriggerString = parameters.GetShortMessage();
    }
}
