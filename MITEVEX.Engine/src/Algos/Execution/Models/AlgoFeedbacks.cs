/*
 * Gives each execution algo a typed view over its own feedback record, built on the shared
 * execution feedback base. Every class follows one pattern. One constructor creates a blank record
 * for a new algo's GUID, and the other adopts an existing record. Typed casts the base's _dto back
 * to the concrete record type. Each property reads straight from the record and writes through the
 * base Set, passing the current value, the new value and a delegate that stores it on the record.
 * GetDTO hides the base version so that it returns the concrete record type.
 */
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Algos.Execution.Models;

// Each algo's feedback: the shared members and the algo's own, on the algo's feedback record.

public class SmartTWAPFeedback : InternalExecutionAlgoFeedback
{
    /// <summary>
    /// Cast on each access, so it reads whatever record the base holds at that moment; a record of
    /// another type throws InvalidCastException here.
    /// </summary>
    private SmartTWAPFeedbackDTO Typed => (SmartTWAPFeedbackDTO)_dto;

    /// <summary>
    /// New algo: a blank record tied to the given algo GUID.
    /// </summary>
    public SmartTWAPFeedback(IClock clock, Guid algoGuid) : base(clock, algoGuid, new SmartTWAPFeedbackDTO()) { }

    /// <summary>
    /// Reload: adopts an existing record, as LimitChase does with its persisted feedback.
    /// </summary>
    public SmartTWAPFeedback(IClock clock, SmartTWAPFeedbackDTO feedback) : base(clock, feedback) { }

    /// <summary>
    /// Declared with new, so it hides rather than overrides the base method. A caller typed as the
    /// base class gets the base return type; only callers holding this class get the record type
    /// without a cast.
    /// </summary>
    public new SmartTWAPFeedbackDTO GetDTO() => (SmartTWAPFeedbackDTO)base.GetDTO();

    /// <summary>
    /// Nothing here keeps the upper line above the target or the target above the lower line; each
    /// is set on its own.
    /// </summary>
    public decimal UpperDeviationLine { get => Typed.UpperDeviationLine; set => Set(Typed.UpperDeviationLine, value, v => Typed.UpperDeviationLine = v); }
    public decimal TargetVolumeLine { get => Typed.TargetVolumeLine; set => Set(Typed.TargetVolumeLine, value, v => Typed.TargetVolumeLine = v); }
    public decimal LowerDeviationLine { get => Typed.LowerDeviationLine; set => Set(Typed.LowerDeviationLine, value, v => Typed.LowerDeviationLine = v); }
    /// <summary>
    /// Stored separately from the base FilledVolume that LimitChase reads, and setting one does not
    /// change the other here.
    /// </summary>
    public decimal FilledVolumeAbs { get => Typed.FilledVolumeAbs; set => Set(Typed.FilledVolumeAbs, value, v => Typed.FilledVolumeAbs = v); }
}

/// <summary>
/// Same pattern, with a single algo-specific figure.
/// </summary>
public class TheBusyBastardFeedback : InternalExecutionAlgoFeedback
{
    private TheBusyBastardFeedbackDTO Typed => (TheBusyBastardFeedbackDTO)_dto;

    public TheBusyBastardFeedback(IClock clock, Guid algoGuid) : base(clock, algoGuid, new TheBusyBastardFeedbackDTO()) { }

    public TheBusyBastardFeedback(IClock clock, TheBusyBastardFeedbackDTO feedback) : base(clock, feedback) { }

    public new TheBusyBastardFeedbackDTO GetDTO() => (TheBusyBastardFeedbackDTO)base.GetDTO();

    public decimal FilledVolumeAbs { get => Typed.FilledVolumeAbs; set => Set(Typed.FilledVolumeAbs, value, v => Typed.FilledVolumeAbs = v); }
}

/// <summary>
/// Pairs an integer order count with a nullable next clip size.
/// </summary>
public class IcebergFeedback : InternalExecutionAlgoFeedback
{
    private IcebergFeedbackDTO Typed => (IcebergFeedbackDTO)_dto;

    public IcebergFeedback(IClock clock, Guid algoGuid) : base(clock, algoGuid, new IcebergFeedbackDTO()) { }

    public IcebergFeedback(IClock clock, IcebergFeedbackDTO feedback) : base(clock, feedback) { }

    public new IcebergFeedbackDTO GetDTO() => (IcebergFeedbackDTO)base.GetDTO();

    public int TotalNumberOfOrdersToPlace { get => Typed.TotalNumberOfOrdersToPlace; set => Set(Typed.TotalNumberOfOrdersToPlace, value, v => Typed.TotalNumberOfOrdersToPlace = v); }
    /// <summary>
    /// Nullable, so the record can hold no next size at all, which is distinct from zero.
    /// </summary>
    public decimal? NextOrderPlacementSize { get => Typed.NextOrderPlacementSize; set => Set(Typed.NextOrderPlacementSize, value, v => Typed.NextOrderPlacementSize = v); }
}

