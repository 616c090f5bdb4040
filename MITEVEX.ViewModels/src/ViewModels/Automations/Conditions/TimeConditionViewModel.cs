/*
 * Shows the live state of a time-based condition. The DTO overload turns remaining seconds into a
 * countdown and the trigger distance into a percentage, then applies the strings on the main
 * thread. The model overload replaces the parameters view model and resets the display strings.
 */
using System;
using System.Reactive.Concurrency;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Conditions;
using MITEVEX.Models.EngineModels.Automations.UpdateDTOs;

namespace MITEVEX.ViewModels.ViewModels.Automations.Conditions
{
    public class TimeConditionViewModel : ConditionViewModelBase
    {
        public TimeConditionViewModel(TimeBasedConditionModel model) : base(model)
        {
            StatusString = "Time Left";
            ConditionParametersViewModel = new TimeConditionParametersViewModel(model.Parameters);
        }

        public TimeConditionParametersViewModel? ConditionParametersViewModel { get => conditionParametersViewModel; private set => SetProperty(ref conditionParametersViewModel, value); }
        private TimeConditionParametersViewModel? conditionParametersViewModel;

        public override void Update(ConditionUpdateDTO update, AutomationState state)
        {
            // These defaults stay when the automation is not Running or LastValue is not a double:
            // an empty countdown and "-" for distance.
            var timeLeft = "";
            var distanceToConditionMet = "-";
            var isConditionMet = update.IsMet ?? false;

            if (state == AutomationState.Running)
            {
                if (update.LastValue is double totalSeconds)
                {
                    var TimeLeftTimespan = TimeSpan.FromSeconds(totalSeconds);

                    // The hh component only covers 0–23 hours, so whole days are prefixed; for
                    // example 90061 seconds gives TotalDays ≈ 1.04, which produces "1d 01:01:01".
                    if (TimeLeftTimespan.TotalDays >= 1)
                    {
                        timeLeft = timeLeft + Convert.ToInt32(Math.Floor(TimeLeftTimespan.TotalDays)) + "d ";
                    }
                    timeLeft = timeLeft + $"{TimeLeftTimespan:hh\\:mm\\:ss}";

                    if (update.ConditionDistanceToTrigger.HasValue)
                    {
                        var conditionDistanceToTrigger = update.ConditionDistanceToTrigger.Value;

                        // A value of exactly zero uses no decimals. Values below 0.01, negative
                        // ones included, get two decimals: 0.0045 shows as about 0.45%. Values
                        // below 0.05 get one decimal, and larger ones get none.
                        var format = conditionDistanceToTrigger == 0m ? "P0" : conditionDistanceToTrigger < 0.01m ? "P2" : conditionDistanceToTrigger < 0.05m ? "P1" : "P0";
                        distanceToConditionMet = conditionDistanceToTrigger.ToString(format);
                    }
                }
            }

            // The strings are computed on the calling thread, but they are assigned through the
            // main thread scheduler so that the bound property changes are raised on the UI
            // thread.
            RxApp.MainThreadScheduler.Schedule(() =>
            {
                StateString = timeLeft;
                DistanceToTrigger = distanceToConditionMet;
                ConditionIsMetString = isConditionMet ? "Yes" : "-";
            });
        }

        public override void Update(ConditionModelBase model)
        {
            // Models of any other condition type are ignored.
            if (model is not TimeBasedConditionModel timeModel)
                return;

            LatestModel = timeModel;
            // The parameters view model is rebuilt from the new model, and the update-driven
            // strings are cleared until the next DTO update arrives.
            ConditionParametersViewModel = new TimeConditionParametersViewModel(timeModel.Parameters);
            StateString = "";
            DistanceToTrigger = "-";
            ConditionIsMetString = "-";
        }
    }
}
