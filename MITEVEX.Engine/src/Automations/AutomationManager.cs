/*
 * Keeps the automation workers keyed by automation id. Each model is stored as '<id>.json' in the
 * automations folder, with its '.log.jsonl' log beside it. Loading runs on a background task
 * started in the constructor, and lookups through GetWorker and the listing calls await that task
 * first. Creation builds a revision from parameters, adds a worker, saves it and notifies;
 * updates, starts, disables and forced runs are passed to the worker found by id. Exchange load
 * progress restarts workers that were waiting for their accounts.
 */
using System.Diagnostics.CodeAnalysis;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Automations.Actions;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Actions;
using MITEVEX.Models.EngineModels.Automations.Actions.CreationParameters;
using MITEVEX.Models.EngineModels.Automations.Conditions;
using MITEVEX.Models.EngineModels.Automations.Conditions.CreationParameters;
using MITEVEX.Models.EngineModels.Automations.Notifications;
using MITEVEX.Models.EngineModels.Automations.Notifications.CreationParameters;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Automations;
using MITEVEX.Utilities.FilePathService;

namespace MITEVEX.Engine.Automations
{
    /// <summary>
    /// Creates the automations, one worker each, and keeps each in its own file in the automations
    /// folder beside its log. The saved automations are loaded when the manager is made; a file
    /// that cannot be loaded is moved aside with its log.
    /// </summary>
    public class AutomationManager : AutomationManagerBase, IAutomationManager
    {
        /// <summary>
        /// Appended to the automation id to name its log file next to the '&lt;id&gt;.json' model
        /// file.
        /// </summary>
        private const string LogFileExtension = ".log.jsonl";
        /// <summary>
        /// Workers keyed by automation id, written by AddWorker and StopAndRemoveAutomation and
        /// read from event handlers and API calls on other tasks.
        /// </summary>
        private readonly SWConcDictionary<Guid, AutomationWorker> _workers = new();
        /// <summary>
        /// Completes once LoadAutomations has gone through the folder; calls await it so they see
        /// the saved automations.
        /// </summary>
        private readonly Task _loaded;

        /// <summary>
        /// Conditions write their every check to the log.
        /// </summary>
        public static bool VerboseLoggingEnabled { get; set; }

        public AutomationManager(AutomationServicePackage automationServicePackage) : base(automationServicePackage)
        {
            // The constructor returns before loading ends; the subscription below can fire
            // meanwhile, which is why its handler awaits _loaded first.
            _loaded = Task.Run(LoadAutomations);
            _automationServicePackage.SubWay.SubscribeToSWExchangeLoadProgress(SWSubscribeType.Subscribe, OnSWExchangeLoadProgress);
        }

        /// <summary>
        /// An automation that was started while its actions' accounts were not loaded starts
        /// monitoring once they are.
        /// </summary>
        private async Task OnSWExchangeLoadProgress(SWExchangeLoadProgressDTO progress)
        {
            await _loaded;
            // Only workers waiting in ActionsNotReady whose every action now reports no reasons
            // are restarted; StartAutomationProcesses checks expiry and readiness again itself.
            foreach (var worker in _workers.Values.Where(w => w.State == AutomationState.ActionsNotReady && w.ActionWorkers.All(a => a.GetAutomationNotReadyReason().Count == 0)))
            {
                await worker.StartAutomationProcesses();
            }
        }

        /// <summary>
        /// Unlike GetAutomationWorkers, this does not await loading, so it returns whatever workers
        /// are registered at that moment.
        /// </summary>
        public List<AutomationWorker> AutomationsWorkers => _workers.ValuesList;

        public async Task<List<IAutomationWorker>> GetAutomationWorkers()
        {
            await _loaded;
            return _workers.Values.Cast<IAutomationWorker>().ToList();
        }

        public async Task<List<AutomationModelOverview>> GetAutomationOverviews()
        {
            await _loaded;
            // LastRevision is the latest time a revision was replaced, or the creation date when
            // the model has no historical revisions.
            return _workers.Values.Select(w => w.AutomationModel).Select(m => new AutomationModelOverview
            {
                AutomationID = m.Id,
                Name = m.Name,
                Description = m.Description,
                LastRevision = m.HistoricalRevisions.Keys.DefaultIfEmpty(m.CreationDateUtc).Max(),
                lastExecutionUtc = m.LastExecutionUtc,
                ExpireyDateUtc = m.ExpireyDateUtc,
            }).ToList();
        }

