namespace TEMImage.Shared.Types;

/// <summary>Which moments an operation applies to.</summary>
public enum MomentFilter
{
    None = 0,
    Low = 1,
    High = 2,
    Both = 3,
}
