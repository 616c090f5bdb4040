namespace TEMImage.Shared.Events.Events.Plotting;

/// <param name="mode">The new X-axis mode selected by the user.</param>
public sealed class XAxisModeChangedEvent(XSharedAxisMode mode) : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>The new X-axis mode selected by the user.</summary>
    public XSharedAxisMode Mode { get; } = mode;
}
