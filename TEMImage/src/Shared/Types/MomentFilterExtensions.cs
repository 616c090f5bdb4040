using System;

namespace TEMImage.Shared.Types;

/// <summary>
/// Extension methods for MomentFilter and MomentType conversion
/// </summary>
public static class MomentFilterExtensions
{
    /// <summary>
    /// Converts a MomentFilter to MomentType, throwing if the filter represents multiple types
    /// </summary>
    /// <param name="filter">The filter to convert</param>
    /// <returns>The corresponding MomentType</returns>
    /// <exception cref="ArgumentException">Thrown when filter is MomentFilter.Both</exception>
    public static MomentType ToMomentType(this MomentFilter filter)
    {
        // MomentFilter.Both has no single MomentType. Callers that accept Both should use
        // ToFilterValue instead.
        return filter switch
        {
            MomentFilter.Low => MomentType.Low,
            MomentFilter.High => MomentType.High,
            MomentFilter.Both => throw new ArgumentException("Cannot convert MomentFilter.Both to single MomentType", nameof(filter)),
            _ => throw new ArgumentException("Invalid MomentFilter value", nameof(filter))
        };
    }

    /// <summary>
    /// Converts a MomentFilter to a nullable MomentType for database queries
    /// Both returns null which signifies no filter applied
    /// </summary>
    /// <param name="filter">The filter to convert</param>
    /// <returns>MomentType or null for Both</returns>
    public static MomentType? ToFilterValue(this MomentFilter filter)
    {
        // In this mapping null means "no filter", so Both and out-of-range values both return
        // every moment type.
        return filter switch
        {
            MomentFilter.Low => MomentType.Low,
            MomentFilter.High => MomentType.High,
            MomentFilter.Both => null,
            _ => null  // Invalid values default to no filter
        };
    }
}
