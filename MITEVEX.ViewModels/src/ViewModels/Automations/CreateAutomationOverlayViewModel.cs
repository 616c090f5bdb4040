/*
 * Builds the read-only display strings an automation overlay shows from the parameters of a new
 * automation: its name, one-line summaries of its actions, conditions and notifications, its
 * expiry date, and the buy/sell side of a lone action. The constructor calls one helper per input,
 * and each helper both assigns its property and returns the same string, which the constructor
 * assigns again. BuySell is set only when exactly one action is given; otherwise it keeps its
 * default value. All setters are private, so the values are fixed once construction ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Actions.CreationParameters;
using MITEVEX.Models.EngineModels.Automations.Conditions;
using MITEVEX.Models.EngineModels.Automations.Conditions.CreationParameters;
using MITEVEX.Models.EngineModels.Automations.Notifications.CreationParameters;

namespace MITEVEX.ViewModels.ViewModels.Automations
{
    public partial class CreateAutomationOverlayViewModel : ViewModelBase
    {
        [ObservableProperty]
        public partial string Name { get; private set; }

        [ObservableProperty]
        public partial string ActionParameters { get; private set; }

        [ObservableProperty]
        public partial string ConditionParameters { get; private set; }

        [ObservableProperty]
        public partial string NotificationParameters { get; private set; }

        [ObservableProperty]
        public partial string ExpiryDate { get; private set; }

        [ObservableProperty]
        public partial BuySell BuySell { get; private set; }


        /// <summary>
        /// The three lists must be non-null, since each helper reads Count first; the expiry may be
        /// null.
        /// </summary>
        public CreateAutomationOverlayViewModel(string newParametersName, List<IActionParameters> newParametersActionParameters, List<IConditionParameters> newParametersConditionParameters, List<INotificationParameters> newParametersNotificationParameters, DateTime? newParametersExpiryDateUtc)
        {
            Name = newParametersName;
            ActionParameters = GetActions(newParametersActionParameters);
            ConditionParameters = GetConditions(newParametersConditionParameters);
            NotificationParameters = GetNotifications(newParametersNotificationParameters);
            ExpiryDate = GetExpiryDate(newParametersExpiryDateUtc);
        }

        private string GetExpiryDate(DateTime? newParametersExpiryDateUtc)
        {
            // A missing expiry means the automation never expires, so the overlay shows "Never"
            // instead of a date.
            if (newParametersExpiryDateUtc==null)
            {
                return "Never";
            }

            var date = newParametersExpiryDateUtc.Value;
            // The stored value is UTC and is shifted to the machine's local zone for display; a
            // value of unspecified kind is also treated as UTC here.
            date = date.ToLocalTime();

            // The format follows the current culture's default date and time pattern.
            return date.ToString();
        }

        /// <summary>
        /// Zero notifications give "-", two or more give "Multiple", and exactly one gives its own
        /// display string.
        /// </summary>
        private string GetNotifications(List<INotificationParameters> newParametersNotificationParameters)
        {
            if (newParametersNotificationParameters.Count==0)
            {
                return NotificationParameters = "-";
            }
            if (newParametersNotificationParameters.Count>1)
            {
                return NotificationParameters = "Multiple";
            }
            var item = newParametersNotificationParameters.FirstOrDefault();
            return NotificationParameters = item.GetDisplayString();
        }

        private string GetConditions(List<IConditionParameters> newParametersConditionParameters)
        {
            if (newParametersConditionParameters.Count==0)
            {
                return ConditionParameters = "-";
            }
            // With two or more items, at least one of the two flags below is always true, so the
            // code after this block runs only for exactly one condition.
            if (newParametersConditionParameters.Count>1)
            {
                bool isM1 = newParametersConditionParameters.Any(x => x.ConditionType == ConditionType.MovingAverageCrossOver);
                bool isStndrd = newParametersConditionParameters.Any(x => x.ConditionType != ConditionType.MovingAverageCrossOver);

                // For example, two crossovers give "Multiple Times", one crossover plus any other
                // type gives "Multiple", and only other types give "Multiple Prices".
                if (isStndrd&&isM1)
                {
                    return ConditionParameters = "Multiple";
                }
                else if (isM1)
                {
                    return ConditionParameters = "Multiple Times";
                }
                else if (isStndrd)
                {
                    return ConditionParameters = "Multiple Prices";
                }
            }
            var item = newParametersConditionParameters.FirstOrDefault();
            return ConditionParameters = item.GetShortMessage();
        }

        private string GetActions(List<IActionParameters> newParametersActionParameters)
        {
            if (newParametersActionParameters.Count==0)
            {
                return ActionParameters = "-";
            }
            if (newParametersActionParameters.Count>1)
            {
                // Two or more actions are shown only as their count, so three actions display "3".
                return ActionParameters = newParametersActionParameters.Count.ToString();
            }
            var item = newParametersActionParameters.FirstOrDefault();
            // The buy/sell side is read only from a single action, because several actions have no
            // one side to show.
            BuySell = item.GetBuySell();
            return ActionParameters = item.GetDisplayString();
        }
    }
}