        public async Task<IAutomationWorker> CreateAutomation(AutomationParameters parameters)
        {
            await _loaded;
            // BuildRevision throws for an unknown instrument or parameter type, in which case no
            // worker is added, nothing is saved and no notification goes out.
            var model = new AutomationModel { CurrentRevision = await BuildRevision(parameters) };
            // The worker is built and registered before the model is saved, and saved before
            // subscribers hear of it.
            var worker = await AddWorker(model);
            await SaveAutomation(worker);
            await NotifyAutomationAddUpdateRemoveChanged(model.Id, model, AutomationChangeType.Added);
            return worker;
        }

        public async Task UpdateAutomation(Guid automationId, AutomationParameters parameters)
        {
            var worker = await GetWorker(automationId);
            // The new revision is built before the worker is touched, so a parameter error leaves
            // the current revision in place.
            await worker.ReplaceRevision(await BuildRevision(parameters));
        }

        public async Task<AutomationRevisionValidationResult> ValidateParameters(Guid automationId, AutomationParameters parameters)
        {
            var revision = await BuildRevision(parameters);
            // For an unknown id, the check runs on a temporary worker around a new model; that
            // worker is never registered or saved.
            return _workers.TryGetValue(automationId, out var worker)
                ? await worker.ValidateRevision(revision)
                : await new AutomationWorker(this, _automationServicePackage, new AutomationModel { CurrentRevision = revision }, null!).ValidateRevision(revision);
        }

        /// <summary>
        /// An unknown id throws ArgumentException from GetWorker, as it does for the disable,
        /// update and forced-run calls.
        /// </summary>
        public async Task<bool> StartAutomation(Guid automationId) => await (await GetWorker(automationId)).StartAutomationProcesses();

        public async Task DisableAutomation(Guid automationId) => await (await GetWorker(automationId)).DisableAutomation();

        public async Task TryStopAndRemoveAutomation(Guid automationId)
        {
            await _loaded;
            // Unknown ids are ignored here, unlike the calls that go through GetWorker.
            if (_workers.TryGetValue(automationId, out var worker))
            {
                await StopAndRemoveAutomation(worker.AutomationModel);
            }
        }

        /// <summary>
        /// The automation stops and its file and log are deleted.
        /// </summary>
        public async Task StopAndRemoveAutomation(AutomationModel automationModel)
        {
            // The files are deleted even when no worker was registered, and File.Delete does not
            // throw for a file that does not exist.
            if (_workers.TryRemove(automationModel.Id, out var worker))
            {
                // Shutdown disposes the worker's logger, and that happens before the log file is
                // deleted.
                await worker.Shutdown();
            }
            File.Delete(GetFilePath(automationModel.Id));
            File.Delete(GetLogFilePath(automationModel.Id));
            await NotifyAutomationAddUpdateRemoveChanged(automationModel.Id, automationModel, AutomationChangeType.Removed);
        }

        public async Task ForceRunActions(Guid automationId, bool forceCompletion = false) => await (await GetWorker(automationId)).ForceRunActions(forceCompletion);

        /// <summary>
        /// E-mails the automation's log to support with the user's note.
        /// </summary>
        public async Task<bool> SendLogs(Guid automationId, string userText)
        {
            var worker = await GetWorker(automationId);
            var user = _automationServicePackage.CredentialsManager.SignedInUser;
            // Without a signed-in user nothing is sent and the call returns false; an unknown id
            // has already thrown from GetWorker.
            if (user == null)
            {
                return false;
            }
            try
            {
                var text = $"Automation: {worker.AutomationModel.Name} ({automationId}){Environment.NewLine}{userText}";
                // The automation's name and id are put in front of the user's text, and the log
                // file goes with it; any failure is logged and reported as false.
                await _automationServicePackage.EmailService.SendLogs(user.Email, LogSubmissionType.AutomationIssue, LogSubmissionContract.LegacySubjectPrefix(LogSubmissionType.AutomationIssue), text, true, GetLogFilePath(automationId));
                return true;
            }
            catch (Exception ex)
            {
                await _automationServicePackage.Logger.Error(ex, nameof(SendLogs));
                return false;
            }
        }

