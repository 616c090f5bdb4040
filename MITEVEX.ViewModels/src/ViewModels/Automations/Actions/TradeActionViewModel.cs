/*
 * Shows one place-order or start-algo automation action: how often it ran, its last known state
 * and its trade parameters. The constructor derives the first run count and state from the
 * action's stored results and wraps its parameters. Later engine updates arrive through
 * Update(ActionUpdateDTO), which recomputes the same fields from the DTO. A command opens a dialog
 * with the full parameters, and Dispose releases the wrapped parameter view model.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.EngineModels.Automations.Actions;
using MITEVEX.Models.EngineModels.Automations.UpdateDTOs;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Algos.Parameters;
using MITEVEX.ViewModels.ViewModels.DMA.TradeConfirmation;
using MITEVEX.ViewModels.ViewModels.Trading;
using MITEVEX.Utilities;
using MITEVEX.Engine.Utilities;

using static MITEVEX.Models.EngineModels.Automations.ExtensionMethods;


namespace MITEVEX.ViewModels.ViewModels.Automations.Actions
{
	public partial class TradeActionViewModel : ActionViewModelBase, IDisposable
	{
		[ObservableProperty] public partial TradeActionParametersViewModel TradeActionParameters { get; protected set; }
		[ObservableProperty] public partial string TimesRun { get; protected set; } = "-";
		[ObservableProperty] public partial string LastState { get; protected set; } = "-";
		[ObservableProperty] public partial string LastStates { get; protected set; }

		public TradeActionViewModel(ActionModelBase action, ITheCurrencyConverter currencyConverter) : base(action)
		{
			if (action.ActionResults.Count > 0)
			{
				// Null and blank states are dropped before distinct values are counted. With a
				// single distinct value, the state shown is the first result's, so that first
				// result may still show as unknown.
				var uniqueResults = action.ActionResults.Select(x => x.GetLastKnownState()?.ToString() ?? string.Empty).Where(x => x != string.Empty).Distinct();
				if (uniqueResults.Count() <= 1)
				{
					// At most one distinct state, so it is shown on its own (or as unknown) and no list is needed.
					LastState = action.ActionResults.First().GetLastKnownState()?.ToString() ?? "Unkown state";
				}
				else
				{
					LastState = "Multiple States";
					// For example, the distinct states A, B and C join into "A, B, C".
					LastStates = uniqueResults.Aggregate((x, y) => $"{x}, {y}");
				}
			}

			// Any other action type throws, so construction fails instead of leaving
			// TradeActionParameters null.
			if (action is PlaceOrderActionModel placeOrderActionModel)
			{
				TradeActionParameters = new TradeActionParametersViewModel(placeOrderActionModel.Parameters, currencyConverter);
			}
			else if (action is StartAlgoActionModel startAlgoActionParameters)
			{
				TradeActionParameters = new TradeActionParametersViewModel(startAlgoActionParameters.Parameters, currencyConverter);
			}
			else
			{
				throw new NotSupportedException($"Unsupported action type: {action.GetType()}");
			}

			// Zero results show "-", and three results show "3".
			TimesRun = action.ActionResults.Count == 0 ? "-" : action.ActionResults.Count.ToString();
		}

		[RelayCommand]
		async Task ShowActionParameters()
		{
			try
			{
				TradeParametersViewModelBase parameters = null;
				// Parameters of neither type leave parameters null, and the method returns without
				// opening a dialog.
				switch (TradeActionParameters.Parameters)
				{
					case MITEVEX.Models.EngineModels.Automations.Actions.CreationParameters.PlaceOrderActionParameters placeOrderActionParameters:
						// The order's own quantity is passed as a one-element collection.
						parameters = OrderParametersViewModelBase.Create(placeOrderActionParameters.PlaceOrder, [placeOrderActionParameters.PlaceOrder.Quantity], placeOrderActionParameters.GetDisplaySymbol(), placeOrderActionParameters.Account);
						break;
					case MITEVEX.Models.EngineModels.Automations.Actions.CreationParameters.StartAlgoActionParameters startAlgoActionParameters:
						parameters = AlgoParametersViewModelBase.Create(startAlgoActionParameters.AlgoParameters);
						break;
				}

				if (parameters == null)
					return;

				var headervm = new TradeParameterHeaderViewModel(parameters);

				await DesktopServices
				   .WindowDialogService
				   .ShowDialog("Action Parameters", headervm, "OK");

				// Disposed only after the awaited dialog call returns, because the header view
				// model wraps it until then.
				parameters.Dispose();
			}
			catch (Exception ex)
			{
				await GlobalServices.Logger.Error_UI(ex, nameof(ShowActionParameters));
			}
		}

		public override void Update(ActionUpdateDTO actionViewModel)
		{
			// Unlike in the constructor, zero executions show "0" here rather than "-".
			TimesRun = actionViewModel.TimesExecuted.ToString();
			// LastState arrives untyped. Anything other than a List<RunActionResult>, including
			// null, falls to the unknown-state branch.
			var list = actionViewModel.LastState as List<RunActionResult>;

			if (list != null)
			{
				// An empty list resets both fields to the values of an action that has never run.
				if (list.Count == 0)
				{
					LastState = "-";
					LastStates = null;
					return;
				}

				var uniqueResults = list.Select(x => x.GetLastKnownState()?.ToString() ?? string.Empty).Where(x => x != string.Empty).Distinct();
				if (uniqueResults.Count() <= 1)
				{
					LastState = list.First().GetLastKnownState()?.ToString() ?? "Unkown state";
					// Clearing LastStates keeps a list from an earlier multi-state update from
					// lingering.
					LastStates = null;
				}
				else
				{
					LastState = "Multiple States";
					LastStates = uniqueResults.Aggregate((x, y) => $"{x}, {y}");
				}

			}
			else
			{
				LastState = "Unkown state";
				LastStates = null;
			}
		}

		public override void Update(ActionModelBase model)
		{
			throw new NotImplementedException();
		}

		public override string ToDisplayString()
		{
			// Joins symbol, action name, side, volume and currency with spaces, read from
			// LatestModel and the wrapped parameters.
			return $"{LatestModel.GetDisplaySymbol()} {LatestModel.GetActionFriendlyName()} {LatestModel.GetBuySell()} {TradeActionParameters.OrderVolume} {TradeActionParameters.ExchangeCurrency}";
		}

		/// <summary>
		/// Only the wrapped parameters need releasing. The null check covers a constructor that
		/// threw before assigning them.
		/// </summary>
		public void Dispose()
		{
			TradeActionParameters?.Dispose();
		}
	}
}
