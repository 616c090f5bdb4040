/*
 * Keeps a UI cache of algo representations keyed by AlgoGuid and runs the user's bulk actions on
 * session algos. The constructor starts filling the cache from cached historical algos, then keeps
 * each entry's API key link in step with key additions, removals and loading. The clone,
 * clone-and-edit and move-to-automation actions first check that the algo's account is present in
 * DesktopServices.Subway. Per-algo failures are collected as ValidationFeedback lists and shown
 * together by HandleFailedAlgoActionFeedback, which groups them by PropertyName. Algos moved into
 * an automation are archived and removed only if the automation dialog returns Yes.
 */
using DynamicData;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.ViewModels.Algos;
using MITEVEX.ViewModels.ViewModels.Automations;
using MITEVEX.ViewModels.ViewModels.Automations.Actions;
using MITEVEX.WebService.Models;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;

namespace MITEVEX.ViewModels.Services;

public partial class UIAlgoRepresentationSource
{
	private readonly DataGridConfigurationManager _dataGridConfigurationManager;
	private readonly IExecutionAlgoHelper _executionAlgoHelper;
	private readonly ITheCurrencyConverter _currencyConverter;
	/// <summary>
	/// Keyed by AlgoGuid, so AddOrUpdate with an existing guid replaces that entry instead of
	/// adding a second one.
	/// </summary>
	private readonly SourceCache<UIAlgoRepresentation, Guid> _sourceCache =
		new(dto => dto.AlgoGuid);
	private HashSet<AlgorithmState> _permissibleHaltAndSweepStates;

	public IExecutionAlgoManager ExecutionAlgoManager { get; }
	public ApiKeyWithExchangeSource ApiKeyWithExchangeSource { get; }


	public UIAlgoRepresentationSource(IExecutionAlgoManager executionAlgoManager,
		IExecutionAlgoHelper executionAlgoHelper,
		ApiKeyWithExchangeSource apiKeyWithExchangeSource,
		ITheCurrencyConverter currencyConverter,
		DataGridConfigurationManager dataGridConfigurationManager)
	{
		ExecutionAlgoManager = executionAlgoManager;
		_executionAlgoHelper = executionAlgoHelper;
		ApiKeyWithExchangeSource = apiKeyWithExchangeSource;
		_currencyConverter = currencyConverter;
		_dataGridConfigurationManager = dataGridConfigurationManager;
		// Not awaited: the constructor returns and the subscriptions below are set up while
		// historical algos are still being fetched and added one by one.
		PopulateLiteHistoricalAlgos();

		executionAlgoManager.SubscribeToAlgosChangedNotifications(SWSubscribeType.AllApiKeys,
			AlgosChanged);

		// For each change set of all API keys, any added key whose UniqueId matches an algo's
		// ApiKeyUniqueId is attached and any removed one detaches it; the remove check runs
		// second, so an add and a remove of the same key in one change set leave the algo with
		// null.
		ApiKeyWithExchangeSource.AllApiKeys.Connect()
			.Subscribe(x =>
			{
				// Iterates a snapshot list, so the loop does not walk the live Items collection.
				var algos = Cache.Items.ToList();
				foreach (var algo in algos)
				{
					var newApi = x.Where(update => update.Reason == ChangeReason.Add)
						.Select(update => update.Current)
						.FirstOrDefault(y => y.UniqueId == algo.ApiKeyUniqueId);
					if (newApi != null)
					{
						algo.ApiKeyWithExchange = newApi;
					}
					if (x.Where(update => update.Reason == ChangeReason.Remove)
						.Any(y => y.Current.UniqueId == algo.ApiKeyUniqueId))
					{
						algo.ApiKeyWithExchange = null;
					}
				}
			});

		// Algos whose key appears in the loaded-key change set, for any change reason, are put
		// back under the same guid so the cache reports them as updated and bound views refresh.
		ApiKeyWithExchangeSource.LoadedApiKeys.Connect()
			.Subscribe(x =>
			{
				var apiUniqueIds = new List<UIAlgoRepresentation>();

				var algos = Cache.Items.ToList();
				foreach (var algo in algos)
				{
					if (x.Any(y => y.Current.UniqueId == algo.ApiKeyUniqueId))
					{
						apiUniqueIds.Add(algo);
					}
				}

				Cache.AddOrUpdate(apiUniqueIds);
			});
	}

	public ISourceCache<UIAlgoRepresentation, Guid> Cache => _sourceCache;