        public List<ApiKeyDTO> GetNecessaryAccounts(Guid automationId)
            => _workers.TryGetValue(automationId, out var worker) ? worker.ActionWorkers.SelectMany(a => a.GetNecessaryAccounts()).DistinctBy(k => k.UniqueId).ToList() : [];

        public bool CanUnloadOrReloadKeysBecauseOfRunningAutomations(List<ApiKeyDTO> apiKeyDTOs, out string message)
        {
            var keyIds = apiKeyDTOs.Select(k => k.UniqueId).ToHashSet();
            // Only workers in Monitoring block the keys; a disabled, completed or waiting
            // automation on the same account does not.
            var monitoring = _workers.Values.Where(w => w.State == AutomationState.Monitoring && GetNecessaryAccounts(w.AutomationModel.Id).Any(k => keyIds.Contains(k.UniqueId))).ToList();
            // The message is empty when nothing blocks; otherwise it lists the names of the
            // blocking automations.
            message = monitoring.Count == 0 ? "" : "Disable the automations that trade on these accounts first: " + string.Join(", ", monitoring.Select(w => w.AutomationModel.Name));
            return monitoring.Count == 0;
        }

        public bool TryGetAutomationWorker(Guid automationId, [MaybeNullWhen(false)] out IAutomationWorker worker)
        {
            // worker is null, and the result false, when the id is not registered.
            worker = _workers.TryGetValue(automationId, out var found) ? found : null;
            return worker != null;
        }

        /// <summary>
        /// The automation whose action started the algo.
        /// </summary>
        public bool TryGetAutomationWorkerFromAlgoGuid(Guid algoGuid, [MaybeNullWhen(false)] out IAutomationWorker worker)
        {
            // Scans the start-algo actions of every worker; the first automation whose stored
            // results hold that algo's Guid is returned.
            worker = _workers.Values.FirstOrDefault(w => w.ActionWorkers.OfType<StartAlgoActionWorker>().Any(a => a.StartedAlgo(algoGuid)));
            return worker != null;
        }

        internal async Task SaveAutomation(AutomationWorker worker)
        {
            // Save errors are logged and swallowed, so the worker carries on even when the file
            // was not written.
            try
            {
                // The whole model, with its history and action results, is rewritten on every
                // save.
                await File.WriteAllTextAsync(GetFilePath(worker.AutomationModel.Id), SWSerializer.Serialize(worker.AutomationModel));
            }
            catch (Exception ex)
            {
                await _automationServicePackage.Logger.Error(ex, nameof(SaveAutomation));
            }
        }

        private async Task<AutomationWorker> GetWorker(Guid automationId)
        {
            await _loaded;
            // An unknown id throws rather than returning null.
            return _workers.TryGetValue(automationId, out var worker) ? worker : throw new ArgumentException($"There is no automation {automationId}.");
        }

        private async Task<AutomationWorker> AddWorker(AutomationModel model)
        {
            // Each worker gets its own file logger on its log path, named by the automation id.
            var logger = new FilePerProcessLogger<AutomationLogItemBase>(GetLogFilePath(model.Id), model.Id.ToString(), _automationServicePackage.Logger, _automationServicePackage.BufferManager);
            var worker = new AutomationWorker(this, _automationServicePackage, model, logger);
            // The worker's condition, action and notification workers are built before it is
            // registered, so an exception here leaves the dictionary unchanged.
            await worker.InitializeWorkers();
            // The indexer replaces any worker already registered under the same id.
            _workers[model.Id] = worker;
            return worker;
        }

