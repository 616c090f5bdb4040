/*
 * Tracks an algo's running feedback figures by wrapping one feedback record that every property
 * reads from and writes to. Each setter goes through Set, which writes the new value only when it
 * differs from the current one and then raises IsDirty, so the flag means some value has changed
 * since it was last lowered. GetDTO takes a copy of the record stamped with the current clock
 * time, so callers get a separate object from the live record. Derived feedback types reach the
 * same record and Set through the protected members to add their own fields.
 */
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.UtilitiesModels;

namespace MITEVEX.Engine.Algos.Execution.Models;

/// <summary>
/// The feedback an algo keeps while it runs. Each setter marks the feedback dirty when the value
/// changes, which is how the algo knows to log and publish it. GetDTO hands out a copy of the
/// algo's own feedback record, stamped with the time it was taken.
/// </summary>
public class InternalExecutionAlgoFeedback
{
    /// <summary>
    /// Source of the timestamp that GetDTO puts on each copy.
    /// </summary>
    protected readonly IClock _clock;
    /// <summary>
    /// The live record behind every property; being readonly, it is never swapped, only changed
    /// member by member.
    /// </summary>
    protected readonly ExecutionAlgoFeedbackDTO _dto;

    /// <summary>
    /// Only ever raised to true in this class; lowering it after the feedback has been logged or
    /// published is up to whoever reads it.
    /// </summary>
    public bool IsDirty { get; set; }

    /// <summary>
    /// Wraps existing feedback, such as a record restored from storage, without marking it dirty,
    /// since nothing has changed yet.
    /// </summary>
    public InternalExecutionAlgoFeedback(IClock clock, ExecutionAlgoFeedbackDTO feedback)
    {
        _clock = clock;
        _dto = feedback;
    }

    /// <summary>
    /// For a freshly made algo: stamps the algo's guid on the record and marks it dirty so the
    /// first round of logging picks it up.
    /// </summary>
    protected InternalExecutionAlgoFeedback(IClock clock, Guid algoGuid, ExecutionAlgoFeedbackDTO feedback) : this(clock, feedback)
    {
        _dto.AlgoGuid = algoGuid;
        IsDirty = true;
    }

    /// <summary>
    /// The copy keeps the record's own type, so an algo's feedback comes out with its extra
    /// members.
    /// </summary>
    public ExecutionAlgoFeedbackDTO GetDTO() => _dto with { FeedbackDateTimeUTC = _clock.UTCNow };

    /// <summary>
    /// Uses the type's default equality, so null to null is no change, and decimals 1.0 and 1.00
    /// compare equal: setting VolumePlaced from 1.0 to 1.00 neither writes nor dirties. The set
    /// delegate does the actual write, which lets derived classes point it at their own members.
    /// </summary>
    protected void Set<T>(T current, T value, Action<T> set)
    {
        if (!EqualityComparer<T>.Default.Equals(current, value))
        {
            set(value);
            IsDirty = true;
        }
    }

