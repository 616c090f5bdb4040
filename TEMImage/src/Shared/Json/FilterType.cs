using TEMImage.Shared.Types;

namespace TEMImage.Shared.Json;

/// <summary>
/// Gate states as they stand in the stored filter arrays: a clean gate has no reason set, a
/// bottom-clipped gate was enabled by hand, and a noisy gate has no usable raw data.
/// </summary>
[System.Flags]
public enum FilterType
{
    Clean = (int)FilteringReason.None,
    BottomClip = (int)FilteringReason.ManualEnable,
    Noisy = (int)FilteringReason.NoUsableRaw,
}