/// <summary>
/// Same pattern, carrying only an order count.
/// </summary>
public class ScaleFeedback : InternalExecutionAlgoFeedback
{
    private ScaleFeedbackDTO Typed => (ScaleFeedbackDTO)_dto;

    public ScaleFeedback(IClock clock, Guid algoGuid) : base(clock, algoGuid, new ScaleFeedbackDTO()) { }

    public ScaleFeedback(IClock clock, ScaleFeedbackDTO feedback) : base(clock, feedback) { }

    public new ScaleFeedbackDTO GetDTO() => (ScaleFeedbackDTO)base.GetDTO();

    public int TotalNumberOfOrdersToPlace { get => Typed.TotalNumberOfOrdersToPlace; set => Set(Typed.TotalNumberOfOrdersToPlace, value, v => Typed.TotalNumberOfOrdersToPlace = v); }
}

/// <summary>
/// Carries a reference price and a best price on top of the volume pair that LimitChase and
/// WickCatcher also carry.
/// </summary>
public class AdaptiveChaseFeedback : InternalExecutionAlgoFeedback
{
    private AdaptiveChaseFeedbackDTO Typed => (AdaptiveChaseFeedbackDTO)_dto;

    public AdaptiveChaseFeedback(IClock clock, Guid algoGuid) : base(clock, algoGuid, new AdaptiveChaseFeedbackDTO()) { }

    public AdaptiveChaseFeedback(IClock clock, AdaptiveChaseFeedbackDTO feedback) : base(clock, feedback) { }

    public new AdaptiveChaseFeedbackDTO GetDTO() => (AdaptiveChaseFeedbackDTO)base.GetDTO();

    /// <summary>
    /// Both prices can hold no value at all, which is distinct from a zero price.
    /// </summary>
    public decimal? ReferencePrice { get => Typed.ReferencePrice; set => Set(Typed.ReferencePrice, value, v => Typed.ReferencePrice = v); }
    public decimal? BestPrice { get => Typed.BestPrice; set => Set(Typed.BestPrice, value, v => Typed.BestPrice = v); }
    public decimal TotalVolumeLessReservedVolume { get => Typed.TotalVolumeLessReservedVolume; set => Set(Typed.TotalVolumeLessReservedVolume, value, v => Typed.TotalVolumeLessReservedVolume = v); }
    public decimal VolumeBeyondWhichToPlaceFinalTrade { get => Typed.VolumeBeyondWhichToPlaceFinalTrade; set => Set(Typed.VolumeBeyondWhichToPlaceFinalTrade, value, v => Typed.VolumeBeyondWhichToPlaceFinalTrade = v); }
}

/// <summary>
/// Same volume pair as AdaptiveChase, with a reference price but no best price.
/// </summary>
public class WickCatcherFeedback : InternalExecutionAlgoFeedback
{
    private WickCatcherFeedbackDTO Typed => (WickCatcherFeedbackDTO)_dto;

    public WickCatcherFeedback(IClock clock, Guid algoGuid) : base(clock, algoGuid, new WickCatcherFeedbackDTO()) { }

    public WickCatcherFeedback(IClock clock, WickCatcherFeedbackDTO feedback) : base(clock, feedback) { }

    public new WickCatcherFeedbackDTO GetDTO() => (WickCatcherFeedbackDTO)base.GetDTO();

    public decimal? ReferencePrice { get => Typed.ReferencePrice; set => Set(Typed.ReferencePrice, value, v => Typed.ReferencePrice = v); }
    public decimal TotalVolumeLessReservedVolume { get => Typed.TotalVolumeLessReservedVolume; set => Set(Typed.TotalVolumeLessReservedVolume, value, v => Typed.TotalVolumeLessReservedVolume = v); }
    public decimal VolumeBeyondWhichToPlaceFinalTrade { get => Typed.VolumeBeyondWhichToPlaceFinalTrade; set => Set(Typed.VolumeBeyondWhichToPlaceFinalTrade, value, v => Typed.VolumeBeyondWhichToPlaceFinalTrade = v); }
}

/// <summary>
/// LimitChase's view. Create sets both volume figures to the rounded total, while the chase logic
/// itself reads only the base FilledVolume.
/// </summary>
public class LimitChaseFeedback : InternalExecutionAlgoFeedback
{
    private LimitChaseFeedbackDTO Typed => (LimitChaseFeedbackDTO)_dto;

    public LimitChaseFeedback(IClock clock, Guid algoGuid) : base(clock, algoGuid, new LimitChaseFeedbackDTO()) { }

    public LimitChaseFeedback(IClock clock, LimitChaseFeedbackDTO feedback) : base(clock, feedback) { }