	/// <summary>
	/// Prefers the live session algo and falls back to fetching the historical one; a null result
	/// is skipped. The API key may be null if it is not in AllApiKeys. Each algo has its own try,
	/// so one failure (including SingleOrDefault finding two keys with the same UniqueId) is logged
	/// and the loop goes on.
	/// </summary>
	private async Task PopulateLiteHistoricalAlgos()
	{
		var cachedHistoric = await ExecutionAlgoManager.GetCachedHistoricalAlgos();
		foreach (var algo in cachedHistoric)
		{
			try
			{
				ISessionAlgo? actualAlgo;
				if (!ExecutionAlgoManager.TryGetSessionAlgo(algo.Info.AlgoGuid, out actualAlgo))
					actualAlgo = await ExecutionAlgoManager.GetHistoricalAlgo(algo.Info.AlgoGuid);

				if (actualAlgo != null)
				{
					var apiKeyWithExchange = ApiKeyWithExchangeSource.AllApiKeys.Items.SingleOrDefault(x => x.UniqueId == algo.Info.ApiKeyUniqueId);
					var uIAlgoRepresentation = new UIAlgoRepresentation(actualAlgo, apiKeyWithExchange, this);
					_sourceCache.AddOrUpdate(uIAlgoRepresentation);
				}

			}
			catch (Exception e)
			{
				await GlobalServices.Logger.Error(e, nameof(PopulateLiteHistoricalAlgos));
			}
		}
	}


	/// <summary>
	/// Disposed representations are ignored, so a disposed object is never put back into the cache.
	/// </summary>
	public void Update(UIAlgoRepresentation algoRepresentation)
	{
		if (algoRepresentation.IsDisposed == false)
		{
			_sourceCache.AddOrUpdate(algoRepresentation);
		}
	}

	/// <summary>
	/// Each algo is checked in turn: its account must be registered in Subway, then fully loaded,
	/// then its cloned parameters must pass validation; only then is the clone made. All failures
	/// are gathered and shown in one dialog after the loop, so a run of three algos with one
	/// unloaded account still clones the other two.
	/// </summary>
	public async Task TryCloneAlgos(List<ISessionAlgo> algos, bool outstandingVolumeOnly)
	{
		var failedAlogos = new Dictionary<ISessionAlgo, List<ValidationFeedback>>();

		foreach (var algo in algos)
		{
			// We need to handle accounts that aren't loaded or haven't loaded yet
			var algoInfo = algo.GetAlgoInfo();

			if (DesktopServices.Subway.TryGetSWExchange(algoInfo.ApiKeyUniqueId, out var account) == false)
			{
				AddAlgoToFeedbackDictionary(algo,
					new ValidationFeedback
					{
						Message = $"The account {algoInfo.AccountName} is not loaded. Please load the account first.",
						PropertyName = "Account",
						ValidationFeedbackType = ValidationFeedbackType.Error
					});
			}
			else
			if (account == null || account.SWExchangeInfo.IsFullyLoadedAndReady == false)
			{
				AddAlgoToFeedbackDictionary(algo,
					new ValidationFeedback
					{
						Message = $"The account {algoInfo.AccountName} has not loaded completely. Please wait for the account to load.",
						PropertyName = "Account",
						ValidationFeedbackType = ValidationFeedbackType.Error
					});
			}
			else
			{
				var originalParams = await _executionAlgoHelper.CloneAlgoParameters(algo,
					outstandingVolumeOnly);

				// Validation uses the ClonedOrder source, while the clone below is created with
				// the Manual source.
				var validationFeedback = (await _executionAlgoHelper.GetValdidationFeedBack(algoInfo.AlgoName,
					originalParams, OrderCreationSource.ClonedOrder))
					.Where(x => x.ValidationFeedbackType > ValidationFeedbackType.Success)
					.ToList();

				if (validationFeedback.Any())
				{
					validationFeedback.ForEach(x => AddAlgoToFeedbackDictionary(algo, x));
				}
				else
				{
					var cloneResult = await _executionAlgoHelper.CloneAlgoFrom(
						algo, outstandingVolumeOnly, OrderCreationSource.Manual);
					if (!cloneResult.Success)
					{
						// The empty PropertyName matches none of the grouping checks, so a failed
						// clone is listed under the unexpected-reasons section and logged.
						AddAlgoToFeedbackDictionary(algo, new ValidationFeedback
						{
							PropertyName = string.Empty,
							Message = cloneResult.ErrorMessage,
							ValidationFeedbackType = ValidationFeedbackType.Error
						});
					}
				}
			}

		}

		// Handle any failed algo actions
		if (failedAlogos.Any())
		{
			await HandleFailedAlgoActionFeedback(failedAlogos);
		}

		// Captures failedAlogos; it creates the list on an algo's first feedback and appends to it
		// after that.
		void AddAlgoToFeedbackDictionary(ISessionAlgo algo, ValidationFeedback feedback)
		{
			if (!failedAlogos.TryGetValue(algo, out var errors))
			{
				failedAlogos.Add(algo, errors = new List<ValidationFeedback>());
			}
			errors.Add(feedback);
		}
	}

