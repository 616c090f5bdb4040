/*
 * Holds the three aggression levels an AdaptiveChase close uses, on top of the shared algo name,
 * display name and id; ClosePositionAlgoParamsConverter reads stored JSON as this type whenever it
 * finds a ChaseAggressionLevel field.
 */
using MITEVEX.Models.Enums;

namespace MITEVEX.Models.EngineModels.Algos.Execution;

/// <summary>
/// Close with AdaptiveChase at the given aggression levels for the chase distance and clip sizes.
/// </summary>
public class ClosePositionWithAdaptiveChaseConfiguration : ClosePositionWithAlgoConfiguration
{
    public ClosePositionWithAdaptiveChaseConfiguration(ExecutionAlgoName executionAlgoName, string displayName, Guid guid,
        AggressionLevel chaseAggressionLevel, AggressionLevel minSizeAggressionLevel, AggressionLevel maxSizeAggressionLevel)
        : base(executionAlgoName, displayName, guid)
    {
        ChaseAggressionLevel = chaseAggressionLevel;
        MinSizeAggressionLevel = minSizeAggressionLevel;
        MaxSizeAggressionLevel = maxSizeAggressionLevel;
    }

    /// <summary>
    /// The converter looks for this property's name, so renaming it would make configurations saved
    /// under the old name load as TWAP ones.
    /// </summary>
    public AggressionLevel ChaseAggressionLevel { get; }
    public AggressionLevel MinSizeAggressionLevel { get; }
    public AggressionLevel MaxSizeAggressionLevel { get; }
}
