namespace TEMImage.Shared.Types;

/// <summary>Where a line came from.</summary>
public enum LineOrigin
{
    Imported = 0,
    File = 1,
    AutoDivided = 2,
    Manual = 3,
}
