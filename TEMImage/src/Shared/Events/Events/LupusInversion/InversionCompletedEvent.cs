using System.Collections.Generic;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Events.Events.LupusInversion;

/// <summary>
/// Published after a Lupus model run has been persisted and its primary resistivity data
/// is ready for visualisation. The RunId identifies the persisted run for deferred loading
/// of variation sections and field maps.
///
/// Subscribers: MapViewModel (map line centering).
/// </summary>
public sealed class InversionCompletedEvent : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>
    /// Persisted run id, used to load variation sections and field maps later rather than carrying
    /// them here.
    /// </summary>
    public long InversionRunId { get; }
    /// <summary>The project the inversion was run for.</summary>
    public long ProjectId { get; }
    /// <summary>The primary resistivity profiles produced by the run.</summary>
    public IReadOnlyList<PlotSection> Sections { get; }
    /// <summary>User-supplied display name for the inversion run.</summary>
    public string InversionName { get; }

    /// <summary>
    /// Sections are the primary resistivity profiles only; the list is stored as passed, so the
    /// publisher should not mutate it after publishing.
    /// </summary>
    public InversionCompletedEvent(long inversionRunId, long projectId, IReadOnlyList<PlotSection> sections, string inversionName)
    {
        InversionRunId = inversionRunId;
        ProjectId = projectId;
        Sections = sections;
        InversionName = inversionName;
    }
}