    public new LimitChaseFeedbackDTO GetDTO() => (LimitChaseFeedbackDTO)base.GetDTO();

    /// <summary>
    /// The property name and the record field share a name, so the read and the delegate must point
    /// at the same field when either is changed.
    /// </summary>
    public decimal TotalVolumeLessReservedVolume { get => Typed.TotalVolumeLessReservedVolume; set => Set(Typed.TotalVolumeLessReservedVolume, value, v => Typed.TotalVolumeLessReservedVolume = v); }
    public decimal VolumeBeyondWhichToPlaceFinalTrade { get => Typed.VolumeBeyondWhichToPlaceFinalTrade; set => Set(Typed.VolumeBeyondWhichToPlaceFinalTrade, value, v => Typed.VolumeBeyondWhichToPlaceFinalTrade = v); }
}

/// <summary>
/// Tracks the latest interval's volume, the next placement time and the volume pair's first half.
/// </summary>
public class POVFeedback : InternalExecutionAlgoFeedback
{
    private POVFeedbackDTO Typed => (POVFeedbackDTO)_dto;

    public POVFeedback(IClock clock, Guid algoGuid) : base(clock, algoGuid, new POVFeedbackDTO()) { }

    public POVFeedback(IClock clock, POVFeedbackDTO feedback) : base(clock, feedback) { }

    public new POVFeedbackDTO GetDTO() => (POVFeedbackDTO)base.GetDTO();

    public decimal VolumeInLatestInterval { get => Typed.VolumeInLatestInterval; set => Set(Typed.VolumeInLatestInterval, value, v => Typed.VolumeInLatestInterval = v); }
    /// <summary>
    /// Nullable, so the record can hold no next placement time.
    /// </summary>
    public DateTime? NextOrderPlacementTimeUTC { get => Typed.NextOrderPlacementTimeUTC; set => Set(Typed.NextOrderPlacementTimeUTC, value, v => Typed.NextOrderPlacementTimeUTC = v); }
    public decimal TotalVolumeLessReservedVolume { get => Typed.TotalVolumeLessReservedVolume; set => Set(Typed.TotalVolumeLessReservedVolume, value, v => Typed.TotalVolumeLessReservedVolume = v); }
}

/// <summary>
/// Same pattern, carrying only an order count.
/// </summary>
public class SwarmFeedback : InternalExecutionAlgoFeedback
{
    private SwarmFeedbackDTO Typed => (SwarmFeedbackDTO)_dto;

    public SwarmFeedback(IClock clock, Guid algoGuid) : base(clock, algoGuid, new SwarmFeedbackDTO()) { }

    public SwarmFeedback(IClock clock, SwarmFeedbackDTO feedback) : base(clock, feedback) { }

    public new SwarmFeedbackDTO GetDTO() => (SwarmFeedbackDTO)base.GetDTO();

    public int TotalNumberOfOrdersToPlace { get => Typed.TotalNumberOfOrdersToPlace; set => Set(Typed.TotalNumberOfOrdersToPlace, value, v => Typed.TotalNumberOfOrdersToPlace = v); }
}

/// <summary>
/// Carries the most algo-specific fields: an order count, the next placement's time and size, and
/// the final placement time.
/// </summary>
public class TimeSliceFeedback : InternalExecutionAlgoFeedback
{
    private TimeSliceFeedbackDTO Typed => (TimeSliceFeedbackDTO)_dto;

    public TimeSliceFeedback(IClock clock, Guid algoGuid) : base(clock, algoGuid, new TimeSliceFeedbackDTO()) { }

    public TimeSliceFeedback(IClock clock, TimeSliceFeedbackDTO feedback) : base(clock, feedback) { }

    public new TimeSliceFeedbackDTO GetDTO() => (TimeSliceFeedbackDTO)base.GetDTO();

    public int TotalNumberOfOrdersToPlace { get => Typed.TotalNumberOfOrdersToPlace; set => Set(Typed.TotalNumberOfOrdersToPlace, value, v => Typed.TotalNumberOfOrdersToPlace = v); }
    public DateTime? NextOrderPlacementTimeUTC { get => Typed.NextOrderPlacementTimeUTC; set => Set(Typed.NextOrderPlacementTimeUTC, value, v => Typed.NextOrderPlacementTimeUTC = v); }
    public decimal? NextOrderPlacementSize { get => Typed.NextOrderPlacementSize; set => Set(Typed.NextOrderPlacementSize, value, v => Typed.NextOrderPlacementSize = v); }
    /// <summary>
    /// Nullable like the next placement time, so the record can hold no final placement time.
    /// </summary>
    public DateTime? FinalOrderPlacementTimeUTC { get => Typed.FinalOrderPlacementTimeUTC; set => Set(Typed.FinalOrderPlacementTimeUTC, value, v => Typed.FinalOrderPlacementTimeUTC = v); }
}
