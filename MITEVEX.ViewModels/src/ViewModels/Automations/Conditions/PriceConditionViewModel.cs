/*
 * Displays one price-based condition of an automation: a status label derived from the condition
 * type, its parameter summary, and live price, distance and met columns. Progress updates are
 * formatted on the caller's thread and applied on the UI scheduler. A full model update rebuilds
 * the summary and clears the live columns.
 */
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Conditions;
using MITEVEX.Models.EngineModels.Automations.UpdateDTOs;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Concurrency;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using System.Reactive.Disposables;
using MITEVEX.Models.DTO.Public;
using Instrument = MITEVEX.Models.DTO.Public.SWInstrumentDTO;

namespace MITEVEX.ViewModels.ViewModels.Automations.Conditions;

public partial class PriceConditionViewModel : ConditionViewModelBase
{
    [ObservableProperty]
    public partial PriceConditionParametersViewModel ConditionParametersViewModel { get; private set; }

    public PriceConditionViewModel(PriceOverTimeBasedConditionModel model) : base(model)
    {
	    ConditionParametersViewModel = new PriceConditionParametersViewModel(model.Parameters, model.Instrument);
	    UpdateObservables(model);
    }

    private void UpdateObservables(PriceOverTimeBasedConditionModel model)
    {
	    // For BBO conditions the label is their side's enum name split into words, read through a
	    // cast to BBOBasedConditionModel.
	    StatusString = model.Type switch
	    {
		    ConditionType.LastPrice => $"Last Price",
		    ConditionType.BBOPrice => $"{((BBOBasedConditionModel)model).BBOPriceParameters.BBOSide.ToString().SeparateOnCapitalLetters()}",
		    ConditionType.SweepPrice => $"Sweep Price",
		    _ => $"unknown"
	    };
    }

    public override void Update(ConditionUpdateDTO update, AutomationState state)
    {
	    string priceStringValue = string.Empty;
	    string distanceToConditionMet = "-";
	    bool isConditionMet = update.IsMet ?? false;
	    
	    // Price and distance are filled only while InProgress and with a decimal last value.
	    // Otherwise they stay empty and "-", but the met flag is still shown, with a missing IsMet
	    // counting as not met.
	    if (state == AutomationState.InProgress)
	    {
		    if (update.LastValue is decimal decimalPrice)
		    {
			    var decimalPlaces = NumberUtils.GetDecimals(decimalPrice);
			    priceStringValue = decimalPrice.ToString($"N{decimalPlaces}");

			    if (update.ConditionDistanceToTrigger.HasValue)
			    {
				    var distance = update.ConditionDistanceToTrigger!.Value;

				    // Smaller distances get more percent digits. For example, 0.0042 shows about
				    // 0.42 %, 0.023 about 2.3 %, 0.2 about 20 %, and exactly zero 0 %.
				    string format = distance == 0m ? "P0" :
					    distance < 0.01m ? "P2" :
					    distance < 0.05m ? "P1" :
					    "P0";

				    distanceToConditionMet = distance.ToString(format);
			    }
		    }
	    }

	    // Only the bound assignments are marshalled onto the UI scheduler, so they may take effect
	    // after this method returns.
	    RxApp.MainThreadScheduler.Schedule(() =>
	    {
		    StateString = priceStringValue;
		    DistanceToTrigger = distanceToConditionMet;
		    ConditionIsMetString = isConditionMet ? "Yes" : "-";
	    });
    }

    public override void Update(ConditionModelBase model)
    {
	    // Models of any other kind are ignored.
	    if (model is not PriceOverTimeBasedConditionModel priceConditionModel)
		    return;
	    
	    LatestModel = priceConditionModel;
	    ConditionParametersViewModel = new PriceConditionParametersViewModel(priceConditionModel.Parameters, priceConditionModel.Instrument);
	    StatusString = model.Type switch
	    {
		    ConditionType.LastPrice => $"Last Price",
		    ConditionType.BBOPrice => $"{((BBOBasedConditionModel)model).BBOPriceParameters.BBOSide.ToString().SeparateOnCapitalLetters()}",
		    ConditionType.SweepPrice => $"Sweep Price",
		    _ => $"unknown"
	    };

	    // Live columns are cleared until the next progress update fills them again.
	    StateString = "";
	    DistanceToTrigger = "-";
	    ConditionIsMetString = "-";
    }
}
