namespace TEMImage.Features.LupusInversion.Domain.Interface;

/// <summary>
/// Subset of application settings used when starting the Lupus inversion executable.
/// </summary>
public interface ILupusExecutableSettings
{
    /// <summary>Path to the inversion executable.</summary>
    string LupusInversionPath { get; }

    /// <summary>CPU scheduling hint for the spawned process.</summary>
    string ExecuteLupusWith { get; }

    /// <summary>Extra arguments passed to the inversion executable.</summary>
    string LupusArguments { get; }

    /// <summary>When true, runs the inversion in a new process.</summary>
    bool RunLupusInNewProcess { get; }

    /// <summary>
    /// When true, the console window of the inversion engine is shown.
    /// </summary>
    bool ShowInversionEngineConsole { get; }
}
