/*
 * Timestamped algo feedback; the generic subclass stores typed feedback and exposes it through a
 * FeedbackBase getter that JSON ignores.
 */
using MITEVEX.Models.DTO.Algo.Execution;
using System.Text.Json.Serialization;

namespace MITEVEX.Models.EngineModels.Algos.Execution;

public class FeedbackSnapshotBase
{
    public DateTime SnapshotDateTimeUTC { get; set; }
    public ExecutionAlgoFeedbackDTO FeedbackBase { get; set; }
}

public class FeedbackSnapshot<T> :FeedbackSnapshotBase where T : ExecutionAlgoFeedbackDTO
{
    public T Feedback { get; set; }

    [JsonIgnore]
    new public ExecutionAlgoFeedbackDTO FeedbackBase { get => Feedback; }
}