	/// <summary>
	/// Single-algo version: account failures are shown at once and the method returns; otherwise
	/// the cloned parameters are wrapped in a trade action and opened in an edit dialog. The dialog
	/// result is not read here, and the view model is disposed once the dialog closes.
	/// </summary>
	public async Task CloneAndEdit(ISessionAlgo algo, bool outstandingVolumeOnly)
	{
		var validationErrors = new List<ValidationFeedback>();

		var algoInfo = algo.GetAlgoInfo();
		if (DesktopServices.Subway.TryGetSWExchange(algoInfo.ApiKeyUniqueId, out var account) == false)
		{
			validationErrors.Add(
				new ValidationFeedback
				{
					Message = $"The account {algoInfo.AccountName} is not loaded. Please load the account first.",
					PropertyName = "Account",
					ValidationFeedbackType = ValidationFeedbackType.Error
				});

			await HandleFailedAlgoActionFeedback(new() { { algo, validationErrors } });
			return;
		}
		else
		if (account == null || account.SWExchangeInfo.IsFullyLoadedAndReady == false)
		{
			// Uses the same message and PropertyName as the branch above, so both cases land in
			// the accounts-not-loaded group.
			validationErrors.Add(
				new ValidationFeedback
				{
					Message = $"The account {algoInfo.AccountName} is not loaded. Please load the account first.",
					PropertyName = "Account",
					ValidationFeedbackType = ValidationFeedbackType.Error
				});
			
			await HandleFailedAlgoActionFeedback(new() { { algo, validationErrors } });
			return;
		}

		var clonedParams = await _executionAlgoHelper.CloneAlgoParameters(algo, outstandingVolumeOnly);

		var tradeAction = new AlgoTradeAction(algoInfo.AlgoName, clonedParams,
			algo.GetAccountInstrumentAtCreation());

		var editAlgo = new EditAlgoViewModel(ApiKeyWithExchangeSource, _currencyConverter,
			_executionAlgoHelper,
			tradeAction, _dataGridConfigurationManager);

		var dialogConfig = new WindowDialogConfig()
		{
			Title = "Clone Algo",
			Content = editAlgo,
			YesText = "Create & Start",
			NoText = "Create",
			CancelText = "Cancel",
			InitialSize = new DialogSize(430, 800),
			MinimumSize = new DialogSize(430, 500),
		};

		await DesktopServices.WindowDialogService.ShowDialog(dialogConfig);
		editAlgo.Dispose();
	}

