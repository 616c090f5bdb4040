/*
 * Fires once the clock reaches a configured UTC time, polling once a second with a one-shot timer
 * that re-arms itself. The constructor marks a time that has already passed as complete. In that
 * case Initialize only refreshes the met state and starts no timer. Each tick records the seconds
 * remaining. On reaching the time, the tick sets the completed flag, updates the met state and
 * raises the fired event, which ends the polling. Shutdown disposes of the timer.
 */
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Conditions;

namespace MITEVEX.Engine.Automations.Conditions;

internal class TimeBasedConditionWorker : BaseConditionWorker
{
    private readonly TimeBasedConditionModel _timeBasedConditionModel;
    private Timer? _timer;
    private bool _timerHasRunToCompletion;

    public TimeBasedConditionWorker(IFilePerProcessLogger<AutomationLogItemBase> logger, TimeBasedConditionModel timeBasedConditionModel, AutomationServicePackage automationServicePackage) : base(logger, timeBasedConditionModel, automationServicePackage)
    {
        _timeBasedConditionModel = timeBasedConditionModel;

        if (_timeBasedConditionModel.Parameters.ConditionTimeUtc <= SWDateTime.UTCNow)
        {
            // A time at or before construction counts as complete at once, so no timer runs and
            // TimerCallback never raises the fired event.
            _timerHasRunToCompletion = true;
        }
    }

    protected override Task Initialize()
    {
        if (_timerHasRunToCompletion == true)
        {
            UpdateConditionIsMet();
            return Task.CompletedTask;
        }

        // Disposes of any timer left from an earlier start, so calling Initialize twice does not
        // leave two polling timers.
        ClearTimer();

        if (_timer is not null)
        {
            return Task.CompletedTask;
        }

        AddLogEntry($"Initiating timer", AutomationLogLevel.Info);
        _timer = new Timer(TimerCallback);
        // Fires once after 1000 ms; TimerCallback re-arms it for each further second.
        _timer.Change(1000, -1);

        return Task.CompletedTask;
    }

    protected override bool? EvaluateConditionIsMet()
    {
        // Returns null while the worker is neither polling nor complete, which includes the state
        // after shutdown clears the timer. Otherwise it returns false while polling and true once
        // the time is reached.
        if(_timerHasRunToCompletion == false && _timer is null)
        {
            return null;
        }

        return _timerHasRunToCompletion;
    }

    private async void TimerCallback(object? state)
    {
        try
        {
            // Seconds left until the condition time; zero or negative once that time has passed.
            LastValue = (_timeBasedConditionModel.Parameters.ConditionTimeUtc - SWDateTime.UTCNow).TotalSeconds;

            if (_timeBasedConditionModel.Parameters.ConditionTimeUtc <= SWDateTime.UTCNow)
            {
                _timerHasRunToCompletion = true;
                UpdateConditionIsMet();
                AddLogEntry($"Condition time met. Raising fire event", AutomationLogLevel.Warning);
                await RaiseConditionFired();
            }
            else
            {
                if (AutomationManager.VerboseLoggingEnabled)
                {
                    AddLogEntry($"Condition time of {_timeBasedConditionModel.Parameters.ConditionTimeUtc} ({_timeBasedConditionModel.Parameters.ConditionTimeUtc.ToLocalTime()} local time) not met. Will check again in 1 second.", AutomationLogLevel.Verbose);
                }

                // The timer is re-armed only through the field, so a timer cleared by shutdown is
                // not restarted here.
                _timer?.Change(1000, -1);
            }
        }
        catch(Exception exception)
        {
            try
            {
                await AutomationServicePackage.Logger.Error(exception, nameof(TimerCallback));
            }
            catch(Exception)
            {
                // ignore
            }

        }
    }

    protected override async Task StartConditionProcess_Internal()
    {
        await Initialize();

        // Initialize runs first; the check below only logs and changes no state.
        if (_timeBasedConditionModel.LastConditionMetTimeUtc <= SWDateTime.UTCNow)
        {
            string message = $"Creating condition for {_timeBasedConditionModel.Parameters.ConditionTimeUtc} which is before the current time.";
            AddLogEntry(message, AutomationLogLevel.Info);
        }
    }

    protected override Task ShutdownCondition_Internal()
    {
        AddLogEntry($"Shutting down condition", AutomationLogLevel.Info);
        ClearTimer();

        return Task.CompletedTask;
    }

    private void ClearTimer()
    {
        if (_timer is not null)
        {
            AddLogEntry($"Clearing timer", AutomationLogLevel.Info);
            _timer?.Dispose();
        }

        _timer = null;
    }

    protected override decimal? GetDistanceToConditionMet_Internal()
    {
        // Returned when the automation has no FirstStartTimeUtc, meaning the full distance
        // remains.
        int defaultValue = 1;

        if(AutomationModel?.FirstStartTimeUtc is null)
        {
            return defaultValue;
        }

        // Both values are seconds counted from the automation's first start, despite their names.
        double conditionTimeUtcTicks = (_timeBasedConditionModel.Parameters.ConditionTimeUtc - AutomationModel.FirstStartTimeUtc.Value).TotalSeconds;
        double currentTimeUtcTicks = (SWDateTime.UTCNow - AutomationModel.FirstStartTimeUtc.Value).TotalSeconds;

        // Fraction of the span still left: a condition 3600 s after first start, with now 900 s
        // after, gives (3600 - 900) / 3600 = 0.75. Past the condition time the result is negative
        // and is clamped to 0.
        decimal distance = ((decimal)conditionTimeUtcTicks - (decimal)currentTimeUtcTicks) / (decimal)conditionTimeUtcTicks;

        return Math.Max(0, distance);
    }
}
