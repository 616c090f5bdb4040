namespace TEMImage.Features.Startup.Domain.Interfaces;

/// <summary>
/// Dismisses the in-window welcome screen (startup dialog) and returns the main workspace to full interaction.
/// </summary>
public interface IStartupWelcomeOverlay
{
    /// <summary>
    /// Hides the welcome overlay. Safe to call when the overlay is not visible.
    /// </summary>
    void Dismiss();
}