    /// <summary>
    /// Every property below follows the same pattern: the getter reads the record directly and the
    /// setter goes through Set, so only a real change marks the feedback dirty.
    /// </summary>
    public Guid AlgoGuid { get => _dto.AlgoGuid; set => Set(_dto.AlgoGuid, value, v => _dto.AlgoGuid = v); }
    public string UserCurrencyAtTimeOfCreation { get => _dto.UserCurrencyAtTimeOfCreation; set => Set(_dto.UserCurrencyAtTimeOfCreation, value, v => _dto.UserCurrencyAtTimeOfCreation = v); }
    public decimal TotalVolumeToPlace { get => _dto.TotalVolumeToPlace; set => Set(_dto.TotalVolumeToPlace, value, v => _dto.TotalVolumeToPlace = v); }
    public decimal VolumePlaced { get => _dto.VolumePlaced; set => Set(_dto.VolumePlaced, value, v => _dto.VolumePlaced = v); }
    public decimal FilledVolume { get => _dto.FilledVolume; set => Set(_dto.FilledVolume, value, v => _dto.FilledVolume = v); }
    public decimal? FilledVolumeInUserCurrency { get => _dto.FilledVolumeInUserCurrency; set => Set(_dto.FilledVolumeInUserCurrency, value, v => _dto.FilledVolumeInUserCurrency = v); }
    public decimal UnfilledActiveVolume { get => _dto.UnfilledActiveVolume; set => Set(_dto.UnfilledActiveVolume, value, v => _dto.UnfilledActiveVolume = v); }
    public decimal? TotalOrderQuantityInCurrentUserCurrency { get => _dto.TotalOrderQuantityInCurrentUserCurrency; set => Set(_dto.TotalOrderQuantityInCurrentUserCurrency, value, v => _dto.TotalOrderQuantityInCurrentUserCurrency = v); }
    public decimal? ArrivalPrice { get => _dto.ArrivalPrice; set => Set(_dto.ArrivalPrice, value, v => _dto.ArrivalPrice = v); }
    public decimal? AverageExecutionPrice { get => _dto.AverageExecutionPrice; set => Set(_dto.AverageExecutionPrice, value, v => _dto.AverageExecutionPrice = v); }
    public decimal? LastPrice { get => _dto.LastPrice; set => Set(_dto.LastPrice, value, v => _dto.LastPrice = v); }
    public decimal? SweepPriceAtAlgoStart { get => _dto.SweepPriceAtAlgoStart; set => Set(_dto.SweepPriceAtAlgoStart, value, v => _dto.SweepPriceAtAlgoStart = v); }
    public decimal? PeriodicSweepPrice { get => _dto.PeriodicSweepPrice; set => Set(_dto.PeriodicSweepPrice, value, v => _dto.PeriodicSweepPrice = v); }
    public decimal? PriceToSweepRemainder { get => _dto.PriceToSweepRemainder; set => Set(_dto.PriceToSweepRemainder, value, v => _dto.PriceToSweepRemainder = v); }
    public decimal? MarketTWAP { get => _dto.MarketTWAP; set => Set(_dto.MarketTWAP, value, v => _dto.MarketTWAP = v); }
    public decimal? MarketVWAP { get => _dto.MarketVWAP; set => Set(_dto.MarketVWAP, value, v => _dto.MarketVWAP = v); }
    public decimal MarketVolume { get => _dto.MarketVolume; set => Set(_dto.MarketVolume, value, v => _dto.MarketVolume = v); }
    public decimal MarketTurnover { get => _dto.MarketTurnover; set => Set(_dto.MarketTurnover, value, v => _dto.MarketTurnover = v); }
    public decimal? MakerPercentage { get => _dto.MakerPercentage; set => Set(_dto.MakerPercentage, value, v => _dto.MakerPercentage = v); }
    public decimal? ExchangeFeesPaidInUserCurrency { get => _dto.ExchangeFeesPaidInUserCurrency; set => Set(_dto.ExchangeFeesPaidInUserCurrency, value, v => _dto.ExchangeFeesPaidInUserCurrency = v); }
    public decimal? ExchangeFeesPaidInBasisPoints { get => _dto.ExchangeFeesPaidInBasisPoints; set => Set(_dto.ExchangeFeesPaidInBasisPoints, value, v => _dto.ExchangeFeesPaidInBasisPoints = v); }
    public int TotalNumberOfOrdersPlaced { get => _dto.TotalNumberOfOrdersPlaced; set => Set(_dto.TotalNumberOfOrdersPlaced, value, v => _dto.TotalNumberOfOrdersPlaced = v); }
    public int NumberOfActiveOrders { get => _dto.NumberOfActiveOrders; set => Set(_dto.NumberOfActiveOrders, value, v => _dto.NumberOfActiveOrders = v); }
    public int NumberOfSuccessfulOrders { get => _dto.NumberOfSuccessfulOrders; set => Set(_dto.NumberOfSuccessfulOrders, value, v => _dto.NumberOfSuccessfulOrders = v); }
    public int NumberOfFailedOrders { get => _dto.NumberOfFailedOrders; set => Set(_dto.NumberOfFailedOrders, value, v => _dto.NumberOfFailedOrders = v); }
    public int NumberOfAcknowledgedFailedOrders { get => _dto.NumberOfAcknowledgedFailedOrders; set => Set(_dto.NumberOfAcknowledgedFailedOrders, value, v => _dto.NumberOfAcknowledgedFailedOrders = v); }
    public int NumberOfUnknownOrders { get => _dto.NumberOfUnknownOrders; set => Set(_dto.NumberOfUnknownOrders, value, v => _dto.NumberOfUnknownOrders = v); }
    /// <summary>
    /// A change of status alone is enough to make the feedback dirty, the same as a change in any
    /// figure.
    /// </summary>
    public OnlineStatus OnlineStatus { get => _dto.OnlineStatus; set => Set(_dto.OnlineStatus, value, v => _dto.OnlineStatus = v); }
}
