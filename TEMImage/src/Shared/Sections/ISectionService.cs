using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Sections;

/// <summary>Cuts a project's data into the sections the plots step through.</summary>
public interface ISectionService
{
    Task<bool> ProjectHasLinesAsync(long projectId, CancellationToken ct = default);

    /// <summary>
    /// Sections are cut by line by default. Counts are only included when asked for.
    /// </summary>
    Task<IReadOnlyList<PlotSection>> GetProjectSectionsAsync(
        long projectId,
        SectionNavigationMode mode = SectionNavigationMode.Line,
        double? distanceMeters = null,
        bool includeCounts = false,
        bool countInvertibleOnly = false,
        CancellationToken ct = default);

    Task<PlotSection?> GetFirstInversionSectionAsync(long projectId, long inversionRunId, CancellationToken ct = default);

    /// <summary>
    /// This overload takes an already built section list as grid.
    /// </summary>
    Task<PlotSection?> GetFirstInversionSectionAsync(
        long projectId,
        long inversionRunId,
        IReadOnlyList<PlotSection>? grid,
        CancellationToken ct = default);
}