        /// <summary>
        /// The models of what the parameters ask for: each price condition on its instrument, as
        /// the exchange's bob lists it.
        /// </summary>
        private async Task<AutomationModelRevision> BuildRevision(AutomationParameters parameters)
        {
            var revision = new AutomationModelRevision { Parameters = parameters };
            // Conditions are numbered from 1 in list order; the second one becomes 'Condition2'.
            foreach (var (conditionParameters, index) in parameters.ConditionParameters.Select((c, i) => (c, i)))
            {
                ConditionModelBase condition;
                if (conditionParameters is PriceOverTimeConditionParameterBase price)
                {
                    var bob = await _automationServicePackage.SubWay.GetBob(price.ExchangeName, price.Site);
                    // An instrument that the bob does not list aborts the whole revision with
                    // ArgumentException.
                    if (!bob.TryGetSWInstrument(price.SymbolSW, out var instrument) || instrument == null)
                    {
                        throw new ArgumentException($"{price.ExchangeName} has no instrument {price.SymbolSW}.");
                    }
                    // Sweep and BBO are matched first; every other price parameter type becomes a
                    // last-price condition.
                    condition = price switch
                    {
                        SweepPriceConditionParameters => new SweepPriceConditionModel { Parameters = price, Instrument = instrument },
                        BBOPriceConditionParameters => new BBOBasedConditionModel { Parameters = price, Instrument = instrument },
                        _ => new LastPriceBasedConditionModel { Parameters = price, Instrument = instrument },
                    };
                }
                else if (conditionParameters is TimeConditionParameters time)
                {
                    condition = new TimeBasedConditionModel { Parameters = time };
                }
                else
                {
                    throw new ArgumentException($"Unknown condition {conditionParameters.GetType().Name}");
                }
                condition.Name = $"Condition{index + 1}";
                revision.ConditionModels.Add(condition);
            }
            foreach (var actionParameters in parameters.ActionParameters)
            {
                // Each action parameter type maps to one model type; any other type throws,
                // discarding the revision built so far.
                revision.ActionsModels.Add(actionParameters switch
                {
                    PlaceOrderActionParameters placeOrder => new PlaceOrderActionModel { Parameters = placeOrder },
                    StartAlgoActionParameters startAlgo => new StartAlgoActionModel { Parameters = startAlgo },
                    _ => throw new ArgumentException($"Unknown action {actionParameters.GetType().Name}")
                });
            }
            foreach (var notificationParameters in parameters.NotificationParameters)
            {
                // Notifications map the same way, with toast, webhook and Telegram as the only
                // accepted types.
                revision.NotificationModels.Add(notificationParameters switch
                {
                    ToastNotificationParameters toast => new ToastNotificationModel { Parameters = toast },
                    WebhookNotificationParameters webhook => new WebhookNotificationModel { Parameters = webhook },
                    TelegramNotificationParameters telegram => new TelegramNotificationModel { Parameters = telegram },
                    _ => throw new ArgumentException($"Unknown notification {notificationParameters.GetType().Name}")
                });
            }
            return revision;
        }

        private async Task LoadAutomations()
        {
            // Only '*.json' files are read, each as one automation, one after another.
            foreach (var path in Directory.GetFiles(FilePathService.GetAutomationsFolder(), "*.json"))
            {
                // The id parsed from the file name is used only to find the log to move aside; the
                // worker is keyed by the model's own Id.
                Guid.TryParse(Path.GetFileNameWithoutExtension(path), out var id);
                try
                {
                    var model = SWSerializer.Deserialize<AutomationModel>(await File.ReadAllTextAsync(path)) ?? throw new Exception("The file holds no automation.");
                    // Reading, deserializing, building workers and restoring state all happen
                    // inside the try, so an exception from any of them sends the file to
                    // quarantine.
                    await (await AddWorker(model)).RestoreState();
                }
                catch (Exception ex)
                {
                    // The model file and its log are moved together into a folder chosen by the
                    // quarantine helper using the id and the current time.
                    var folder = AutomationFileQuarantine.Quarantine(path, GetLogFilePath(id), id, SWDateTime.UTCNow);
                    await _automationServicePackage.Logger.Error($"The automation in {path} could not be loaded and was moved to {folder}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// The model file name is the automation id plus '.json'.
        /// </summary>
        private static string GetFilePath(Guid automationId) => Path.Combine(FilePathService.GetAutomationsFolder(), $"{automationId}.json");

        private static string GetLogFilePath(Guid automationId) => Path.Combine(FilePathService.GetAutomationsFolder(), $"{automationId}{LogFileExtension}");
    }
}