	/// <summary>
	/// Representations without a SessionAlgo are skipped without feedback. An algo moves only if
	/// its account is registered in Subway, its state is Sleeping and it is not historical; this
	/// path does not check IsFullyLoadedAndReady. Failures are shown before the automation dialog
	/// opens.
	/// </summary>
	public async Task MoveToAutomations(List<UIAlgoRepresentation> algos,
		UIAutomationRepresentationSource automationProvider,
		IExecutionAlgoManager executionAlgoManager)
	{
		var algosToMove = new List<ISessionAlgo>();
		var failedAlogos = new Dictionary<ISessionAlgo, List<ValidationFeedback>>();

		foreach (var algo in algos)
		{
			if (algo.SessionAlgo != null)
			{
				var algoInfo = algo.SessionAlgo.GetAlgoInfo();

				if (DesktopServices.Subway.TryGetSWExchange(algoInfo.ApiKeyUniqueId, out var account) == false)
				{
					var feedback = new ValidationFeedback
					{
						Message = $"The account {algoInfo.AccountName} is not loaded. Please load the account first.",
						PropertyName = "Account",
						ValidationFeedbackType = ValidationFeedbackType.Error
					};
					AddAlgoToFeedbackDictionary(failedAlogos, algo.SessionAlgo, feedback);
				}
				else if (algoInfo.State != AlgorithmState.Sleeping || algo.IsHistorical)
				{
					var feedback = new ValidationFeedback
					{
						Message = $"The algorithm {algo.AlgoName} is not ready and will be excluded.",
						PropertyName = "AlgorithmState",
						ValidationFeedbackType = ValidationFeedbackType.Error
					};
					AddAlgoToFeedbackDictionary(failedAlogos, algo.SessionAlgo, feedback);
				}
				else
				{
					algosToMove.Add(algo.SessionAlgo);
				}
			}
		}

		// Handle any failed algo actions
		await HandleFailedAlgoActionFeedback(failedAlogos, "Algo(s) failed to move");

		if (algosToMove.Any())
		{
			var vm = new AddEditAutomationViewModel(automationProvider, _dataGridConfigurationManager);
			foreach (var algo in algosToMove)
			{
				// Each algo becomes an action built from its current parameters and its account
				// instrument at creation.
				TradeAction tradeAction = new AlgoTradeAction(algo.GetAlgoInfo().AlgoName,
					algo.GetParamsBase(),
					algo.GetAccountInstrumentAtCreation());
				if (tradeAction is PlaceOrderTradeAction placeOrderAction)
				{
					// The two flags are combined into one value, marking the order as both
					// automation-created and cloned.
					placeOrderAction.Order.AddOrderCreationSource(
						OrderCreationSource.Automation |
						OrderCreationSource.ClonedOrder);
				}

				var determineActionType = tradeAction;

				vm.Actions.Add(new TradeActionParametersViewModel(determineActionType,
					_currencyConverter));
			}

			var result = await DesktopServices.WindowDialogService.ShowDoWorkDialog(
				"Add Automation", vm,
				new DialogSize(700, 780));
			// Disposed before checking the result, because only the returned DialogResult is
			// needed after this.
			vm.Dispose();
			if (result == DialogResult.Yes)
			{
				// The source algos are archived only after the user confirms the automation with
				// Yes; the other dialog results leave them in place.
				await ArchiveAndDeleteAlgos(algosToMove, executionAlgoManager);
			}
		}

		// Static, so the dictionary is passed in; the first feedback for an algo creates a
		// one-item list.
		static void AddAlgoToFeedbackDictionary(Dictionary<ISessionAlgo, List<ValidationFeedback>> dictionary, ISessionAlgo algo, ValidationFeedback feedback)
		{
			if (dictionary.TryGetValue(algo, out var errors))
			{
				errors.Add(feedback);
			}
			else
			{
				dictionary.TryAdd(algo, [feedback]);
			}
		}
	}

	/// <summary>
	/// Null entries are skipped. A running algo is not archived; instead an awaited dialog names
	/// its guid, so the user dismisses each one before the loop continues. For other states,
	/// archiving is done before the algo is removed from the cache.
	/// </summary>
	public async Task ArchiveAndDeleteAlgos(IEnumerable<ISessionAlgo> algos, IExecutionAlgoManager executionAlgoManager)
	{
		foreach (var algo in algos)
		{
			if (algo is not null)
			{
				if (algo.GetAlgoInfo().State != AlgorithmState.Running)
				{
					await executionAlgoManager.ArchiveAlgo(algo);
					await executionAlgoManager.RemoveArchivedAlgoFromCache(algo.GetAlgoGuid());
				}
				else
				{
					await DesktopServices.WindowDialogService.ShowDialog(
						"Algo Is Running",
						$"Cannot archive and delete algo{Environment.NewLine}{algo.GetAlgoInfo().AlgoGuid}{Environment.NewLine}because it is running.",
						"OK");
				}
			}
		}
	}

