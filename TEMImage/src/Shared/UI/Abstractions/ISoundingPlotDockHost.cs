namespace TEMImage.Shared.UI.Abstractions;

/// <summary>The application shell's sounding plot dock.</summary>
public interface ISoundingPlotDockHost
{
    bool IsSoundingPlotDockOpen { get; }

    /// <summary>Opens the dock if needed and returns its view model.</summary>
    ISoundingPlotHostViewModel EnsureSoundingPlotDock();

    /// <summary>The view model of the open dock, or null when it is closed.</summary>
    ISoundingPlotHostViewModel? TryGetOpenSoundingPlotHost();
}
