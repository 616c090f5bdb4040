namespace TEMImage.Shared.Types;

/// <summary>
/// Extension methods for <see cref="FilteringReason"/>.
/// </summary>
public static class FilteringReasonExtensions
{
    /// <summary>
    /// Returns true when the channel is allowed in inversion: either explicitly
    /// enabled by the user (or left at the unfiltered baseline), and not
    /// flagged with <see cref="FilteringReason.NoUsableRaw"/>.
    /// <see cref="FilteringReason.ManualEnable"/> does not override
    /// <see cref="FilteringReason.NoUsableRaw"/>.
    /// </summary>
    public static bool IsEnabled(this FilteringReason reason) =>
        (reason == FilteringReason.None || reason.HasFlag(FilteringReason.ManualEnable))
        && !reason.HasFlag(FilteringReason.NoUsableRaw);
}
