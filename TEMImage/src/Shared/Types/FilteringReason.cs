namespace TEMImage.Shared.Types;

/// <summary>Why a gate is filtered out; a gate can carry several reasons at once.</summary>
[System.Flags]
public enum FilteringReason
{
    None = 0,
    NoFiltering = None,
    Manual = 1 << 0,
    ManualDisable = Manual,
    ManualEnable = 1 << 1,
    DbDt = 1 << 2,
    Sign = 1 << 3,
    Slope = 1 << 4,
    Spike = 1 << 5,
    Std = 1 << 6,
    TxCurrent = 1 << 7,
    TooFewGates = 1 << 8,
    TooFewPoints = 1 << 9,
    Exterior = 1 << 10,
    NotUsedDueToOtherSelectedGates = 1 << 11,
    OutOfReferenceRange = 1 << 12,
    ReferenceNotUsable = 1 << 13,
    NoUsableRaw = 1 << 14,
    NotCompleted = 1 << 15,
}
