/*
 * Maintains one DynamicData cache of API-key wrappers keyed by UniqueId and keeps it in step with
 * the key file and with exchange load progress. It also exposes two filtered live views of that
 * cache. The key-file callback adds, refreshes and removes wrappers. Load-progress notifications
 * update a wrapper's status, which moves it into or out of the filtered views. A one-second timer
 * on the UI thread copies open order and position counts from each running exchange. A static
 * helper asks the algo and automation managers whether keys may be unloaded and shows a warning
 * dialog when they may not.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Aggregation;
using DynamicData.Kernel;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.Interfaces.Automations;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Models;

namespace MITEVEX.ViewModels.Services
{
    public class ApiKeyWithExchangeSource
    {
        public ApiKeyWithExchangeSource(IKeyFileManager keyFileManager,
            IApiKeyPreLoadService apiKeyPreLoadService,
            IExecutionAlgoManager algoManager,
            IAutomationManager automationManager,
            IJsonErrors jsonErrors)
        {
            AlgoManager = algoManager;
            AutomationManager = automationManager;
            KeyFileManager = keyFileManager;
            ApiKeyPreLoadService = apiKeyPreLoadService;
            JsonErrors = jsonErrors;
            // _tags is set by its field initializer before this body runs, so the read-only
            // wrapper reflects every later Clear and AddRange on it.
            AvailableTags = new(_tags);
            // Holds only wrappers whose status is exactly LoadComplete; the filter re-tests a
            // wrapper whenever it is pushed back with AddOrUpdate.
            _fullyLoadedApiKeys = _sourceAllApiKeys
                .Connect()
                .Filter(x => x.LoadedStatus == SWExchangeLoadingStatus.LoadComplete)
                .AsObservableCache();

            // Takes any status above the enum's default value up to and including LoadComplete, so
            // keys still loading count as loaded here, while the default value and anything past
            // LoadComplete are excluded.
            _loadedApiKeys = _sourceAllApiKeys
                .Connect()
                .Filter(x => x.LoadedStatus is > default(SWExchangeLoadingStatus) and
                                <= SWExchangeLoadingStatus.LoadComplete)
                .AsObservableCache();

            KeyFileManager.SubscribeToOnKeyFileChanged(SWSubscribeType.Subscribe, CallBack_KeyFileModified);
            DesktopServices.Subway.SubscribeToSWExchangeLoadProgress(SWSubscribeType.Subscribe, _subWay_SWExchangeLoadProgress);
            // Fills the cache from the key file at once instead of waiting for the first change
            // event; the subscriptions above are already in place, so a change made after this
            // read is still delivered.
            CallBack_KeyFileModified(EventArgs.Empty);

            // Polls every second on the UI thread, so the counts shown for a key can lag the
            // exchange by up to a second.
            Observable.Interval(TimeSpan.FromSeconds(1)).ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    UpdateOpenPositionsAndOrders();
                });
        }

        /// <summary>
        /// Keyed by UniqueId, so AddOrUpdate with a wrapper already present replaces that entry and
        /// emits an update instead of adding a second one.
        /// </summary>
        readonly SourceCache<ApiKeyWithExchange, string> _sourceAllApiKeys = new(dto => dto.UniqueId);
        readonly IObservableCache<ApiKeyWithExchange, string> _fullyLoadedApiKeys;
        readonly IObservableCache<ApiKeyWithExchange, string> _loadedApiKeys;

        /// <summary>
        /// Counts are written onto the wrapper on every pass, but the wrapper is re-pushed only
        /// when one of them differs. For example, a stored OpenOrders of 2 against an
        /// ActiveOrdersCount of 3 sets update, re-adds the wrapper and notifies observers, while
        /// equal counts emit nothing.
        /// </summary>
        void UpdateOpenPositionsAndOrders()
        {
            foreach (var keyVal in _sourceAllApiKeys.KeyValues)
            {
                // Keys with no exchange found in Subway keep their last counts.
                if (DesktopServices.Subway.TryGetSWExchange(keyVal.Key, out var swExch) &&
                    swExch is not null)
                {
                    var exchInfo = swExch.SWExchangeInfo;

                    bool update = keyVal.Value.OpenOrders != exchInfo.ActiveOrdersCount ||
                                  keyVal.Value.OpenPositions != exchInfo.PositionsCount;

                    keyVal.Value.OpenOrders = exchInfo.ActiveOrdersCount;
                    keyVal.Value.OpenPositions = exchInfo.PositionsCount;

                    if (update)
                    {
                        _sourceAllApiKeys.AddOrUpdate(keyVal.Value);
                    }
                }
            }
        }

        /// <summary>
        /// If the key is not in the cache yet, the lookup is retried up to three more times,
        /// waiting 150 ms after each try. If the key is still missing, the event is logged and
        /// dropped.
        /// </summary>
        async Task _subWay_SWExchangeLoadProgress(SWExchangeLoadProgressDTO arg)
        {
            try
            {
                var apiKeyLookup = _sourceAllApiKeys.Lookup(arg.ChangedApiKey.UniqueId);
                var retryAttemptsLeft = 3;

                while (!apiKeyLookup.HasValue &&
                       retryAttemptsLeft > 0)
                {
                    apiKeyLookup = _sourceAllApiKeys.Lookup(arg.ChangedApiKey.UniqueId);
                    await Task.Delay(150);
                    retryAttemptsLeft--;
                }
                if (!apiKeyLookup.HasValue)
                {
                    await GlobalServices.Logger.Error("Error updating key load status, could not find Key " + arg.ChangedApiKey.AccountName,
                        nameof(_subWay_SWExchangeLoadProgress));
                    return;
                }
                // Re-adding after Update makes the cache emit a change, so the filtered views
                // re-test the new status.
                apiKeyLookup.Value.Update(arg);
                _sourceAllApiKeys.AddOrUpdate(apiKeyLookup.Value);
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error(
                    "There was an issue updating the exchange status for a loading exchange. Error: " + e.Message,
                    nameof(_subWay_SWExchangeLoadProgress));
            }
        }

        /// <summary>
        /// Callback when Key file updates. 
        /// </summary>
        Task CallBack_KeyFileModified(EventArgs arg)
        {
            try
            {
                // Tags are read here but applied on the UI scheduler, because _tags backs
                // AvailableTags; duplicates are dropped when they are applied.
                List<string> tags = KeyFileManager.GetAvailableTags().ToList();
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    _tags.Clear();
                    _tags.AddRange(tags.Distinct());
                });
                // All removals and adds run inside one Edit, so observers get a single changeset.
                // Example: the cache holds A and B and the key file holds B and C; A is removed, C
                // gets a new wrapper, and B is refreshed from its DTO.
                _sourceAllApiKeys.Edit(edit =>
                {
                    List<ApiKeyFullDTO> apiKeys = KeyFileManager.GetApiKeyFullDTOs();
                    var alreadyInUIApiKeysNotInKeyManager = edit.Keys
                        .Where(x => apiKeys.All(y => y.UniqueId != x))
                        .ToList();
                    edit.RemoveKeys(alreadyInUIApiKeysNotInKeyManager);

                    // Computed after the removals, from ids that have no wrapper yet; these
                    // wrappers are not in edit, so the refresh loop below skips them.
                    List<ApiKeyWithExchange> apikeysWithExchToAdd = apiKeys.Where(x =>
                            edit.Lookup(x.UniqueId).HasValue == false)
                        .Select(x => new ApiKeyWithExchange(x))
                        .ToList();

                    List<ApiKeyWithExchange> toAdd = new List<ApiKeyWithExchange>();

                    foreach (KeyValuePair<string, ApiKeyWithExchange> update in edit.KeyValues)
                    {
                        try
                        {
                            // Single throws when the key file has no entry, or more than one
                            // entry, with this id; that sends the key to the catch, which removes
                            // it from the cache.
                            ApiKeyFullDTO keyManagerApiKey = apiKeys.Single(x => x.UniqueId == update.Key);
                            update.Value.Update(keyManagerApiKey);
                            toAdd.Add(update.Value);
                        }
                        catch (Exception)
                        {
                            edit.RemoveKey(update.Key);
                            GlobalServices.Logger.Error("Error updating ApiKey. Removing it from the source", nameof(CallBack_KeyFileModified));
                        }
                    }
                    edit.AddOrUpdate(apikeysWithExchToAdd.Concat(toAdd));
                });

                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                // Errors are passed to the UI error logger, and its task is returned in place of
                // the completed one.
                return GlobalServices.Logger.Error_UI(e,nameof(CallBack_KeyFileModified));
            }
        }

        /// <summary>
        /// Manages the actual ApiKeyWithExchange objects
        /// </summary>
        public ISourceCache<ApiKeyWithExchange, string> AllApiKeys => _sourceAllApiKeys;
        public IObservableCache<ApiKeyWithExchange, string> FullyLoadedApiKeys => _fullyLoadedApiKeys;

        private readonly ObservableCollection<string> _tags = new();
        public ReadOnlyObservableCollection<string> AvailableTags { get; init; }
        public IKeyFileManager KeyFileManager { get; }
        public IExecutionAlgoManager AlgoManager { get; }
        public IAutomationManager AutomationManager { get; }
        public IApiKeyPreLoadService ApiKeyPreLoadService { get; }
        public IJsonErrors JsonErrors { get; }

        public IObservableCache<ApiKeyWithExchange, string> LoadedApiKeys => _loadedApiKeys;
        /// <summary>
        /// Instance shortcut that passes this service's own managers to the static check.
        /// </summary>
        public Task<bool> CanUnloadKeysWithShowMessage(List<ApiKeyDTO> apiKeyDTOs)
        {
            return CanUnloadKeysWithShowMessage(apiKeyDTOs, AlgoManager, AutomationManager);
        }
        #region CanUnloadKeys

        /// <summary>
        /// Duplicates by UniqueId are dropped first. The algo check runs before the automation
        /// check, and the first refusal shows its message in a warning dialog and returns false
        /// without running the next check. The result is true only when both managers allow the
        /// unload.
        /// </summary>
        public static async Task<bool> CanUnloadKeysWithShowMessage(List<ApiKeyDTO> apiKeyDTOs,
            IExecutionAlgoManager algoManager, IAutomationManager automationManager)
        {
            apiKeyDTOs =
                apiKeyDTOs
                    .DistinctBy(x => x.UniqueId)
                    .ToList();
            if (!algoManager.CanUnloadOrReloadKeysBecauseOfRunningAlgos(apiKeyDTOs, out string algoMessage))
            {
                await DesktopServices.WindowDialogService.ShowDialog("Warning",
                    algoMessage, "OK");
                return false;
            }

            if (!automationManager.CanUnloadOrReloadKeysBecauseOfRunningAutomations(apiKeyDTOs, out string autoMessage))
            {
                await DesktopServices.WindowDialogService.ShowDialog("Warning",
                    autoMessage, "OK");
                return false;
            }

            return true;
        }
        #endregion
    }
}
