/*
 * Decides when a streamed price meets a target and fires the condition, optionally only after the
 * price has stayed in range for a set number of seconds. Subclasses call NumberChangeCallBack with
 * each new price. It records the value, shuts down on expiry, and then either moves toward firing
 * through PricePointReached or calls Reset. With a hold period, a one-shot timer fires only if the
 * condition still holds when it elapses, and a price outside the range cancels it. A tri-state
 * flag stops repeated firing until the condition has been reset.
 */
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Conditions;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Automations.Conditions;

internal abstract class PriceOverTimeBasedConditionWorker : BaseConditionWorker
{
    private readonly PriceOverTimeBasedConditionModel _numberOverTimeConditionModel;
    protected readonly IBob? Bob;
    private bool _conditionIsRunning;
    private Timer? _timer;

    /// <summary>
    /// null means not yet fired, false means fired and waiting for a Reset, and true means reset;
    /// PricePointReached goes ahead on null or true.
    /// </summary>
    private bool? _conditionHasReversed;

    protected PriceOverTimeBasedConditionWorker(IFilePerProcessLogger<AutomationLogItemBase> logger, IBob bob, PriceOverTimeBasedConditionModel numberOverTimeConditionModel, AutomationServicePackage automationServicePackage) : base(logger, numberOverTimeConditionModel, automationServicePackage)
    {
        _numberOverTimeConditionModel = numberOverTimeConditionModel;
        Bob = bob;
    }

    protected async Task NumberChangeCallBack(decimal number)
    {
        try
        {
            LastValue = number;

            // Expiry is checked before evaluation, so an expired automation never fires on a late
            // price.
            if (AutomationModel?.ExpireyDateUtc <= SWDateTime.UTCNow)
            {
                AddLogEntry($"Automation has expired, shutting down condition", AutomationLogLevel.Info);
                await ShutdownCondition();

                return;
            }

            if (AutomationManager.VerboseLoggingEnabled)
            {
                AddLogEntry($"NumberChangeCallBack entered with price of {number} Condition is {ConditionIsMet}", AutomationLogLevel.Verbose);
            }

            // A true value leads on toward firing; false or null goes to Reset, which also cancels
            // a pending hold timer.
            if (ConditionIsMet == true)
            {
                await PricePointReached(number);
            }
            else
            {
                Reset();
            }
        }
        catch (Exception exception)
        {
            await AutomationServicePackage.Logger.Error(exception, nameof(NumberChangeCallBack));
        }
    }

    protected override bool? EvaluateConditionIsMet()
    {
        if (LastValue is not decimal lastPrice)
        {
            return null;
        }

        // Comparisons are inclusive: with TargetPrice 100, a price of exactly 100 meets both
        // GreaterThan and LessThan. Any other operator value yields false.
        if (_numberOverTimeConditionModel.Parameters.PriceBasedConditionOperator == PriceBasedConditionOperators.GreaterThan)
        {
            return lastPrice >= _numberOverTimeConditionModel.Parameters.TargetPrice;
        }

        if (_numberOverTimeConditionModel.Parameters.PriceBasedConditionOperator == PriceBasedConditionOperators.LessThan)
        {
            return lastPrice <= _numberOverTimeConditionModel.Parameters.TargetPrice;
        }

        return false;
    }

    protected override decimal? GetDistanceToConditionMet_Internal()
    {
        if (LastValue is not decimal lastPrice)
        {
            return null;
        }

        // Relative gap between target and last price: a target of 110 and a last price of 100 give
        // |1.1 - 1| = 0.1.
        return Math.Abs((_numberOverTimeConditionModel.Parameters.TargetPrice / lastPrice) - 1);
    }

    /// <summary>
    /// This is async void, so exceptions are caught here, and the logging call is itself wrapped so
    /// nothing escapes the timer thread.
    /// </summary>
    private async void TimerCallback(object? state)
    {
        try
        {
            if (ConditionIsMet == true)
            {
                await FireConditionEvent();
            }

            // Reset runs after firing as well as when the condition no longer holds, setting
            // _conditionHasReversed back to true, so the next met price starts a fresh hold
            // period.
            Reset();
        }
        catch (Exception exception)
        {
            try
            {
                await AutomationServicePackage.Logger.Error(exception, nameof(TimerCallback));
            }
            catch
            {
                // ignore
            }
        }
    }

    private Task PricePointReached(decimal price)
    {
        // Prices that arrive after subscribing but before StartConditionProcess_Internal sets the
        // running flag are ignored.
        if (_conditionIsRunning == false)
        {
            return Task.CompletedTask;
        }

        if (_conditionHasReversed == false)
        {
            return Task.CompletedTask;
        }

        if (AutomationModel is not null)
        {
            // Stores the triggering price in the automation's parameters, keyed by the condition
            // name wrapped as "[@name]".
            AutomationModel.Parameters[$"[@{ConditionModelBase.Name}]"] = price;
        }

        if (_numberOverTimeConditionModel.Parameters.SecondsToRemainWithinRange.HasValue == true)
        {
            // While a timer is pending, further met prices do nothing, so the hold period is
            // measured from the first met price.
            if (_timer is null)
            {
                AddLogEntry($"Price point of {_numberOverTimeConditionModel.Parameters.TargetPrice} reached with a price of {price}. " +
                    $"Starting timer of {_numberOverTimeConditionModel.Parameters.SecondsToRemainWithinRange.Value}", AutomationLogLevel.Info);
                _timer = new Timer(TimerCallback);
                // The due time is in milliseconds and a period of -1 makes it fire once: 30
                // seconds becomes 30000 ms.
                _timer.Change(_numberOverTimeConditionModel.Parameters.SecondsToRemainWithinRange.Value * 1000, -1);
            }

            return Task.CompletedTask;
        }

        AddLogEntry($"Price point of {_numberOverTimeConditionModel.Parameters.TargetPrice} reached with a price of {price}.", AutomationLogLevel.Info);

        return FireConditionEvent();
    }

    private Task FireConditionEvent()
    {
        // The flag is cleared before raising, so met prices that arrive while the event is handled
        // are blocked in PricePointReached.
        _conditionHasReversed = false;

        return RaiseConditionFired();
    }

    protected override async Task StartConditionProcess_Internal()
    {
        await Initialize();

        _conditionIsRunning = true;

        // Replays a value already held, so the condition can fire on start without waiting for the
        // next price.
        if (LastValue is decimal number)
        {
            await NumberChangeCallBack(number);
        }
    }

    private void Reset()
    {
        UpdateConditionIsMet();
        ClearTimer();
        _conditionHasReversed = true;
    }

    protected void ClearTimer()
    {
        _timer?.Dispose();
        _timer = null;
    }
}