	/// <summary>
	/// Splits the algos into four disjoint groups in priority order: account, then size, then
	/// state, then everything else. For example, an algo with feedback on both "Quantity" and
	/// "Account" is listed only under accounts. An empty dictionary returns without showing a
	/// dialog.
	/// </summary>
	private async Task HandleFailedAlgoActionFeedback(Dictionary<ISessionAlgo, List<ValidationFeedback>> algoFeedback, string errorTitle = "Algo(s) Failed to Clone")
	{
		// Handle any failed algo actions
		if (algoFeedback.Count == 0) { return; }

		// Find the algos with the validation errors classed as account not loaded
		var accountsNotLoadedAlgos = algoFeedback
			.Where(x => AccountNotLoaded(x.Value))
			.ToDictionary(x => x.Key, x => x.Value);

		var belowMinSizeAlgos = algoFeedback
			.Where(x => !AccountNotLoaded(x.Value) && BelowMinSize(x.Value))
			.ToDictionary(x => x.Key, x => x.Value);

		var algosThatDidNotMeetTheStateRequirements = algoFeedback
			.Where(x => !AccountNotLoaded(x.Value) && !BelowMinSize(x.Value)
					 && IsState(x.Value))
			.ToDictionary(x => x.Key, x => x.Value);

		var algosThatCannotBeClonedForOtherReasons = algoFeedback
			.Where(x => !AccountNotLoaded(x.Value)
						&& !BelowMinSize(x.Value)
						&& !IsState(x.Value))
			.ToDictionary(x => x.Key, x => x.Value);


		// Each non-empty section is appended in turn and followed by a blank line; only the last
		// section ends with a pointer to the logs.
		string message = "";

		if (accountsNotLoadedAlgos.Count > 0)
		{
			message = "The following accounts are required to be loaded:\n\n";
			foreach (var algo in accountsNotLoadedAlgos.Keys)
			{
				var info = algo.GetAlgoInfo();
				message += $"\t{info.AccountName} {info.AlgoName} {info.SymbolExchange}\n";
			}
			message += Environment.NewLine;
		}

		if (belowMinSizeAlgos.Count > 0)
		{
			message += "The following algo(s) are below the minimum size:\n\n";
			foreach (var algo in belowMinSizeAlgos.Keys)
			{
				var info = algo.GetAlgoInfo();
				message += $"\t{info.AlgoName} {info.SymbolExchange} {info.ExchangeName}\n";
			}
			message += Environment.NewLine;
		}

		if (algosThatDidNotMeetTheStateRequirements.Count > 0)
		{
			message += "The following algo(s) are not in an actionable state:\n\n";
			foreach (var algo in algosThatDidNotMeetTheStateRequirements.Keys)
			{
				var info = algo.GetAlgoInfo();
				message += $"\t{info.AlgoName} {info.SymbolExchange} {info.ExchangeName}\n";
			}
			message += Environment.NewLine;
		}

		if (algosThatCannotBeClonedForOtherReasons.Count > 0)
		{
			// Only this group has its feedback messages written to the log, one warning per algo.
			await GlobalServices.Logger.Debug($"{algosThatCannotBeClonedForOtherReasons.Count} algos could not be cloned and the issues were logged");
			message += "The following algo(s) could not be cloned for unexpected reasons:\n\n";
			foreach (var algo in algosThatCannotBeClonedForOtherReasons)
			{
				var info = algo.Key.GetAlgoInfo();
				message += $"\t{info.AlgoName} {info.SymbolExchange} {info.ExchangeName}\n";
				await GlobalServices.Logger.Warn($"{info.AlgoName} could not be cloned for {info.SymbolSW} on {info.ExchangeName}" +
												$" with reaons: {string.Join(',', algo.Value.Select(x => x.Message))}");
			}
			message += "\nSee logs for more info.";
		}

		// The default title refers to cloning; MoveToAutomations passes its own title.
		await DesktopServices.WindowDialogService.ShowDialog(errorTitle, message, "OK");

		// Case-insensitive substring match, so any PropertyName containing "account" counts, not
		// only the exact "Account".
		static bool AccountNotLoaded(IEnumerable<ValidationFeedback> errors)
			=> errors.Any(e => e.PropertyName.Contains("Account", StringComparison.OrdinalIgnoreCase));

		// Matches names containing size, quantity or volume, for example "OrderSize" or
		// "TotalVolume".
		static bool BelowMinSize(IEnumerable<ValidationFeedback> errors)
			=> errors.Any(e => e.PropertyName.Contains("Size", StringComparison.OrdinalIgnoreCase)
							|| e.PropertyName.Contains("quantity", StringComparison.OrdinalIgnoreCase)
							|| e.PropertyName.Contains("Volume", StringComparison.OrdinalIgnoreCase));

		// Matches the "AlgorithmState" feedback added by MoveToAutomations for algos that are not
		// ready.
		static bool IsState(IEnumerable<ValidationFeedback> errors)
			=> errors.Any(e => e.PropertyName.Contains("AlgorithmState", StringComparison.OrdinalIgnoreCase));
	}


}
