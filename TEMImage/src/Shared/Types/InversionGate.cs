using System;
using System.Collections.Generic;

namespace TEMImage.Shared.Types;

/// <summary>
/// Predicates describing whether a channel can be used in inversion. A channel is
/// usable only when the user has not deactivated it (<see
/// cref="FilteringReasonExtensions.IsEnabled"/> true) AND its data field holds a
/// finite, non-zero value that, if dB/dt, is above the minimum threshold. Zero
/// dB/dt fields signal "no usable raw / no data" and must not count as usable in
/// inversion.
/// </summary>
public static class InversionGate
{
    /// <summary>
    /// Minimum |dB/dt| for a value to count as usable. Filters out literal
    /// zeroes; non-finite values are rejected separately.
    /// </summary>
    public const double MinimumUsableDbDt = 1e-25;

    /// <summary>
    /// True when the channel is active (not explicitly off), its dB/dt is finite
    /// and above <see cref="MinimumUsableDbDt"/>, and its STD is finite and positive.
    /// </summary>
    public static bool IsUsable(FilteringReason filtered, float dbdt, float std) =>
        filtered.IsEnabled()
        && float.IsFinite(dbdt)
        && Math.Abs(dbdt) > MinimumUsableDbDt
        && float.IsFinite(std)
        && std > 0.0f;

    /// <summary>
    /// True when at least one index has all three parallel values usable.
    /// </summary>
    public static bool AnyUsable(
        IReadOnlyList<FilteringReason> filtered,
        IReadOnlyList<float> dbdt,
        IReadOnlyList<float> std)
    {
        // Lists of different lengths are compared over the shortest one, and the extra entries are
        // ignored. If any list is empty, the result is false.
        var length = Math.Min(filtered.Count, Math.Min(dbdt.Count, std.Count));
        for (var i = 0; i < length; i++)
        {
            if (IsUsable(filtered[i], dbdt[i], std[i]))
                return true;
        }

        return false;
    }
}
