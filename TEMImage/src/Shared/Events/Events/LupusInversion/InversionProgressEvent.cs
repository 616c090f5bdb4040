/*
 * Reports an inversion run's state, its progress per iteration, an optional error, and the finish
 * time.
 */
using System;
using System.Linq;
using TEMImage.Shared.Types;
using TEMImage.Shared.Events.Types;

namespace TEMImage.Shared.Events.Events.LupusInversion;

public class InversionProgressEvent : AppEventBase
{
    public record ProgressInfo(int CompletedIteration, int MaximumIterations, double ProgressPercentage, double DataMisfit, double Prior = double.NaN, double Vertical = double.NaN, double Lateral = double.NaN, double RelativeChange = double.NaN, double TotalAbs = double.NaN, double IterationTimeSeconds = 0.0, DateTime? CurrentIterationStartedAtUtc = null)
    {
        /// <summary>
        /// The 1-based iteration under way, capped at the maximum when one is known. For example, 3
        /// of 10 completed gives 4, 10 of 10 gives 10, and a maximum of 0 gives no cap.
        /// </summary>
        public int IterationInProgress => MaximumIterations > 0 ?
            Math.Min(CompletedIteration + 1, MaximumIterations) :
            CompletedIteration + 1;
    }

    public long InversionId { get; }
    public ProgressInfo Progress { get; }
    public ProcessState State { get; }
    /// <summary>
    /// The only settable property, so subscribers can see an error set after construction.
    /// </summary>
    public string ErrorMessage { get; set; }
    public DateTime? FinishedAtUtc { get; }

    /// <summary>
    /// progress and error default to null, so a state-only event carries no Progress data.
    /// </summary>
    public InversionProgressEvent(long inversionId, ProcessState state, ProgressInfo progress = null, string error = null, DateTime? finishedAtUtc = null)
    {
        InversionId = inversionId;
        Progress = progress;
        State = state;
        ErrorMessage = error;
        FinishedAtUtc = finishedAtUtc;
    }
}
