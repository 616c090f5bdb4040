namespace TEMImage.Features.Projects.Domain.ValueObjects;

/// <summary>
/// Which line tools a project's instrument allows: automatic division and drawing by hand.
/// </summary>
public sealed record LineToolAvailability(bool CanAutoDivide, bool CanManualDraw)
{
    public static LineToolAvailability None { get; } = new(false, false);

    public bool HasAny => CanAutoDivide || CanManualDraw;
}
