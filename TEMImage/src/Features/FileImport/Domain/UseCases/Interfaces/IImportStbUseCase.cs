/*
 * Declares STB import operations at several scales. It can create one project from a folder or a
 * file list, create several projects from ProjectImportInfo entries, import one file into a
 * project, or import a batch into an existing project. Every variant takes lag-correction and
 * import settings plus either a line file path or parsed lines. All variants except ImportStb
 * accept an optional SeparationPlan. The project-creating calls return an Error, while
 * ImportIntoProjectAsync and the single-file calls wrap their outcome in a Result. The multi-file
 * calls can report a numeric progress value with status text.
 */
using System.Threading;
using static TEMImage.Features.FileImport.Domain.Calculations.StemProjectLineSeparation;
using TEMImage.Features.FileImport.Domain.Entities;
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.FileImport.Domain.UseCases.Interfaces;

public interface IImportStbUseCase
{
    /// <summary>
    /// Creates a new project from the given folder contents.
    /// </summary>
    Task<Error> ImportProjectAsync(
        string folderPath,
        string projectName,
        InstrumentType instrumentType,
        string lineFilePath,
        ILagCorrectionSettings lagCorrectionSettings,
        IImportSettings importSettings,
        double soundingDistance,
        IProgress<(double Progress, string Status)>? progress = null,
        SeparationPlan? lineSeparation = null,
        ITransaction? transaction = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Batch variant: creates a new project from the given list of files.
    /// </summary>
    Task<Error> ImportProjectAsync(
        List<string> paths,
        string projectName,
        InstrumentType instrumentType,
        string lineFilePath,
        ILagCorrectionSettings lagCorrectionSettings,
        IImportSettings importSettings,
        double soundingDistance,
        IProgress<(double Progress, string Status)>? progress = null,
        SeparationPlan? lineSeparation = null,
        ITransaction? transaction = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Imports all described projects with one shared line file, one settings set and one distance
    /// threshold. Unlike the single-project overloads, it accepts no ITransaction.
    /// </summary>
    Task<Error> ImportProjectsAsync(
        IReadOnlyList<ProjectImportInfo> projectImportInfos,
        string lineFilePath,
        ILagCorrectionSettings lagCorrectionSettings,
        IImportSettings importSettings,
        double distanceThreshold,
        IProgress<(double Progress, string Status)>? progress = null,
        SeparationPlan? lineSeparation = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Imports one STB file into a known project, using lines the caller has already loaded. It
    /// returns a Result carrying a long and takes no progress reporter.
    /// </summary>
    Task<Result<long>> ImportSingleStbFile(string path, long projectId, List<Line> lines,
        InstrumentType instrumentType, ILagCorrectionSettings lagCorrectionSettings,
        IImportSettings importSettings, double distanceThreshold,
        SeparationPlan? lineSeparation = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Imports a single STB file into a new or an existing project and reports the import outcome.
    /// </summary>
    Task<Result<StbImportOutcome>> ImportStb(string path,
        long projectId,
        InstrumentType instrumentType,
        IReadOnlyList<Line> lines,
        ILagCorrectionSettings lagCorrectionSettings,
        IImportSettings importSettings,
        double barWidth,
        string? expectedProtocolHash = null,
        IReadOnlyList<ImportedTimeRange>? preImportCoverage = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The parameter order here differs from the creating overloads: lineSeparation comes before
    /// progress. Positional callers must follow this order.
    /// </summary>
    Task<Result<ImportIntoProjectSummary>> ImportIntoProjectAsync(
        long projectId,
        IReadOnlyList<string> files,
        string lineFilePath,
        InstrumentType instrumentType,
        ILagCorrectionSettings lagCorrectionSettings,
        IImportSettings importSettings,
        double soundingDistance,
        SeparationPlan? lineSeparation = null,
        IProgress<(double Progress, string Status)>? progress = null,
        CancellationToken cancellationToken = default);
}
