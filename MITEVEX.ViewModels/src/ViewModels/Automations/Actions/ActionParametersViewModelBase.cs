/*
 * Wraps an action's creation parameters in a disposable view model. The static Create factory
 * inspects the runtime parameter type and builds the matching view model, passing the currency
 * converter along.
 */
using System;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.EngineModels.Automations.Actions.CreationParameters;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.ViewModels.ViewModels.Automations.Actions;

public abstract class ActionParametersViewModelBase : ViewModelBase, IDisposable
{

    protected ActionParametersViewModelBase(IActionParameters parameters)
    {
        Parameters = parameters;
    }
    public IActionParameters Parameters { get; init; }
    public abstract void Dispose();

    /// <summary>
    /// Both start-algo and place-order parameters map to the same TradeActionParametersViewModel.
    /// Any other parameter type throws NotSupportedException naming that type, so each new
    /// parameter class needs its own case here.
    /// </summary>
    public static ActionParametersViewModelBase Create(IActionParameters actionParameters, ITheCurrencyConverter currencyConverter)
        => actionParameters switch
        {
            StartAlgoActionParameters p => new TradeActionParametersViewModel(p, currencyConverter),
            PlaceOrderActionParameters p1 => new TradeActionParametersViewModel(p1, currencyConverter),
            _ => throw new NotSupportedException($"Unsupported action parameters type: {actionParameters.GetType()}"),
        };
}
