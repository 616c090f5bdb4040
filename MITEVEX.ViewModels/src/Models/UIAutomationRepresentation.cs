/*
 * Turns one automation model into display texts for a card, such as condition, action and alert
 * headers and sub texts, and keeps them current from a worker's live updates. When built with a
 * worker, the constructor registers three handlers. Each handler updates state, button value or
 * the spark line, then calls `_source.Update(this)` to push the change.
 * `Update(AutomationAddedOrRemoved)` recomputes every text from a new model. `Dispose` removes the
 * same three handlers and the pending instrument lookup.
 */
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Actions;
using MITEVEX.Models.EngineModels.Automations.Notifications;
using MITEVEX.Models.EngineModels.Automations.UpdateDTOs;
using MITEVEX.Models.Interfaces.Automations;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Instruments;
using System.Collections.Concurrent;
using System.Collections.Generic;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations.Conditions;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ReactiveUI;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.Models
{
    public class UIAutomationRepresentation : IDisposable
    {
        /// <summary>
        /// Cap on spark-line points. It applies both when the queue is rebuilt from snapshots and
        /// when live values are added.
        /// </summary>
        private const int _sparkLineValuesMaxCount = 200;

        private readonly UIAutomationRepresentationSource _source;
        private readonly IAutomationWorker _automationWorker;
        private IDisposable? _instrumentSubscription;

        /// <summary>
        /// Reassigned as a whole queue whenever conditions are recomputed. Readers take a snapshot
        /// array through `GetCloneOfSparkLineValues` rather than enumerating the live queue.
        /// </summary>
        private ConcurrentQueue<(DateTime Time, decimal Value)> _sparkLineValues = new();

        public AutomationState State { get; private set; } = AutomationState.Unknown;

        /// <summary>
        /// Leaves `_source` and `_automationWorker` null, which is why every `_source` and worker
        /// call below uses `?.`.
        /// </summary>
        public UIAutomationRepresentation()
        {
        }

        public IEnumerable<(DateTime Time, decimal Value)> GetCloneOfSparkLineValues() => _sparkLineValues.ToArray();
        public IAutomationWorker AutomationWorker => _automationWorker;

        public bool IsDisposed { get; private set; }

        private UIAutomationRepresentation(UIAutomationRepresentationSource source, Guid automationId, string name, string? description,
            DateTime? creationDateUtc, DateTime? lastExecutionUtc, DateTime? expireyDateUtc)
        {
            _source = source;
            AutomationId = automationId;
            Name = name;
            Description = description;
            CreateionDateUtc = creationDateUtc;
            LastExecutionUtc = lastExecutionUtc;
            ExpireyDateUtc = expireyDateUtc;
        }

        /// <summary>
        /// Builds a lightweight entry from an overview, with no worker and no subscriptions.
        /// `LastRevision` fills the creation date.
        /// </summary>
        public UIAutomationRepresentation(UIAutomationRepresentationSource source, AutomationModelOverview overview)
            : this(source, overview.AutomationID, overview.Name, overview.Description, overview.LastRevision, overview.lastExecutionUtc, overview.ExpireyDateUtc)
        {
        }

        public UIAutomationRepresentation(UIAutomationRepresentationSource source, IAutomationWorker worker, AutomationModel model)
            : this(source, model.Id, model.Name, model.Description, model.CreationDateUtc, model.LastExecutionUtc, model.ExpireyDateUtc)
        {
            _automationWorker = worker;
            AutomationId = model.Id;
            Name = model.Name;
            Description = model.Description;
            FirstStartTimeUtc = model.FirstStartTimeUtc;
            // These registrations must be matched by the End calls in `Dispose` with the same
            // method groups.
            _automationWorker.SubscribeToAutomationUpdate(SWSubscribeType.Start, AutomationUpdate);
            _automationWorker.SubscribeToConditionUpdate(SWSubscribeType.Start, ConditionUpdate);
            _automationWorker.SubscribeToAutomationReadyStateChanged(SWSubscribeType.Start, AutomationNotReadyUpdate);
            UpdateMainProperties(model.Description);
            UpdateConditionProperties(model.ConditionModels);
            UpdateActionProperties(model.ActionsModels);
            UpdateAlertProperties(model.NotificationModels);
        }

        public Guid AutomationId { get; private set; }
        public string Name { get; private set; }
        public string? Description { get; private set; }
        public DateTime? CreateionDateUtc { get; private set; }
        public DateTime? FirstStartTimeUtc { get; private set; }
        public DateTime? LastExecutionUtc { get; private set; }
        public DateTime? ExpireyDateUtc { get; private set; }
        public string? ConditionBaseCurrency { get; private set; }
        public string? ConditionHeaderText { get; private set; }
        public string? ConditionSubText { get; private set; }
        public bool? OnlyTimeConditions {  get; private set; }
        public string? ActionHeaderText { get; private set; }
        public string? ActionSubText { get; private set; }
        public string? ActionInstrumentMainText { get; private set; }
        public string? ActionInstrumentSubText { get; private set; }
        public string? AlertHeaderText { get; private set; }
        public string? AlertSubText { get; private set; }
        public BuySell? BuySell { get; private set; }
        public AutomationActionButtonValue ButtonActionText { get; private set; }

        private Task AutomationUpdate(AutomationUpdateDTO automationUpdate)
        {
            State = automationUpdate.State;
            // The button value comes from the readiness reasons carried inside the automation
            // update. If there is no source, it falls back to `None`.
            ButtonActionText = _source?.GetActionButtonValue(automationUpdate.AutomationNotReadyReasons.State,
                        automationUpdate.AutomationNotReadyReasons.AutomationNotReadyReasons) ?? AutomationActionButtonValue.None;
            _source?.Update(this);
            return Task.CompletedTask;
        }

        private Task ConditionUpdate(ConditionUpdateDTO conditionUpdate)
        {
            // The spark line only grows while the automation is executing and the update carries a
            // distance.
            if (State == AutomationState.Executing && conditionUpdate.AutomationDistanceToTrigger is { } automationDistance)
            {
                AddSparkLineValue(conditionUpdate.UpdateUtc, automationDistance);
            }

            _source?.Update(this);
            return Task.CompletedTask;
        }
        private Task AutomationNotReadyUpdate(AutomationNotReadyReasonsDTO automationNotReadyReasons)
        {
            ButtonActionText = _source?.GetActionButtonValue(automationNotReadyReasons.State,
                        automationNotReadyReasons.AutomationNotReadyReasons) ?? AutomationActionButtonValue.None;
            _source?.Update(this);
            return Task.CompletedTask;
        }
        public void Update(AutomationAddedOrRemoved automationAddedOrRemoved)
        {
            // A null model is treated as empty. The description becomes "" and every header and
            // sub text is cleared.
            UpdateMainProperties(automationAddedOrRemoved.AutomationModel?.Description ?? "");
            UpdateConditionProperties(automationAddedOrRemoved.AutomationModel?.ConditionModels ?? new List<ConditionModelBase>());
            UpdateActionProperties(automationAddedOrRemoved.AutomationModel?.ActionsModels ?? new List<ActionModelBase>());
            UpdateAlertProperties(automationAddedOrRemoved.AutomationModel?.NotificationModels ?? new List<NotificationModelBase>());
        }

        private void UpdateMainProperties(string? description)
        {
            Description = description;
        }

        private void UpdateConditionProperties(List<ConditionModelBase> conditionModels)
        {
            int conditionModelsCount = conditionModels.Count;
            // The count shows conditions whose latest snapshot has distance 0. For example, 3
            // conditions with one met gives "Conditions (1/3)".
            ConditionHeaderText = conditionModelsCount > 0 ? $"Conditions ({conditionModels.Count(x => x.ConditionStateSnapshots.LastOrDefault()?.DistanceToConditionMet == 0)}/{conditionModels.Count})" : "Conditions";

            ConditionSubText = conditionModelsCount switch
            {
                0 => "Run on Demand",
                1 => conditionModels.First().GetShortMessage(),
                _ => "Multiple"
            };

            // `All` is true for an empty list, so zero conditions also enter this branch. They
            // reach the else path with no currencies.
            if (conditionModels.All(x => x is PriceOverTimeBasedConditionModel))
            {
                // Collects each price condition's display base currency, so a single shared
                // currency can be named in the text.
                List<string> baseCurrencies = conditionModels.Select(x => (x as PriceOverTimeBasedConditionModel)?.Instrument.SWDisplayBaseCurrency).Distinct().ToList();
                if (baseCurrencies.Count == 1)
                {
                    ConditionBaseCurrency = baseCurrencies.First();
                    if (conditionModels.Count > 1)
                    {
                        // For example, two price conditions both in one currency C give "Multiple
                        // C Prices". A single condition keeps its short message unchanged.
                        ConditionSubText += " " + ConditionBaseCurrency + " Prices";
                    }
                }
                else
                {
                    ConditionBaseCurrency = null;
                    // Zero conditions keep "Run on Demand" and leave the method here without a "
                    // Prices" suffix.
                    if (ConditionSubText == "Run on Demand")
                    {
                        return;
                    }
                    // Price conditions in mixed currencies give "Multiple Prices".
                    ConditionSubText += " Prices";
                }
            }
            else if (conditionModels.All(x => x is TimeBasedConditionModel))
            {
                ConditionBaseCurrency = null;
                if (conditionModels.Count > 1)
                {
                    ConditionSubText += " Times";
                }
            }
            else
            {
                ConditionBaseCurrency = null;
            }


            try
            {
                // Snapshots from all conditions are bucketed into 10-second windows, and the
                // latest 200 buckets are kept. Each bucket takes the smallest distance. Buckets
                // with no distance are dropped after the cut, so fewer than 200 points can remain.
                _sparkLineValues = new ConcurrentQueue<(DateTime Time, decimal Value)>(conditionModels
    .SelectMany(x => x.ConditionStateSnapshots)
    .GroupBy(item => RoundDownToNearest10Seconds(item.SnapshotTimeStampUtc))
    .OrderBy(g => g.Key)
    .TakeLast(_sparkLineValuesMaxCount)
    .Select(g => new { Time = g.Key, Value = g.Min(x => x.DistanceToConditionMet) })
    .Where(x => x.Value.HasValue)
    .Select(x => (x.Time, x.Value!.Value)));
            }
            catch (Exception ex)
            {
                // If the rebuild fails, the spark line is emptied rather than left partly built.
                _sparkLineValues.Clear();
                GlobalServices.Logger.Error(ex, "UpdateConditionProperties");
            }

            OnlyTimeConditions = conditionModels.Count > 0 && conditionModels.All(x => x is TimeBasedConditionModel);
        }
        private void UpdateActionProperties(List<ActionModelBase> actionsModels)
        {
            // Drops any instrument lookup from an earlier model, so its late callback cannot
            // overwrite the texts computed now.
            _instrumentSubscription?.Dispose();
            int actionsModelsCount = actionsModels.Count;

            if (actionsModelsCount == 0)
            {
                ActionHeaderText = "";
                ActionSubText = "";
                ActionInstrumentMainText = "";
                ActionInstrumentSubText = "";
                return;
            }

            ActionHeaderText = $"Actions ({actionsModels.Count})";

            // `BuySell` is set only when every action shares one side. Otherwise it is null and
            // the side is left out of the text.
            var distinctBuySells = actionsModels.Select(x => x.GetBuySell()).Distinct().ToList();
            var distinctTypes = actionsModels.Select(x => x.ParameterBase.GetActionFriendlyName()).Distinct().ToList();

            bool isSingleBuySell = distinctBuySells.Count == 1;
            bool isSingleType = distinctTypes.Count == 1;
            BuySell = isSingleBuySell ? distinctBuySells.Single() : null;

            string type = isSingleType ? distinctTypes.Single() : "";
            string actionSubText;
            string actionInstrumentMainText = "";
            string actionInstrumentSubText = "";

            var actionsModel = actionsModels.First();

            if (actionsModelsCount == 1)
            {
                // This placeholder is shown until the instrument arrives.
                actionSubText = "loading...";
                var instrument = DesktopServices.InstrumentsService.GetInstrument(actionsModel.GetDisplaySymbol(), actionsModel.ParameterBase.Account.ExchangeName);
                // Takes only the first non-null instrument. The callback sets the captured locals
                // as well as the properties. If it runs during `Subscribe`, the later assignments
                // to the properties therefore keep the instrument texts instead of "loading...".
                _instrumentSubscription = instrument.WhereNotNull().Take(1).Subscribe(x =>
                {
                    ActionSubText = actionSubText = $"{type} {BuySell}";
                    ActionInstrumentMainText = actionInstrumentMainText = x.Instrument.GetSymbolMainText();
                    ActionInstrumentSubText = actionInstrumentSubText = x.Instrument.GetSymbolSubText();
                    _source?.Update(this);
                });
            }
            else
            {
                // For example, three actions of one type T, all Buy, give "Multiple T Buys". Mixed
                // sides give "Multiple Ts".
                if (isSingleBuySell && isSingleType)
                {
                    actionSubText = $"Multiple {type} {BuySell}s";
                }
                else if (isSingleType)
                {
                    actionSubText = $"Multiple {type}s";
                }
                else if (isSingleBuySell)
                {
                    actionSubText = $"Multiple {BuySell}s";
                }
                else
                {
                    actionSubText = "Multiple";
                }
            }


            ActionSubText = actionSubText;
            ActionInstrumentMainText = actionInstrumentMainText;
            ActionInstrumentSubText = actionInstrumentSubText;
        }

        private void UpdateAlertProperties(List<NotificationModelBase> notificationModels)
        {
            if (notificationModels.Count == 0)
            {
                AlertHeaderText = "";
                AlertSubText = "";
                return;
            }
            AlertHeaderText = $"Alerts ({notificationModels.Count})";
            // Distinct notification types are joined with commas. `ToastNotification` is shown as
            // "Toast", and other types use their enum name.
            string distinctTypeText = string.Join(",", notificationModels.Select(y => y.NotificationType == NotificationType.ToastNotification ? "Toast" : y.NotificationType.ToString()).Distinct());
            AlertSubText = $"{distinctTypeText}";
        }

        private DateTime RoundDownToNearest10Seconds(DateTime dateTime)
        {
            // Removes the remainder of a 10-second tick span and keeps the `Kind`. For example,
            // 12:00:37.5 becomes 12:00:30.
            return new DateTime(dateTime.Ticks - (dateTime.Ticks % TimeSpan.FromSeconds(10).Ticks), dateTime.Kind);
        }


        private void AddSparkLineValue(DateTime time, decimal value)
        {
            _sparkLineValues.Enqueue((time, value));
            TrimSparkLineValues();
        }

        private void TrimSparkLineValues()
        {
            // Drops the oldest entries until at most 200 remain.
            while (_sparkLineValues.Count > _sparkLineValuesMaxCount)
            {
                _sparkLineValues.TryDequeue(out _);
            }
        }

        /// <summary>
        /// Also used for entries built without a worker, hence the null-conditional calls.
        /// </summary>
        public void Dispose()
        {
            IsDisposed = true;
            _instrumentSubscription?.Dispose();
            _automationWorker?.SubscribeToAutomationUpdate(SWSubscribeType.End, AutomationUpdate);
            _automationWorker?.SubscribeToConditionUpdate(SWSubscribeType.End, ConditionUpdate);
            _automationWorker?.SubscribeToAutomationReadyStateChanged(SWSubscribeType.End, AutomationNotReadyUpdate);
        }
    }
}
