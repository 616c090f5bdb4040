/*
 * Imports STB measurement files into projects, turning each datastack into a calibrated,
 * positioned and filtered raw data record. New projects are built from a folder, a path list or a
 * batch of projects sharing one transaction, and files can also be appended to an existing
 * project. Each path checks the license, selects and hash-deduplicates files, reconciles the line
 * file, then reads each file through ImportStb, or through ImportSTEMDataFile for sTEM
 * instruments. The per-file readers leave records unsaved. Callers then compute profile
 * coordinates, insert the records, stack per file, filter stations and store a processing-settings
 * snapshot. The first file's header becomes the project protocol, and later files must match it.
 */
using System.Globalization;
using System.IO;
using Microsoft.Extensions.Logging;
using TEMImage.Features.FileImport.Domain.Calculations;
using static TEMImage.Features.FileImport.Domain.Calculations.LineWindowGate;
using static TEMImage.Features.FileImport.Domain.Calculations.StemProjectLineSeparation;
using TEMImage.Features.FileImport.Domain.Entities;
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Features.FileImport.Domain.UseCases.Interfaces;
using TEMImage.Lang;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Processing;
using TEMImage.Shared.Types;
using STBReaderNET.STB;

namespace TEMImage.Features.FileImport.Domain.UseCases.Implementations;

/// <summary>
/// The entry points differ in who owns the transaction. ImportProjectAsync opens its own only when
/// none is passed in, ImportProjectsAsync shares one across all its projects, and
/// ImportIntoProjectAsync always opens its own. ImportSingleStbFile, ImportStb and
/// ImportSTEMDataFile open none.
/// </summary>
public class ImportStbUseCase : IImportStbUseCase
{
    /// <summary>
    /// The constructor sets every collaborator once, and no field holds per-import state. Each
    /// import works only on its locals, its arguments and what the repository stores, so the
    /// methods hand results to each other through return values and the repository.
    /// </summary>
    private readonly IFileAndRawDataRepository _dataRepository;
    private readonly IFileSearchService _fileSearchService;
    private readonly IImportLineFileUseCase _importLineFileUseCase;
    private readonly IPermissionService _permissionService;
    private readonly ILagCorrectionUseCase _lagCorrectionUseCase;
    private readonly ILogger<ImportStbUseCase> _logger;
    private readonly IFilteringService _filteringService;
    private readonly IStackingService _stackingService;
    private readonly IFileValidationUseCase _fileValidationUseCase;
    private readonly ICalculateProfileCoordinatesUseCase _calculateProfileCoordinatesUseCase;
    private readonly IRecalculateStationProfileCoordinatesUseCase _recalculateStationProfileCoordinates;
    private readonly IReadStationFileUseCase _readStationFileUseCase;
    private readonly IImportMessages _messages;
    private readonly IProcessingSettingsProvider _processingSettings;

    /// <summary>
    /// Average high-moment Tx current (A) below which a merged TEM2Go file is reported
    /// as having a low high-moment current.
    /// </summary>
    private const double LowHighMomentCurrentThreshold = 0.3;

    public ImportStbUseCase(
        ILogger<ImportStbUseCase> logger,
        IFileAndRawDataRepository dataRepository,
        IFileSearchService fileSearchService,
        IImportLineFileUseCase importLineFileUseCase,
        ILagCorrectionUseCase lagCorrectionUseCase,
        IFilteringService filteringService,
        IStackingService stackingService,
        IFileValidationUseCase fileValidationUseCase,
        ICalculateProfileCoordinatesUseCase calculateProfileCoordinatesUseCase,
        IRecalculateStationProfileCoordinatesUseCase recalculateStationProfileCoordinates,
        IReadStationFileUseCase readStationFileUseCase,
        IPermissionService permissionService,
        IImportMessages messages,
        IProcessingSettingsProvider processingSettings)
    {
        _dataRepository = dataRepository;
        _fileSearchService = fileSearchService;
        _importLineFileUseCase = importLineFileUseCase;
        _lagCorrectionUseCase = lagCorrectionUseCase;
        _filteringService = filteringService;
        _stackingService = stackingService;
        _calculateProfileCoordinatesUseCase = calculateProfileCoordinatesUseCase;
        _recalculateStationProfileCoordinates = recalculateStationProfileCoordinates;
        _fileValidationUseCase = fileValidationUseCase;
        _readStationFileUseCase = readStationFileUseCase;
        _permissionService = permissionService;
        _messages = messages;
        _processingSettings = processingSettings;
        _logger = logger;
    }

    /// <summary>
    /// Freezes the processing settings, built from the application settings and the given
    /// distance threshold, into the project, so later processing uses the setup the data
    /// was imported with.
    /// </summary>
    private async Task SaveProcessingSnapshotAsync(
        long projectId, double? distanceThreshold, CancellationToken cancellationToken)
    {
        // The snapshot is built from the current application settings plus the given threshold,
        // not from anything read out of the files. It is stored as serialized JSON through
        // SetProcessingSettingsJson.
        var settings = _processingSettings.BuildFromApplicationSettings(distanceThreshold);
        await _dataRepository.SetProcessingSettingsJson(
            projectId, ProcessingSettingsSerializer.Serialize(settings), cancellationToken);
    }

    // Returns a localized error message if the instrument type is not licensed for import, otherwise null.
    private string? GetInstrumentLicenseError(InstrumentType instrumentType)
    {
        // An instrument type that names no license permission cannot be imported at all, so it
        // gets the unsupported-data message rather than a license message. Only types that name a
        // permission are then checked against _permissionService.
        if (instrumentType.GetRequiredLicensePermission() == null)
        {
            return Resources.Import_UnsupportedData;
        }

        if (!_permissionService.IsInstrumentLicensed(instrumentType))
        {
            return string.Format(Resources.License_UnsupportedInstrument, instrumentType);
        }

        return null;
    }

    // Classifies the instrument type declared by the STB file against the license.
    // An instrument type that is not known is refused as unsupported data.
    private string? GetSourceInstrumentLicenseError(STBFile stb)
    {
        // The type comes from the file's own header, not from the caller's choice. A file recorded
        // by an unlicensed instrument is therefore refused even when a licensed type was selected
        // for the import.
        var instrumentTypeText = stb.Header.InstrumentInfo.InstrumentType;
        // Parsing ignores case, so a header value written in lower case still maps to the matching
        // enum member. A value that maps to no member is logged and refused as unsupported data.
        if (!Enum.TryParse<InstrumentType>(instrumentTypeText, true, out var instrumentType))
        {
            _logger.LogWarning("STB file declared an unknown instrument type: {InstrumentType}", instrumentTypeText);
            return Resources.Import_UnsupportedData;
        }

        return GetInstrumentLicenseError(instrumentType);
    }


    /// <summary>
    /// Builds a new project from every STB file found under a folder. A single failing file makes
    /// the whole project import fail, and when this method owns the transaction everything is
    /// rolled back. Warnings alone let the import finish and come back as the warning text of the
    /// result.
    /// </summary>
    public async Task<Error> ImportProjectAsync(
        string folderPath,
        string projectName,
        InstrumentType instrumentType,
        string lineFilePath,
        ILagCorrectionSettings lagCorrectionSettings,
        IImportSettings importSettings,
        double soundingDistance,
        IProgress<(double, string)>? progress = null,
        SeparationPlan? lineSeparation = null,
        ITransaction? transaction = null,
        CancellationToken cancellationToken = default)
    {
        // The license is checked before any transaction is opened, so a refused instrument type
        // leaves nothing to roll back.
        var licenseError = GetInstrumentLicenseError(instrumentType);
        if (licenseError != null)
        {
            return Error.Failure(licenseError);
        }

        // progresPercent is a fraction from 0 to 1. It is 0.05 after scanning, 0.06 after project
        // creation, 0.10 before the first file, 0.50 after all files, 0.55 after profile
        // coordinates and 0.75 after stacking. The final report jumps straight to 1.
        double progresPercent = 0;
        string errorText = string.Empty;
        string warningText = string.Empty;
        progress?.Report((progresPercent, Resources.Import_Progress_Scanning));

        var rawData = new List<RawData>();
        // isOwnTransaction decides every rollback, commit and dispose below. A transaction passed
        // in by the batch caller is left to that caller, which keeps several projects in one unit
        // of work.
        bool isOwnTransaction = false;

        if (transaction == null)
        {
            transaction = await _dataRepository.BeginTransactionAsync(cancellationToken);
            isOwnTransaction = true;
        }

        try
        {
            var warnings = new List<string>();

            // Search and validate STB files
            var stbResult = await SearchAndValidateStbFiles(folderPath, instrumentType, warnings, cancellationToken);
            {
                // The braces only scope stbErrorMsg. Warnings gathered before the failure, such as
                // files skipped for too few data stacks, are still returned with it.
                var stbErrorMsg = stbResult.Error();
                if (stbErrorMsg != null)
                {
                    if (isOwnTransaction)
                    {
                        await transaction.RollbackAsync(cancellationToken);
                    }

                    return Error.Failure(stbErrorMsg, null,
                        FormatWarnings(warnings));
                }
            }

            if (stbResult.IsWarning)
            {
                warnings.Add(stbResult.Message!);
            }

            IReadOnlyList<string> filesToImport = stbResult.Value ?? new List<string>();
            // Deduplication runs after validation and compares file contents by hash, so two
            // copies of one file under different names are imported once. If nothing is left, the
            // method returns before the project is created.
            filesToImport = await RemoveDuplicateFilesAsync(filesToImport, warnings, cancellationToken);
            if (filesToImport.Count == 0)
            {
                if (isOwnTransaction)
                {
                    await transaction.RollbackAsync(cancellationToken);
                }

                return Error.Failure(_messages.NoFilesImported, null,
                    FormatWarnings(warnings));
            }

            progresPercent += 0.05;
            progress?.Report((progresPercent, Resources.Import_Progress_ProjectCreation));

            // Compute bar width from sounding distance
            double barWidth = TEMImage.Shared.Calculations.BarWidth.ComputeBarWidth(instrumentType, soundingDistance);

            // Create project
            var projectId = await _dataRepository.CreateProject(projectName, cancellationToken);

            progresPercent += 0.01;
            progress?.Report((progresPercent, Resources.Import_Progress_LineFile));

            // Handle line file
            var linesResult = await HandleLineFileValidationAndSave(
                instrumentType, lineFilePath, filesToImport, projectId);

            {
                // Only a failure returned as a Result arrives here. Line file problems raised as
                // exceptions inside the helper skip this check and go to the catch block below,
                // which rolls back and rethrows.
                var errorMsg = linesResult.Error();
                if (errorMsg != null)
                {
                    if (isOwnTransaction)
                    {
                        await transaction.RollbackAsync(cancellationToken);
                    }

                    return Error.Failure(errorMsg);
                }
            }

            var lines = linesResult.ToValue();

            // Import STB files
            string? protocolHash = null;
            var stbIds = new List<long>();
            progresPercent += 0.04;
            int fileIdx = 0;
            int fileCount = filesToImport.Count;
            // Files share 0.4 of the bar equally. With 4 files each adds 0.1, so the first is
            // reported at 0.10, the last at 0.40, and the bar stands at 0.50 after the loop. An
            // empty list has already returned above, and the guard keeps the division defined
            // anyway.
            double filePercentage = fileCount > 0 ? 0.4 / fileCount : 0;

            var errors = new List<string>();
            var transmitterOnlyHeaderFiles = new List<string>();
            var lowCurrentFiles = new List<(string File, double AverageCurrent)>();
            int sucesses = 0;

            foreach (var stbFile in filesToImport)
            {
                var fileName = Path.GetFileName(stbFile);
                progress?.Report((progresPercent,
                    string.Format(Resources.Import_Progress_StbFile, fileIdx + 1, fileCount, fileName)));
                progresPercent += filePercentage;

                Result<StbImportOutcome> result;
                // sTEM files carry a station file and create or widen their own line, so they use
                // a separate reader. Other files are assigned to line windows from the line file.
                // The empty coverage list means no record is treated as already imported data in a
                // new project.
                if (instrumentType.Is_sTEM())
                {
                    result = await ImportSTEMDataFile(stbFile, projectId, lines, instrumentType,
                        lagCorrectionSettings, importSettings, barWidth, protocolHash, lineSeparation, cancellationToken);
                }
                else
                {
                    result = await ImportStb(stbFile, projectId, instrumentType, lines,
                        lagCorrectionSettings, importSettings,barWidth, protocolHash, [], cancellationToken);
                } 
                if (result.IsSuccess)
                {
                    try
                    {
                        // Records are only gathered here. Nothing is stored until every file has
                        // been read and the error check after the loop has passed.
                        rawData.AddRange(result.Value!.RawData);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception($"Failed to add raw data for stb file {stbFile} into list", ex);
                    }
                    // Each success stores its protocol hash, so the next file is checked against
                    // it. The first file runs with null and therefore records the protocol for the
                    // project.
                    protocolHash = result.Value!.ProtocolHash;
                    stbIds.Add(result.Value!.StbId);
                    // A file that imported can still have dropped records or records placed at the
                    // station position. These counts become warnings, never errors.
                    AddGpsDropoutWarning(warnings, result.Value, stbFile);
                    if (result.Value.HasTransmitterOnlyHeader)
                    {
                        transmitterOnlyHeaderFiles.Add(fileName);
                    }

                    if (result.Value.LowHighMomentCurrent is { } highMomentCurrent)
                    {
                        lowCurrentFiles.Add((fileName, highMomentCurrent));
                    }

                    sucesses++;
                }
                else if (result.IsWarning)
                {
                    // A warning result, such as a file in which no record has a valid GPS
                    // position, skips that file without failing the project.
                    warnings.Add(result.Message!);
                }
                else
                {
                    // A failure is collected here: a protocol mismatch, a file already in the
                    // project, or an unlicensed instrument in the header. After the loop, any
                    // collected failure fails the whole project.
                    errors.Add(result.Message!);
                }

                fileIdx++;
            }

            AddTransmitterOnlyHeaderWarning(warnings, transmitterOnlyHeaderFiles);
            AddLowHighMomentCurrentWarning(warnings, lowCurrentFiles);

            // The positions of all gathered records are checked for a survey that crosses UTM
            // zones. The warning names the zone actually assigned: the project's stored EPSG when
            // it is one of the spanned zones, otherwise the best fit. Its scale error in parts per
            // million is rounded to a whole number.
            var zoneSpan = UtmZoneSpanAnalysis.Analyze(rawData.Select(r => (r.GpsLatitude, r.GpsLongitude)));
            if (zoneSpan.SpansMultipleZones)
            {
                var projectEpsg = await _dataRepository.GetProjectEPSGAsync(projectId, cancellationToken)
                                  ?? zoneSpan.BestFit.Epsg;
                var assigned = zoneSpan.Zones.FirstOrDefault(z => z.Epsg == projectEpsg)
                               ?? zoneSpan.BestFit;
                warnings.Add(string.Format(CultureInfo.CurrentCulture,
                    Resources.Import_SpansMultipleUtmZones,
                    zoneSpan.SpannedZonesText, assigned.ZoneName, Math.Round(assigned.ScaleErrorPpm)));
            }

            // Warnings alone do not stop the import. With 3 successes, 0 errors and 1 warning,
            // errorText stays empty, only warningText is built, and the records go on to be
            // stored. With 3 successes and 1 error, the import rolls back and returns the joined
            // error list.
            if (sucesses == 0 || warnings.Count != 0 || errors.Count != 0)
            {
                // Having no successful file takes precedence over collected errors for the
                // headline, and the error list is still appended below. For example, 0 successes
                // and 2 errors give the no-files message followed by the error summary.
                if (sucesses == 0)
                {
                    errorText = _messages.NoFilesImported;
                    if (isOwnTransaction)
                    {
                        await transaction.RollbackAsync(cancellationToken);
                    }
                }
                else if (errors.Count > 0)
                {
                    errorText = _messages.ErrorsOccurred;
                    if (isOwnTransaction)
                    {
                        await transaction.RollbackAsync(cancellationToken);
                    }
                }

                if (warnings.Count > 0)
                {
                    warningText = _messages.WarningsOccurred;
                }

                if (errors.Count > 0)
                {
                    errorText += "\n" + Resources.Import_SummaryErrors + "\n";
                    // Identical messages from different files are listed once, in the order they
                    // were first seen.
                    errorText += string.Join('\n', errors.Distinct()) + "\n";
                }

                if (warnings.Count > 0)
                {
                    warningText += "\n" + Resources.Import_SummaryWarnings + "\n";
                    warningText += string.Join('\n', warnings.Distinct()) + "\n";
                }

                // errorText is filled in both rollback cases above, so this return covers them.
                // When the transaction is borrowed, returning the failure leaves ending the
                // transaction to the caller.
                if (!string.IsNullOrEmpty(errorText))
                {
                    // A failure report resets the bar to 0 and carries the error text.
                    progress?.Report((0, "Failed to import project: " + errorText));
                    return Error.Failure(errorText, null, warningText);
                }
            }

            progress?.Report((progresPercent, Resources.Import_Progress_ProfileCoordinate));
            progresPercent += 0.05;

            // Profile coordinates are computed over the records of all files together, before
            // insertion, so they are stored with the rows. No seeds are passed.
            await _calculateProfileCoordinatesUseCase.CalculateProfileCoordinates(projectId, rawData,
                ct: cancellationToken);

            progress?.Report((progresPercent, Resources.Import_Progress_Saving));
            await _dataRepository.InsertRawData(rawData, cancellationToken);

            // Stacking per STB file
            int stackCount = stbIds.Count;
            // Stacking is given only an STB id and the sounding distance, not the records, so it
            // runs after InsertRawData has stored them. Each file adds 0.2 divided by the file
            // count, for example 0.05 each for 4 files.
            double stackPercentage = stackCount > 0 ? 0.2 / stackCount : 0;
            int stackId = 0;
            foreach (var stbId in stbIds)
            {
                progress?.Report((progresPercent,
                    string.Format(Resources.Import_Progress_Stacking, stackId + 1, stbIds.Count)));
                progresPercent += stackPercentage;
                await _stackingService.StackFilteredRawData(stbId, soundingDistance, cancellationToken);
                stackId++;
            }

            if (instrumentType.Is_sTEM())
            {
                // For sTEM projects, station profile coordinates are recalculated over the whole
                // project once every file has been stacked.
                await _recalculateStationProfileCoordinates.RecalculateAsync(projectId, cancellationToken);
            }

            // Filter and save protocol
            progress?.Report((progresPercent, Resources.Import_Progress_Filtering));
            try
            {
                // Station filtering covers the whole project. A failure is wrapped with the
                // project id and then reaches the outer catch, which rolls back an owned
                // transaction.
                await _filteringService.FilterProjectStationsAsync(projectId, cancellationToken);
            }
            catch (Exception inner)
            {
                throw new Exception($"Failed to filter station for project: {projectId}", inner);
            }

            await _dataRepository.RebuildImportedLineMembershipsAsync(projectId, cancellationToken);

            // Freeze the processing setup the files were read under, so the processed data
            // always corresponds to the saved setup.
            await SaveProcessingSnapshotAsync(projectId, soundingDistance, cancellationToken);

            // Lines that received no records are deleted. The count is only logged and is not
            // reported to the caller.
            var removedLinesWithoutData = await _dataRepository.DeleteLinesWithoutDataAsync(projectId, cancellationToken);
            if (removedLinesWithoutData > 0)
            {
                _logger.LogInformation(
                    "Removed {LineCount} lines without data from project {ProjectId}",
                    removedLinesWithoutData, projectId);
            }

            // Only an owned transaction is committed here. A borrowed one is committed by the
            // batch caller after all its projects.
            if (isOwnTransaction)
            {
                await transaction.CommitAsync(cancellationToken);
            }
        }
        catch (Exception)
        {
            // Any exception, including cancellation, rolls back an owned transaction and is
            // rethrown unchanged, so callers see the original exception. The finally block then
            // disposes the transaction.
            if (isOwnTransaction)
            {
                await transaction.RollbackAsync(cancellationToken);
            }

            throw;
        }
        finally
        {
            if (isOwnTransaction)
            {
                await transaction.DisposeAsync();
            }
        }

        progress?.Report((1, Resources.Import_Progress_Success));
        // Reached only after a successful import. warningText is empty when nothing was gathered;
        // otherwise it holds the summary built above.
        return Error.Warning(warningText);
    }

    /// <summary>
    /// Runs the same pipeline as the folder overload for an explicit list of files, and
    /// ImportProjectsAsync calls it for each project. It makes no initial scanning report, adds no
    /// UTM zone-span warning, and skips the line file step entirely when the path is empty.
    /// </summary>
    public async Task<Error> ImportProjectAsync(
        List<string> paths,
        string projectName,
        InstrumentType instrumentType,
        string lineFilePath,
        ILagCorrectionSettings lagCorrectionSettings,
        IImportSettings importSettings,
        double soundingDistance,
        IProgress<(double, string)>? progress = null,
        SeparationPlan? lineSeparation = null,
        ITransaction? transaction = null,
        CancellationToken cancellationToken = default)
    {
        var licenseError = GetInstrumentLicenseError(instrumentType);
        if (licenseError != null)
        {
            return Error.Failure(licenseError);
        }

        double progresPercent = 0;
        string errorText = string.Empty;
        string warningText = string.Empty;

        var rawData = new List<RawData>();
        bool isOwnTransaction = false;

        if (transaction == null)
        {
            transaction = await _dataRepository.BeginTransactionAsync(cancellationToken);
            isOwnTransaction = true;
        }

        try
        {
            var warnings = new List<string>();
            // The list goes straight to selection and validation; no folder search takes place.
            var stbResult = await SearchAndValidateStbFiles(paths, instrumentType, warnings, cancellationToken);
            {
                var stbErrorMsg = stbResult.Error();
                if (stbErrorMsg != null)
                {
                    if (isOwnTransaction)
                    {
                        await transaction.RollbackAsync(cancellationToken);
                    }

                    return Error.Failure(stbErrorMsg, null,
                        FormatWarnings(warnings));
                }
            }

            if (stbResult.IsWarning)
            {
                warnings.Add(stbResult.Message!);
            }

            IReadOnlyList<string> filesToImport = stbResult.Value ?? new List<string>();
            filesToImport = await RemoveDuplicateFilesAsync(filesToImport, warnings, cancellationToken);
            if (filesToImport.Count == 0)
            {
                if (isOwnTransaction)
                {
                    await transaction.RollbackAsync(cancellationToken);
                }

                return Error.Failure(_messages.NoFilesImported, null,
                    FormatWarnings(warnings));
            }

            progresPercent += 0.05;
            progress?.Report((progresPercent, Resources.Import_Progress_ProjectCreation));

            double barWidth = TEMImage.Shared.Calculations.BarWidth.ComputeBarWidth(instrumentType, soundingDistance);

            var projectId = await _dataRepository.CreateProject(projectName, cancellationToken);

            progresPercent += 0.01;
            List<Line> lines = new List<Line>();

            // With an empty path, lines stays empty, so every non-sTEM record keeps the InsideNew
            // fate and gets no line id.
            if (!string.IsNullOrEmpty(lineFilePath))
            {
                var linesResult = await HandleLineFileValidationAndSave(
                    instrumentType, lineFilePath, filesToImport, projectId);

                {
                    var errorMsg = linesResult.Error();
                    if (errorMsg != null)
                    {
                        if (isOwnTransaction)
                        {
                            await transaction.RollbackAsync(cancellationToken);
                        }

                        return Error.Failure(errorMsg);
                    }
                }

                lines = linesResult.ToValue();
            }

            string? protocolHash = null;
            var stbIds = new List<long>();
            progresPercent += 0.04;
            int fileIdx = 0;
            int fileCount = filesToImport.Count;
            double filePercentage = fileCount > 0 ? 0.4 / fileCount : 0;

            var errors = new List<string>();
            var transmitterOnlyHeaderFiles = new List<string>();
            var lowCurrentFiles = new List<(string File, double AverageCurrent)>();
            int sucesses = 0;
            foreach (var stbFile in filesToImport)
            {
                var fileName = Path.GetFileName(stbFile);
                progress?.Report((progresPercent,
                    string.Format(Resources.Import_Progress_StbFile, fileIdx + 1, fileCount, fileName)));
                progresPercent += filePercentage;

                Result<StbImportOutcome> result;
                if (instrumentType.Is_sTEM())
                {
                    result = await ImportSTEMDataFile(stbFile, projectId, lines, instrumentType,
                        lagCorrectionSettings, importSettings, barWidth, protocolHash, lineSeparation, cancellationToken);
                }
                else
                {
                    result = await ImportStb(stbFile, projectId, instrumentType, lines,
                    lagCorrectionSettings, importSettings,barWidth, protocolHash, [], cancellationToken);

                }
                
                if (result.IsSuccess)
                {
                    try
                    {
                        rawData.AddRange(result.Value!.RawData);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception($"Failed to add raw data for stb file {stbFile} into list", ex);
                    }
                    protocolHash = result.Value!.ProtocolHash;
                    stbIds.Add(result.Value!.StbId);
                    AddGpsDropoutWarning(warnings, result.Value, stbFile);
                    if (result.Value.HasTransmitterOnlyHeader)
                    {
                        transmitterOnlyHeaderFiles.Add(fileName);
                    }

                    if (result.Value.LowHighMomentCurrent is { } highMomentCurrent)
                    {
                        lowCurrentFiles.Add((fileName, highMomentCurrent));
                    }

                    sucesses++;
                }
                else if (result.IsWarning)
                {
                    warnings.Add(result.Message!);
                }
                else
                {
                    errors.Add(result.Message!);
                }

                fileIdx++;
            }

            AddTransmitterOnlyHeaderWarning(warnings, transmitterOnlyHeaderFiles);
            AddLowHighMomentCurrentWarning(warnings, lowCurrentFiles);

            // The error and warning rules match the folder overload. Inside a batch the
            // transaction is borrowed, so a failure returns without rolling back, and
            // ImportProjectsAsync then stops without committing.
            if (sucesses == 0 || warnings.Count != 0 || errors.Count != 0)
            {
                if (sucesses == 0)
                {
                    errorText = _messages.NoFilesImported;
                    if (isOwnTransaction)
                    {
                        await transaction.RollbackAsync(cancellationToken);
                    }
                }
                else if (errors.Count > 0)
                {
                    errorText = _messages.ErrorsOccurred;
                    if (isOwnTransaction)
                    {
                        await transaction.RollbackAsync(cancellationToken);
                    }
                }

                if (warnings.Count > 0)
                {
                    warningText = _messages.WarningsOccurred;
                }

                if (errors.Count > 0)
                {
                    errorText += "\n" + Resources.Import_SummaryErrors + "\n";
                    errorText += string.Join('\n', errors.Distinct()) + "\n";
                }

                if (warnings.Count > 0)
                {
                    warningText += "\n" + Resources.Import_SummaryWarnings + "\n";
                    warningText += string.Join('\n', warnings.Distinct()) + "\n";
                }

                if (!string.IsNullOrEmpty(errorText))
                {
                    progress?.Report((0, "Failed to import project: " + errorText));
                    return Error.Failure(errorText, null, warningText);
                }
            }

            progress?.Report((progresPercent, Resources.Import_Progress_ProfileCoordinate));
            progresPercent += 0.05;

            // All files of this project receive profile coordinates in one call before any record
            // is inserted.
            await _calculateProfileCoordinatesUseCase.CalculateProfileCoordinates(projectId, rawData,
                ct: cancellationToken);

            progress?.Report((progresPercent, Resources.Import_Progress_Saving));
            await _dataRepository.InsertRawData(rawData, cancellationToken);

            // Stacking per STB file
            int stackCount = stbIds.Count;
            double stackPercentage = stackCount > 0 ? 0.2 / stackCount : 0;
            int stackId = 0;
            foreach (var stbId in stbIds)
            {
                progress?.Report((progresPercent,
                    string.Format(Resources.Import_Progress_Stacking, stackId + 1, stbIds.Count)));
                progresPercent += stackPercentage;
                await _stackingService.StackFilteredRawData(stbId, soundingDistance, cancellationToken);
                stackId++;
            }

            if (instrumentType.Is_sTEM())
            {
                await _recalculateStationProfileCoordinates.RecalculateAsync(projectId, cancellationToken);
            }

            progress?.Report((progresPercent, Resources.Import_Progress_Filtering));
            try
            {
                await _filteringService.FilterProjectStationsAsync(projectId, cancellationToken);
            }
            catch (Exception inner)
            {
                throw new Exception($"Failed to filter station for project: {projectId}", inner);
            }

            await _dataRepository.RebuildImportedLineMembershipsAsync(projectId, cancellationToken);

            // Freeze the processing setup the files were read under, so the processed data
            // always corresponds to the saved setup.
            await SaveProcessingSnapshotAsync(projectId, soundingDistance, cancellationToken);

            var removedLinesWithoutData = await _dataRepository.DeleteLinesWithoutDataAsync(projectId, cancellationToken);
            if (removedLinesWithoutData > 0)
            {
                _logger.LogInformation(
                    "Removed {LineCount} lines without data from project {ProjectId}",
                    removedLinesWithoutData, projectId);
            }

            if (isOwnTransaction)
            {
                await transaction.CommitAsync(cancellationToken);
            }
        }
        catch (Exception)
        {
            if (isOwnTransaction)
            {
                await transaction.RollbackAsync(cancellationToken);
            }

            throw;
        }
        finally
        {
            if (isOwnTransaction)
            {
                await transaction.DisposeAsync();
            }
        }

        progress?.Report((1, Resources.Import_Progress_Success));
        return Error.Warning(warningText);
    }

    /// <summary>
    /// Merges the line file into the project's lines and returns the result. Problems with the line
    /// file are thrown rather than returned as a failure, so callers handle them in their exception
    /// paths.
    /// </summary>
    private async Task<Result<List<Line>>> HandleLineFileValidationAndSave(
        InstrumentType instrumentType,
        string lineFilePath,
        IReadOnlyList<string> stbFiles,
        long projectId)
    {
        // The project's lines are read first so the file can be reconciled against what is already
        // saved.
        var projectLines = await _dataRepository.GetLines(projectId);

        // Instruments without line files, or no line file given: the project's lines stand as they are.
        if (!instrumentType.UsesLineFiles() || string.IsNullOrEmpty(lineFilePath))
        {
            return projectLines;
        }

        // Read and validate the line file.
        var fileLines = _importLineFileUseCase.ValidateLineFile(lineFilePath);
        var fileLinesError = fileLines.Error();
        if (fileLinesError != null)
        {
            // A line file that fails validation aborts the import with an exception.
            // ImportProjectAsync rolls back and rethrows it, while ImportIntoProjectAsync turns it
            // into a failed result.
            throw new Exception($"Failed to read line file {lineFilePath}: {string.Join("; ", fileLinesError)}");
        }

        // Reconcile the file's lines with the project's: conflicts fail the import,
        // extended lines are updated and new lines are saved.
        var reconciliation = LineIntervalReconciliation.Reconcile(
            fileLines.Value ?? Array.Empty<Line>(), projectLines);
        if (reconciliation.Errors.Count > 0)
        {
            var errorMessage = string.Join("; ", reconciliation.Errors);
            throw new Exception($"Failed to read line file {lineFilePath}: {errorMessage}");
        }

        // Renumberings decided by the reconciliation are only logged; they are not part of any
        // returned summary.
        foreach (var renumbering in reconciliation.Renumberings)
        {
            _logger.LogInformation("Line file reconciliation: {Renumbering}", renumbering);
        }

        foreach (var extendedLine in reconciliation.ExtendedLines)
        {
            await _dataRepository.UpdateLineAsync(extendedLine, projectId);
        }

        if (reconciliation.NewLines.Count > 0)
        {
            await _importLineFileUseCase.SaveLinesToDatabase(reconciliation.NewLines, projectId);
        }

        // The lines are read again so the result reflects the saved and updated lines, including
        // whatever the repository assigned to new ones.
        return await _dataRepository.GetLines(projectId);
    }

    /// <summary>
    /// Finds STB files under a folder with the search service, then applies the same selection and
    /// validation as for an explicit list.
    /// </summary>
    private async Task<Result<List<string>>> SearchAndValidateStbFiles(
        string folderPath,
        InstrumentType instrumentType,
        ICollection<string> warnings,
        CancellationToken cancellationToken)
    {
        // Search for STB files
        var files = _fileSearchService.FindStbFiles(folderPath);
        return await SearchAndValidateStbFiles(files, instrumentType, warnings, cancellationToken);
    }

    /// <summary>
    /// Narrows a file list to importable files. For TEM2Go, only the files chosen by
    /// Tem2GoFileFilter are kept; then files that the validation use case finds without enough data
    /// are removed. Each removal becomes a warning, and an empty result becomes a failure. The work
    /// is synchronous, so the result is wrapped with Task.FromResult.
    /// </summary>
    private Task<Result<List<string>>> SearchAndValidateStbFiles(
        List<string> files,
        InstrumentType instrumentType,
        ICollection<string> warnings,
        CancellationToken cancellationToken)
    {
        var selection = instrumentType == InstrumentType.TEM2Go
            ? Tem2GoFileFilter.SelectMergedFiles(files)
            : null;
        var filesToImport = selection?.FilesToImport ?? files;
        var filteredFiles = _fileValidationUseCase.FilterFilesWithNoData(filesToImport.ToList(), cancellationToken);
        // The skipped files are found as the difference between the list before and after
        // filtering, compared ordinally. A path survives only if the filter returns it exactly as
        // given.
        var skippedStackFiles = filesToImport.Except(filteredFiles, StringComparer.Ordinal).ToList();

        if (selection is not null)
        {
            // The selection warnings come from the selection as adjusted by
            // WithoutReceiverFallbacks, using the original list and the skipped files, not from
            // the first selection alone.
            AddTem2GoSelectionWarnings(
                Tem2GoFileFilter.WithoutReceiverFallbacks(files, selection, skippedStackFiles),
                warnings);
        }

        if (skippedStackFiles.Count > 0)
        {
            warnings.Add(_messages.FilesWithTooFewDataStacksSkipped(
                string.Join(", ", skippedStackFiles.Select(Path.GetFileName))));
        }

        // The result is a failure only when nothing survives; partial removals are just warnings.
        if (filteredFiles.Count == 0)
        {
            return Task.FromResult(Result<List<string>>.Failure("No valid stb files found"));
        }

        return Task.FromResult(Result<List<string>>.Success(filteredFiles));
    }

    /// <summary>
    /// Used by ImportIntoProjectAsync. It applies only the TEM2Go merged-file selection and its
    /// warnings, without the no-data filtering that SearchAndValidateStbFiles adds. Other
    /// instruments get the list back unchanged.
    /// </summary>
    private IReadOnlyList<string> SelectFilesForImport(
        IReadOnlyList<string> files,
        InstrumentType instrumentType,
        ICollection<string> warnings)
    {
        if (instrumentType != InstrumentType.TEM2Go)
        {
            return files;
        }

        var selection = Tem2GoFileFilter.SelectMergedFiles(files);
        AddTem2GoSelectionWarnings(selection, warnings);
        return selection.FilesToImport;
    }

    /// <summary>
    /// Each per-file set of the selection yields one message per file, showing only the file name.
    /// All missing merged names are joined into a single message.
    /// </summary>
    private void AddTem2GoSelectionWarnings(
        Tem2GoFileSelection selection,
        ICollection<string> warnings)
    {
        foreach (var file in selection.TransmitterOnlyFiles)
        {
            warnings.Add(_messages.FileTxOnlySkipped(Path.GetFileName(file)));
        }

        foreach (var file in selection.ReceiverOnlyFiles)
        {
            warnings.Add(_messages.FileRxOnlySkipped(Path.GetFileName(file)));
        }

        foreach (var file in selection.ReceiverFallbackFiles)
        {
            warnings.Add(_messages.FileRxOnlyImported(Path.GetFileName(file)));
        }

        if (selection.MissingMergedBasenames.Count > 0)
        {
            warnings.Add(_messages.Tem2GoMergedFileMissing(string.Join(", ", selection.MissingMergedBasenames)));
        }
    }

    /// <summary>
    /// Keeps the first file of each content hash and drops later copies, keeping the input order.
    /// For example, a.stb, then b.stb with the same bytes, then c.stb give a.stb and c.stb, plus
    /// one warning naming b.stb. Only this batch is compared; copies of files already in the
    /// project are caught by FileHashExists in the per-file readers.
    /// </summary>
    private async Task<IReadOnlyList<string>> RemoveDuplicateFilesAsync(
        IReadOnlyList<string> files,
        ICollection<string> warnings,
        CancellationToken cancellationToken)
    {
        var uniqueFiles = new List<string>(files.Count);
        var duplicateFiles = new List<string>();
        // Hashes are compared ordinally, as exact strings.
        var seenHashes = new HashSet<string>(StringComparer.Ordinal);

        foreach (var file in files)
        {
            var hash = await _fileValidationUseCase.ComputeFileHash(file, cancellationToken);
            if (seenHashes.Add(hash))
            {
                uniqueFiles.Add(file);
            }
            else
            {
                duplicateFiles.Add(file);
            }
        }

        if (duplicateFiles.Count > 0)
        {
            _logger.LogWarning("Skipped {Count} duplicate STB files", duplicateFiles.Count);
            warnings.Add(_messages.DuplicateFilesSkipped(
                string.Join(", ", duplicateFiles.Select(Path.GetFileName))));
        }

        return uniqueFiles;
    }

    /// <summary>
    /// Builds the same headline-plus-list text that the end of ImportProjectAsync builds, for early
    /// failures that return before that summary exists. Repeated warnings appear once, and the
    /// result is an empty string when there are none.
    /// </summary>
    private string FormatWarnings(IEnumerable<string> warnings)
    {
        var distinctWarnings = warnings.Distinct().ToList();
        if (distinctWarnings.Count > 0)
        {
            return _messages.WarningsOccurred + "\n" + Resources.Import_SummaryWarnings + "\n" +
                   string.Join('\n', distinctWarnings) + "\n";
        }

        return string.Empty;
    }

    /// <summary>
    /// Imports several projects inside one transaction and commits only when every project
    /// succeeded. The first failing project stops the batch, and its error is returned with that
    /// project's warnings. Warnings from successful projects are deduplicated and joined with
    /// newlines.
    /// </summary>
    public async Task<Error> ImportProjectsAsync(IReadOnlyList<ProjectImportInfo> projectImportInfos,
        string lineFilePath, ILagCorrectionSettings lagCorrectionSettings, IImportSettings importSettings, double distanceThreshold,
        IProgress<(double, string)>? progress = null, SeparationPlan? lineSeparation = null, CancellationToken cancellationToken = default)
    {
        var transaction = await _dataRepository.BeginTransactionAsync(cancellationToken);
        try
        {
            var totalProjects = projectImportInfos.Count;
            var currentProject = 0;
            var warnings = new List<string>();

            foreach (var projectImportInfo in projectImportInfos)
            {
                // Each project's 0-to-1 progress is mapped into its share of the overall bar and
                // prefixed with the project name.
                var currentProgress = new Progress<(double percent, string Messages)>();
                // The index is copied into a per-iteration local because the handler can run after
                // currentProject has moved on. Progress<T> raises ProgressChanged through the
                // captured synchronization context or the thread pool, not inline with Report.
                var project = currentProject;
                currentProgress.ProgressChanged += (_, args) =>
                {
                    // For example, with 4 projects a report of 0.5 from the third project (index
                    // 2) gives (2 + 0.5) / 4 = 0.625.
                    var percent = (project * 1.0 + args.percent) / totalProjects;
                    var message = projectImportInfo.ProjectName + ": " + args.Messages;
                    progress?.Report((percent, message));
                };

                var projectResult = await ImportProjectAsync(projectImportInfo.FilePaths,
                    projectImportInfo.ProjectName, projectImportInfo.Instrument,
                    lineFilePath, lagCorrectionSettings, importSettings, distanceThreshold, currentProgress, lineSeparation, transaction, cancellationToken);

                if (projectResult.IsError)
                {
                    // This returns before the commit, so the finally block only disposes the
                    // transaction and CommitAsync is never called for any project of the batch.
                    return Error.Failure(
                        "Error importing " + projectImportInfo.ProjectName + ": " + projectResult.ErrorMessage,
                        null, projectResult.WarningMessage);
                }

                if (projectResult.HasWarnings)
                {
                    warnings.Add(projectResult.WarningMessage!);
                }

                currentProject++;
            }

            await transaction.CommitAsync(cancellationToken);
            // Error.None is reached only when no project produced warnings.
            if (warnings.Count > 0)
            {
                return Error.Warning(string.Join('\n', warnings.Distinct()));
            }
        }
        finally
        {
            if (transaction != null)
            {
                await transaction.DisposeAsync();
            }
        }

        return Error.None();
    }

    /// <summary>
    /// Adds files to an existing project in one owned transaction. Unlike a new-project import, a
    /// failing file is recorded in the summary and the remaining files continue. Each file is given
    /// profile coordinates, stored and stacked before the next one is read, so later files chain
    /// their coordinates on from earlier ones.
    /// </summary>
    public async Task<Result<ImportIntoProjectSummary>> ImportIntoProjectAsync(
        long projectId,
        IReadOnlyList<string> files,
        string? lineFilePath,
        InstrumentType instrumentType,
        ILagCorrectionSettings lagCorrectionSettings,
        IImportSettings importSettings,
        double soundingDistance,
        SeparationPlan? lineSeparation = null,
        IProgress<(double, string)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var licenseError = GetInstrumentLicenseError(instrumentType);
        if (licenseError != null)
        {
            return Result<ImportIntoProjectSummary>.Failure(licenseError);
        }

        // Only projects whose active line set is line-based accept imported files.
        var activeLineKind = await _dataRepository.GetActiveLineConfigKindAsync(projectId, cancellationToken);
        // A project with no active line set (null) is accepted too; only a set of another kind
        // refuses the import.
        if (activeLineKind is { } kind and not LineConfigKind.LineBased)
        {
            return Result<ImportIntoProjectSummary>.Failure(Resources.Import_ActiveLineSetNotImported);
        }

        // The project's stored protocol hash, if any, becomes the expected hash. Without one, the
        // first imported file records the protocol, and its hash is adopted further down.
        var protocolHash = await _dataRepository.GetProtocolHash(projectId, cancellationToken);
        var barWidth = TEMImage.Shared.Calculations.BarWidth.ComputeBarWidth(instrumentType, soundingDistance);
        var transaction = await _dataRepository.BeginTransactionAsync(cancellationToken);
        try
        {
            var warnings = new List<string>();
            // File selection and deduplication write nothing. An empty selection therefore commits
            // an empty transaction and returns a zero summary together with the selection
            // warnings.
            var filesToImport = SelectFilesForImport(files, instrumentType, warnings);
            filesToImport = await RemoveDuplicateFilesAsync(filesToImport, warnings, cancellationToken);
            if (filesToImport.Count == 0)
            {
                await transaction.CommitAsync(cancellationToken);
                return new ImportIntoProjectSummary(0, 0, 0, Array.Empty<string>(),
                    Array.Empty<StationRenumbering>(), warnings);
            }

            // Captured before this import's own lines are resolved below: skipping and
            // unassigned classification apply to data that was already in the project.
            var preImportCoverage = await _dataRepository.GetImportedTimeRangesAsync(projectId, cancellationToken);

            // Resolved once; sTEM files add their lines to this list as they are imported.
            var linesResult = await HandleLineFileValidationAndSave(
                instrumentType, lineFilePath ?? string.Empty, filesToImport, projectId);
            // There is no error check here. Line file problems come out of
            // HandleLineFileValidationAndSave as exceptions and end up in the general catch below
            // as a failed result.
            var lines = linesResult.ToValue();

            // Top up the global profile chain from the end of the pre-existing data, so
            // files appended after a gap keep increasing instead of restarting at zero.
            // Only a project without survey lines has a single global chain to top up; a
            // project with lines restarts each line at zero, so there is no global chain.
            var seeds = await _dataRepository.GetProfileCoordinateSeedsAsync(projectId,
                ResumesGlobalChainAtHighestCoordinate(instrumentType, lines), cancellationToken);

            // These counters feed the returned summary. importedWithoutLine and skippedCovered sum
            // the per-file record counts, and fileErrors holds one "name: message" entry per
            // failed file.
            var importedFiles = 0;
            var importedWithoutLine = 0;
            var skippedCovered = 0;
            var fileErrors = new List<string>();
            var renumberings = new List<StationRenumbering>();
            var transmitterOnlyHeaderFiles = new List<string>();
            var lowCurrentFiles = new List<(string File, double AverageCurrent)>();
            var fileIndex = 0;

            foreach (var path in filesToImport)
            {
                // Cancellation is checked between files. A file already being read stops only
                // where its own calls honour the token.
                cancellationToken.ThrowIfCancellationRequested();
                // Progress runs from 0 in equal steps and is reported before each file: with 4
                // files the reports are 0, 0.25, 0.5 and 0.75. The Count == 0 branch cannot occur
                // here, because an empty list returned earlier.
                progress?.Report((filesToImport.Count == 0 ? 1 : (double)fileIndex / filesToImport.Count,
                    string.Format(Resources.Import_Progress_StbFile, fileIndex + 1, filesToImport.Count, Path.GetFileName(path))));
                fileIndex++;

                Result<StbImportOutcome> result;
                if (instrumentType.Is_sTEM())
                {
                    result = await ImportSTEMDataFile(path, projectId, lines, instrumentType,
                        lagCorrectionSettings, importSettings, barWidth,
                        protocolHash, lineSeparation, cancellationToken);
                }
                else
                {
                    // The coverage list stays fixed for the whole loop, so two overlapping files
                    // in the same call are not skipped against each other.
                    result = await ImportStb(path, projectId, instrumentType, lines,
                        lagCorrectionSettings, importSettings,
                        barWidth, protocolHash, preImportCoverage, cancellationToken);
                }

                // A warning result, such as a fully covered file or one without any valid GPS
                // position, skips the file and keeps its message for the summary.
                if (result.IsWarning)
                {
                    warnings.Add(result.Message!);
                    continue;
                }

                if (result.IsFailure)
                {
                    // Failures are kept per file name and do not stop the remaining files; the
                    // transaction still commits the files that succeeded.
                    fileErrors.Add(Path.GetFileName(path) + ": " + result.AsMessage());
                    continue;
                }

                var outcome = result.Value!;
                importedWithoutLine += outcome.RecordsImportedWithoutLine;
                skippedCovered += outcome.RecordsInExistingCoverage;
                if (outcome.Renumbering is { } renumbering)
                {
                    renumberings.Add(renumbering);
                }

                if (outcome.StationFileWarnings is { } stationFileWarnings)
                {
                    warnings.AddRange(stationFileWarnings);
                }

                AddGpsDropoutWarning(warnings, outcome, path);
                if (outcome.HasTransmitterOnlyHeader)
                {
                    transmitterOnlyHeaderFiles.Add(Path.GetFileName(path));
                }

                if (outcome.LowHighMomentCurrent is { } highMomentCurrent)
                {
                    lowCurrentFiles.Add((Path.GetFileName(path), highMomentCurrent));
                }

                // Coordinates are computed from the current seeds, so this file continues from the
                // project's existing data or from the previous file in this call.
                await _calculateProfileCoordinatesUseCase.CalculateProfileCoordinates(
                    projectId, outcome.RawData, seeds, cancellationToken);
                // Later files chain on from the last records of this one.
                seeds = AdvanceProfileSeeds(seeds, outcome.RawData);

                await _dataRepository.InsertRawData(outcome.RawData, cancellationToken);
                // Each file is stored and stacked before the next is read. A failure result from a
                // later file therefore leaves earlier files stored, although an exception still
                // rolls all of them back.
                await _stackingService.StackFilteredRawData(outcome.StbId, soundingDistance, cancellationToken);

                // Only the first successful file's hash is adopted; every later file is already
                // checked against it.
                protocolHash ??= outcome.ProtocolHash;
                importedFiles++;
            }

            AddTransmitterOnlyHeaderWarning(warnings, transmitterOnlyHeaderFiles);
            AddLowHighMomentCurrentWarning(warnings, lowCurrentFiles);

            // Project-wide steps run only when at least one file was imported. Deleting empty
            // lines runs in every case, because the line file may have added lines.
            if (importedFiles > 0)
            {
                if (instrumentType.Is_sTEM())
                {
                    await _recalculateStationProfileCoordinates.RecalculateAsync(projectId, cancellationToken);
                }

                await _filteringService.FilterProjectStationsAsync(projectId, cancellationToken);
                await _dataRepository.RebuildImportedLineMembershipsAsync(projectId, cancellationToken);
                // The freshly imported files were processed under the setup they were read
                // with; correct any drift of the global settings so the saved snapshot again
                // matches the processed data.
                await SaveProcessingSnapshotAsync(projectId, soundingDistance, cancellationToken);
            }

            var removedLinesWithoutData = await _dataRepository.DeleteLinesWithoutDataAsync(projectId, cancellationToken);
            if (removedLinesWithoutData > 0)
            {
                _logger.LogInformation(
                    "Removed {LineCount} lines without data from project {ProjectId}",
                    removedLinesWithoutData, projectId);
            }

            await transaction.CommitAsync(cancellationToken);
            return new ImportIntoProjectSummary(
                importedFiles, importedWithoutLine, skippedCovered, fileErrors, renumberings, warnings);
        }
        catch (OperationCanceledException)
        {
            // Retract the whole import and let the caller show it as cancelled.
            await transaction.RollbackAsync(CancellationToken.None);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to import files into project {ProjectId}", projectId);
            // The rollback gets CancellationToken.None so that a cancelled token cannot stop it.
            // The exception message becomes the failure text of the summary result.
            await transaction.RollbackAsync(CancellationToken.None);
            return Result<ImportIntoProjectSummary>.Failure(ex.Message);
        }
    }

    /// <summary>
    /// Whether the top-up resumes the project's single global profile-coordinate chain:
    /// only a non-sTEM project without survey lines has one.
    /// </summary>
    internal static bool ResumesGlobalChainAtHighestCoordinate(
        InstrumentType instrumentType, IReadOnlyCollection<Line> projectLines)
        => !instrumentType.Is_sTEM() && projectLines.Count == 0;

    /// <summary>
    /// Advances the profile-coordinate seeds past the records of one processed file: the global
    /// seed to its last record, and each line's seed to its last record carrying that line id.
    /// </summary>
    private static ProfileCoordinateSeeds AdvanceProfileSeeds(
        ProfileCoordinateSeeds seeds, ICollection<RawData> processed)
    {
        // A file without records leaves the seeds unchanged instead of clearing them.
        if (processed.Count == 0)
        {
            return seeds;
        }

        var lastGlobal = seeds.LastGlobal;
        var lastPerLine = new Dictionary<long, RawData>(seeds.LastPerLine);
        foreach (var record in processed)
        {
            lastGlobal = record;
            if (record.LineId is { } lineId)
            {
                lastPerLine[lineId] = record;
            }
        }

        return new ProfileCoordinateSeeds(lastGlobal, lastPerLine);
    }

    /// <summary>
    /// Imports one file into an existing project and returns its STB row id. It opens no
    /// transaction, passes no pre-import coverage or profile seeds, does not recalculate sTEM
    /// station coordinates, and does not delete lines without data.
    /// </summary>
    public async Task<Result<long>> ImportSingleStbFile(string path, long projectId, List<Line> lines,
        InstrumentType instrumentType, ILagCorrectionSettings lagCorrectionSettings, IImportSettings importSettings, double distanceThreshold,
        SeparationPlan? lineSeparation = null, CancellationToken cancellationToken = default)
    {
        var licenseError = GetInstrumentLicenseError(instrumentType);
        if (licenseError != null)
        {
            return Result<long>.Failure(licenseError);
        }

        var protocolHash = await _dataRepository.GetProtocolHash(projectId, cancellationToken);
        var barWidth = TEMImage.Shared.Calculations.BarWidth.ComputeBarWidth(instrumentType, distanceThreshold);

        Result<StbImportOutcome> resultData;
        if (instrumentType.Is_sTEM())
        {
            resultData = await ImportSTEMDataFile(path, projectId, lines, instrumentType,
                lagCorrectionSettings, importSettings, barWidth, protocolHash, lineSeparation, cancellationToken);
        }
        else
        {
            resultData = await ImportStb(path, projectId, instrumentType, lines,
                lagCorrectionSettings, importSettings, barWidth, protocolHash, [], cancellationToken);
        }

        // Any message from the reader ends the import here. The returned string converts into a
        // failed result.
        var resultMessage = resultData.AsMessage();
        if (resultMessage != null)
        {
            _logger.LogError("Failed to import STB file {FilePath}: {Error}", path, resultMessage);
            return "Failed to import stb file: " + resultMessage;
        }

        var stbId = resultData.Value!.StbId;
        var data = resultData.Value.RawData;

        await _calculateProfileCoordinatesUseCase.CalculateProfileCoordinates(projectId, data,
            ct: cancellationToken);
        await _dataRepository.InsertRawData(data, cancellationToken);
        await _stackingService.StackFilteredRawData(stbId, distanceThreshold, cancellationToken);
        await _filteringService.FilterProjectStationsAsync(projectId, cancellationToken);
        await _dataRepository.RebuildImportedLineMembershipsAsync(projectId, cancellationToken);
        // The file was processed under the currently active setup, so freezing it matches
        // the imported data.
        await SaveProcessingSnapshotAsync(projectId, distanceThreshold, cancellationToken);

        return stbId;
    }

    /// <summary>
    /// Reads one non-sTEM STB file into unsaved raw data records and assigns each record a line
    /// from its GPS time. It returns a failure for a refused instrument, a file already in the
    /// project or a header mismatch. It returns a warning when no record has a valid GPS position
    /// or every record lies in existing coverage. The STB row is inserted only when records remain,
    /// and the caller stores the records.
    /// </summary>
    public async Task<Result<StbImportOutcome>> ImportStb(string path, long projectId, InstrumentType instrumentType,
        IReadOnlyList<Line> lines, ILagCorrectionSettings lagCorrectionSettings, IImportSettings importSettings, double barWidth,
        string? expectedProtocolHash = null, IReadOnlyList<ImportedTimeRange>? preImportCoverage = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Importing STB file {FilePath}", path);

        // The file is copied into memory once, so the same bytes serve both parsing and the stored
        // FileContents.
        var memoryStream = new MemoryStream();
        await using (var fs = File.OpenRead(path))
        {
            await fs.CopyToAsync(memoryStream, cancellationToken);
        }

        memoryStream.Seek(0, SeekOrigin.Begin);

        var stb = STBFile.Read(memoryStream);
        var licenseError = GetSourceInstrumentLicenseError(stb);
        if (licenseError != null)
        {
            return Result<StbImportOutcome>.Failure(licenseError);
        }

        // The hash is checked against this project only; copies within the batch were already
        // removed by RemoveDuplicateFilesAsync.
        var hash = await _fileValidationUseCase.ComputeFileHash(path, cancellationToken);
        if (await _dataRepository.FileHashExists(hash, projectId, cancellationToken))
        {
            _logger.LogInformation(
                "Skipping {FilePath}: already imported into project {ProjectId}",
                path, projectId);
            // A file already in the project is a failure, not a warning. In ImportProjectAsync it
            // fails the whole project; in ImportIntoProjectAsync it lands in the file errors.
            return Result<StbImportOutcome>.Failure(Resources.Import_FileAlreadyImported);
        }

        // The header is validated after the duplicate check, so a file already in the project
        // never records a protocol again.
        var headerResult = await ValidateAndProcessStbFileHeader(path, projectId, barWidth, expectedProtocolHash,
            cancellationToken, stb);
        var headerError = headerResult.Error();
        if (headerError != null)
        {
            return Result<StbImportOutcome>.Failure(headerError);
        }
        if (headerResult.IsWarning)
        {
            _logger.LogWarning("Header validation of {FilePath} returned a warning: {WarningMessage}", path, headerResult.Message);
            return Result<StbImportOutcome>.Warning(headerResult.Message!);
        }

        string protocolHash = headerResult.Value!;

        var stbFile = new StbFile
        {
            FileName = Path.GetFileName(path),
            Hash = hash,
            ProjectId = projectId,
            FileContents = memoryStream.ToArray(),
            RxHeight = stb.Header.RxTxSpecs.RxCoil_XYZPos.Z,
            TxHeight = stb.Header.RxTxSpecs.TxLoop_XYZPos.Z
        };

        var dataFactorPrimary = stb.Header.InstrumentInfo.LM_DataFactor;
        var dataFactorSecondary = stb.Header.InstrumentInfo.HM_DataFactor;
        // The effective Tx area is loop length times width times turns. For example, a 40 by 40
        // loop with 1 turn gives 1600.
        var txLoopArea = stb.Header.RxTxSpecs.TxLoop_XYLength[0] *
                  stb.Header.RxTxSpecs.TxLoop_XYLength[1] *
                  stb.Header.RxTxSpecs.TxLoop_NTurns;

        var rawData = new List<RawData>();
        var recordFates = new List<RecordFate>();
        var recordsWithoutGpsFix = 0;
        double highMomentCurrentSum = 0;
        var highMomentStacks = 0;
        // Each stack yields at most one record. recordFates grows in step with rawData, so index i
        // in one list matches index i in the other.
        foreach (var datastack in stb.Datastacks)
        {
            // The high-moment average counts every finite high-moment stack, including stacks
            // later skipped for lacking a valid GPS position, and uses magnitudes. For example,
            // currents 0.2 and -0.3 average to 0.25.
            if (datastack.HighMoment && float.IsFinite(datastack.TxCurrent))
            {
                highMomentCurrentSum += Math.Abs(datastack.TxCurrent);
                highMomentStacks++;
            }

            var gps = datastack.GPSStart;
            if (!GpsFix.IsValid(gps))
            {
                // Without a GPS fix there is nothing to place the stack, so it is left out
                // of the import.
                recordsWithoutGpsFix++;
                continue;
            }

            Gps? auxGps = null;
            // An auxiliary GPS is attached only when device 1 reports a lock; otherwise the record
            // has none.
            if (datastack.GPSDevice1.Lock)
            {
                auxGps = new Gps
                {
                    Time = datastack.GPSDevice1.Time,
                    Altitude = datastack.GPSDevice1.Altitude,
                    Latitude = datastack.GPSDevice1.Latitude,
                    Longitude = datastack.GPSDevice1.Longitude
                };
            }

            Line? line = null;
            var fate = RecordFate.InsideNew;
            // Without lines, every record keeps InsideNew and no line. With lines, the gate
            // chooses the fate and the line from the record's GPS time, the lines and the
            // pre-import coverage, which counts as empty when null.
            if (lines.Count > 0)
            {
                fate = LineWindowGate.Classify(gps.Time, lines, preImportCoverage ?? [], out line);
            }

            recordFates.Add(fate);
            // dBdt uses the high-moment data factor for high-moment stacks and the low-moment
            // factor otherwise. FilterReasons starts with one default entry per tapered gate.
            rawData.Add(new RawData
            {
                TransmitterMoment = datastack.HighMoment ? MomentType.HighMoment : MomentType.LowMoment,
                TransmitterOn = datastack.TxOn,
                ReceiverChannel = datastack.Channel == Datastack.ChannelID.A ? ChannelType.Channel0 : ChannelType.Channel1,
                TxCurrent = datastack.TxCurrent,
                Temperature = datastack.TxTemp[2],
                GpsTime = gps.Time,
                GpsLongitude = gps.Longitude,
                GpsLatitude = gps.Latitude,
                GpsAltitude = gps.Altitude,
                GpsSpeed = gps.Speed,
                AuxiliaryGps = auxGps,
                AuxiliaryDevice1Data = datastack.AuxDevice1Values,
                AuxiliaryDevice2Data = datastack.AuxDevice2Values,
                ProjectId = projectId,
                dBdt = CalibrateData(datastack.TaperedData,
                    datastack.HighMoment ? dataFactorSecondary : dataFactorPrimary,
                    datastack.TxCurrent, txLoopArea, importSettings.MinimumCurrentThreshold),
                Std = datastack.TaperedSTD.ToList(),
                LineId = line?.LineId,
                FilterReasons = new List<FilteringReason>(new FilteringReason[datastack.NTaperedGates])
            });
        }

        if (recordsWithoutGpsFix > 0)
        {
            _logger.LogWarning("Skipped {SkippedCount} of {RecordCount} records of {FilePath}: their GPS had no fix",
                recordsWithoutGpsFix, recordsWithoutGpsFix + rawData.Count, path);
            // The file becomes a warning only when every record lacked a valid position. Partial
            // dropouts go back in the outcome and are reported by AddGpsDropoutWarning.
            if (rawData.Count == 0)
            {
                return Result<StbImportOutcome>.Warning(
                    string.Format(Resources.Import_FileWithoutGpsFix, Path.GetFileName(path)));
            }
        }

        var projectEPSG = await _dataRepository.GetProjectEPSGAsync(projectId, cancellationToken);
        double medianLat = Statistics.Median(rawData.Select(m => m.GpsLatitude));
        double medianLong = Statistics.Median(rawData.Select(m => m.GpsLongitude));
        // Once the project has an EPSG, it is used. Otherwise the zone is derived from this file's
        // median position and saved, so later files reuse it. Medians are not pulled far by a few
        // stray positions.
        int epsg = projectEPSG ?? CoordinateTransform.EPSGZoneFromLatLng(medianLat, medianLong);

        Task insertEPSGTask;
        // The EPSG update starts here and is awaited only after lag correction and filtering, so
        // it runs alongside them; a failure of the update surfaces at the await.
        if (!projectEPSG.HasValue)
        {
            insertEPSGTask = _dataRepository.UpdateProjectWithEPSGAsync(projectId, epsg, cancellationToken);
        }
        else
        {
            insertEPSGTask = Task.CompletedTask;
        }

        // Lag correction and filtering change the records in place. The fate loop below relies on
        // them keeping the list's length and order.
        _lagCorrectionUseCase.CorrectAndCalculateUtmCoordinates(rawData, epsg, stb.Header.Aux, stb.Header.RxTxSpecs,
            stb.Header.Timing, instrumentType, lagCorrectionSettings);

        await _filteringService.FilterRawDataAsync(rawData, stb.Header.RxTxSpecs.LM_Tx_TargetCurrent, stb.Header.RxTxSpecs.HM_Tx_TargetCurrent, cancellationToken);

        await insertEPSGTask.WaitAsync(cancellationToken);

        var importedWithoutLine = 0;
        var skippedCovered = 0;
        var keptRawData = new List<RawData>(rawData.Count);
        // Fates are applied after filtering, so filtering sees every record of the file, including
        // the ones about to be skipped as covered.
        for (var i = 0; i < rawData.Count; i++)
        {
            switch (recordFates[i])
            {
                case RecordFate.InsideExisting:
                    // Already covered by imported data: skipped so nothing is duplicated.
                    skippedCovered++;
                    break;
                case RecordFate.Outside:
                    // No line window matched: keep the record without a line assignment.
                    importedWithoutLine++;
                    keptRawData.Add(rawData[i]);
                    break;
                default:
                    keptRawData.Add(rawData[i]);
                    break;
            }
        }

        if (importedWithoutLine > 0 || skippedCovered > 0)
        {
            _logger.LogDebug("Imported {UnassignedCount} records of {FilePath} without a line assignment and skipped {CoveredCount} already covered records",
                importedWithoutLine, path, skippedCovered);
        }

        // A file whose records are all covered returns before its STB row is inserted.
        if (keptRawData.Count == 0 && skippedCovered > 0)
        {
            _logger.LogInformation("Skipping {FilePath}: all {CoveredCount} records lie inside already imported data",
                path, skippedCovered);
            return Result<StbImportOutcome>.Warning(
                string.Format(Resources.Import_FileFullyCovered, Path.GetFileName(path)));
        }

        // The STB row is inserted only now, and its id is written into each kept record as FileId.
        var stbId = await _dataRepository.InsertStbAsync(stbFile, cancellationToken);

        foreach (var item in keptRawData)
        {
            item.FileId = stbId;
        }

        // For example, a file named as merged TEM2Go whose high-moment stacks average 0.25 passes
        // 0.25 on. With no high-moment stacks the average is null, the comparison is false, and
        // null is passed.
        double? highMomentCurrent = highMomentStacks > 0 ? highMomentCurrentSum / highMomentStacks : null;

        return Result<StbImportOutcome>.Success(new StbImportOutcome(stbId, protocolHash, keptRawData,
            importedWithoutLine, skippedCovered, Renumbering: null, StationFileWarnings: null,
            recordsWithoutGpsFix, RecordsUsingStationPosition: 0,
            HasTransmitterOnlyHeader(stb),
            IsMergedTem2Go(stb, path) && highMomentCurrent < LowHighMomentCurrentThreshold ? highMomentCurrent : null));
    }

    private static bool HasTransmitterOnlyHeader(STBFile stb)
    {
        // The result only feeds the Tem2GoTxOnlyHeaderImported warning; such files are still
        // imported.
        return stb.Header.TxRx == 'T' && IsTem2Go(stb);
    }

    private static bool IsTem2Go(STBFile stb)
    {
        return Enum.TryParse<InstrumentType>(stb.Header.InstrumentInfo.InstrumentType, out var instrumentType)
               && instrumentType == InstrumentType.TEM2Go;
    }

    private static bool IsMergedTem2Go(STBFile stb, string path)
    {
        // Both the merged-file naming of the path and a TEM2Go header are required, so the
        // low-current warning is limited to such files.
        return Tem2GoFileFilter.IsNamedAsMerged(path) && IsTem2Go(stb);
    }

    private void AddLowHighMomentCurrentWarning(
        List<string> warnings,
        IReadOnlyCollection<(string File, double AverageCurrent)> files)
    {
        if (files.Count > 0)
        {
            // Each file is listed as name, current and unit, for example "x.stb (0.256 A)" for
            // 0.2567. The current is floored to three decimals rather than rounded, so 0.2999
            // shows as 0.299 and never as the threshold 0.3. InvariantCulture keeps the decimal
            // point the same in every locale.
            warnings.Add(_messages.Tem2GoLowHighMomentCurrent(string.Join(", ",
                files.Select(file => string.Format(CultureInfo.InvariantCulture,
                    "{0} ({1:0.###} {2})",
                    file.File,
                    Math.Floor(file.AverageCurrent * 1000) / 1000,
                    "A")))));
        }
    }

    private void AddTransmitterOnlyHeaderWarning(List<string> warnings, IReadOnlyCollection<string> fileNames)
    {
        if (fileNames.Count > 0)
        {
            // All affected files are named in one warning rather than one warning per file.
            warnings.Add(_messages.Tem2GoTxOnlyHeaderImported(string.Join(", ", fileNames)));
        }
    }

    /// <summary>
    /// Surfaces records whose GPS had no fix, either skipped or completed with the station file
    /// position: useful detail for the user, never a reason to fail the import.
    /// </summary>
    private static void AddGpsDropoutWarning(
        List<string> warnings, StbImportOutcome outcome, string path)
    {
        // The counts come from the outcome, so both readers share this helper. ImportStb reports
        // only skipped records, while ImportSTEMDataFile can report both kinds.
        if (outcome.RecordsWithoutGpsFix > 0)
        {
            warnings.Add(string.Format(CultureInfo.CurrentCulture, Resources.Import_RecordsWithoutGpsFixSkipped,
                Path.GetFileName(path), outcome.RecordsWithoutGpsFix));
        }

        if (outcome.RecordsUsingStationPosition > 0)
        {
            warnings.Add(string.Format(CultureInfo.CurrentCulture, Resources.Import_RecordsUsedStationFilePosition,
                Path.GetFileName(path), outcome.RecordsUsingStationPosition));
        }
    }

    /// <summary>
    /// Reads one sTEM STB file and its station file into unsaved raw data records. The station data
    /// supply the line number, station number, heading and fallback position. The file's line is
    /// created or widened and added to the shared lines list, and the STB row is inserted before
    /// the records are built so they carry its id.
    /// </summary>
    public async Task<Result<StbImportOutcome>> ImportSTEMDataFile(string path, long projectId, List<Line> lines,
        InstrumentType instrumentType, ILagCorrectionSettings lagCorrectionSettings, IImportSettings importSettings, double barWidth,
        string? expectedProtocolHash = null, SeparationPlan? lineSeparation = null, CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Importing sTEM STB file {FilePath}", path);

        var memoryStream = new MemoryStream();
        await using (var fs = File.OpenRead(path))
        {
            await fs.CopyToAsync(memoryStream, cancellationToken);
        }

        memoryStream.Seek(0, SeekOrigin.Begin);

        var stb = STBFile.Read(memoryStream);
        var licenseError = GetSourceInstrumentLicenseError(stb);
        if (licenseError != null)
        {
            return Result<StbImportOutcome>.Failure(licenseError);
        }

        // The license, duplicate and header checks match ImportStb and run in the same order.
        var hash = await _fileValidationUseCase.ComputeFileHash(path, cancellationToken);
        if (await _dataRepository.FileHashExists(hash, projectId, cancellationToken))
        {
            _logger.LogInformation(
                "Skipping {FilePath}: already imported into project {ProjectId}",
                path, projectId);
            return Result<StbImportOutcome>.Failure(Resources.Import_FileAlreadyImported);
        }

        var headerResult = await ValidateAndProcessStbFileHeader(path, projectId, barWidth, expectedProtocolHash,
            cancellationToken, stb);
        var headerError = headerResult.Error();
        if (headerError != null)
        {
            return Result<StbImportOutcome>.Failure(headerError);
        }

        if (headerResult.IsWarning)
        {
            _logger.LogWarning("Header validation of {FilePath} returned a warning: {WarningMessage}", path, headerResult.Message);
            return Result<StbImportOutcome>.Warning(headerResult.Message!);
        }

        string protocolHash = headerResult.Value!;

        // The station file must sit beside the STB file, with the same name and the extension
        // .stn. An unreadable station file fails this file.
        var stationPath = Path.ChangeExtension(path, "stn");
        var stationResult = await _readStationFileUseCase.ReadStationFileAsync(stationPath, cancellationToken);
        var stationError = stationResult.Error();
        if (stationError != null)
        {
            _logger.LogError("Failed to read station file {FilePath}: {Error}", stationPath, stationError);
            // The returned message string converts into a failed result.
            return _messages.StationFileUnreadable(Path.GetFileName(path), stationError);
        }

        var stationFileWarnings = new List<string>();
        if (stationResult.IsWarning)
        {
            if (stationResult.Message is { } stationWarning)
            {
                _logger.LogWarning("Station file {FilePath} read with warnings: {WarningMessage}",
                    stationPath, stationWarning);
                // Station file warnings are flattened to one line and prefixed with the station
                // file name, so each shows as a single summary entry.
                stationFileWarnings.Add(
                    Path.GetFileName(stationPath) + ": " + stationWarning.Replace('\n', ' '));
            }
        }

        var stationFile = stationResult.Value!;

        if (lineSeparation is not null)
        {
            // The separation plan can move the station to another line number based on the station
            // file's project name. Everything below uses the resolved number.
            stationFile.LineNumber = lineSeparation.Resolve(stationFile.ProjectName, stationFile.LineNumber);
        }

        // Station numbers only identify a position on one line; a collision on the station's
        // own line is resolved by renumbering past the highest number already on that line.
        StationRenumbering? renumbering = null;
        var existingStationNumbers = await _dataRepository.GetStationNumbersOnLineAsync(
            projectId, stationFile.LineNumber, cancellationToken);
        if (existingStationNumbers.Contains(stationFile.StationNumber))
        {
            // For example, with stations 1, 2 and 5 already on the line, a file numbered 2 becomes
            // station 6. A number that does not collide is kept, even if it leaves gaps.
            var assignedNumber = existingStationNumbers.Max() + 1;
            renumbering = new StationRenumbering(
                Path.GetFileName(path), stationFile.LineNumber, stationFile.StationNumber, assignedNumber);
            _logger.LogWarning(
                "Station {RequestedStationNumber} on line {LineNumber} is already in the project; {FileName} imported as station {AssignedStationNumber}",
                stationFile.StationNumber, stationFile.LineNumber, Path.GetFileName(path), assignedNumber);
            stationFile.StationNumber = assignedNumber;
        }

        // The station position serves as a fallback only when it is itself a valid position.
        bool stationHasGpsFix = GpsFix.IsValid(stationFile.Latitude, stationFile.Longitude);


        var datastacks = stb.AllDatastacks;
        var timedDatastacks = new List<(Datastack Datastack, double Latitude, double Longitude, bool HasGps)>(datastacks.Count);
        var recordsUsingStationPosition = 0;
        var recordsWithoutGpsFix = 0;
        // Each stack takes its own position if valid, else the station position when the stack has
        // a usable time, else it is dropped. HasGps marks the records that carry their own
        // position.
        foreach (var datastack in datastacks)
        {
            if (GpsFix.IsValid(datastack.GPSStart))
            {
                timedDatastacks.Add((datastack, datastack.GPSStart.Latitude, datastack.GPSStart.Longitude, true));
            }
            else if (stationHasGpsFix && GpsFix.HasUsableTime(datastack.GPSStart))
            {
                timedDatastacks.Add((datastack, stationFile.Latitude, stationFile.Longitude, false));
                recordsUsingStationPosition++;
            }
            else
            {
                // No position at all (no fix and no usable station file position), or no usable
                // time to attach one to: the record cannot be placed, so it is left out instead
                // of being stacked at bogus coordinates.
                recordsWithoutGpsFix++;
            }
        }

        if (recordsUsingStationPosition > 0 || recordsWithoutGpsFix > 0)
        {
            _logger.LogWarning("{FilePath}: {StationPositionCount} records without a GPS fix took the station file position, {SkippedCount} had no position and were skipped",
                path, recordsUsingStationPosition, recordsWithoutGpsFix);
        }

        // With no placeable stack the file becomes a warning, returned before its line or STB row
        // is written.
        if (timedDatastacks.Count == 0)
        {
            return Result<StbImportOutcome>.Warning(
                string.Format(Resources.Import_StationWithoutGpsFix, Path.GetFileName(path)));
        }

        var altitudes = timedDatastacks
            .Where(x => x.HasGps)
            .Select(x => x.Datastack.GPSStart.Altitude)
            .ToList();
        // The median altitude of stacks with their own position fills in the records placed at the
        // station position; for example, altitudes 100, 102 and 110 give 102. If no stack had its
        // own position, those records keep their own reported altitude.
        double? medianAltitude = altitudes.Count > 0 ? Statistics.Median(altitudes) : null;

        // Lines are matched by number only. lines is the caller's list, so a line created here is
        // found by later sTEM files in the same import.
        var line = lines.FirstOrDefault(l => l.LineNumber == stationFile.LineNumber);

        var first = timedDatastacks[0];
        var last = timedDatastacks[^1];
        var firstDatastack = first.Datastack;
        var lastDatastack = last.Datastack;

        // A new line spans from the first to the last placed stack in datastack order, in both
        // position and time.
        if (line == null)
        {
            line = new Line
            {
                StartLatitude = first.Latitude,
                EndLatitude = last.Latitude,
                StartTime = firstDatastack.GPSStart.Time,
                StartLongitude = first.Longitude,
                EndLongitude = last.Longitude,
                EndTime = lastDatastack.GPSStart.Time,
                LineNumber = stationFile.LineNumber,
            };
            line.LineId = await _dataRepository.InsertLineAsync(line, projectId, cancellationToken);
            lines.Add(line);
        }
        else
        {
            // An existing line only grows in time; its start and end positions stay as they are.
            if (line.StartTime > firstDatastack.GPSStart.Time)
            {
                line.StartTime = firstDatastack.GPSStart.Time;
            }

            if (line.EndTime < lastDatastack.GPSStart.Time)
            {
                line.EndTime = lastDatastack.GPSStart.Time;
            }

            await _dataRepository.UpdateLineAsync(line, projectId, cancellationToken);
        }

        var stbFile = new StbFile
        {
            FileName = Path.GetFileName(path),
            Hash = hash,
            ProjectId = projectId,
            FileContents = memoryStream.ToArray(),
            RxHeight = stb.Header.RxTxSpecs.RxCoil_XYZPos.Z,
            TxHeight = stb.Header.RxTxSpecs.TxLoop_XYZPos.Z,
            Heading = stationFile.Heading,
            Latitude = stationFile.Latitude,
            Longitude = stationFile.Longitude,
            LineNumber = stationFile.LineNumber,
            StationNumber = stationFile.StationNumber,
            ProjectName = stationFile.ProjectName,
            Notes = stationFile.Notes
        };

        // The STB row is written before the records are built, so each record gets its id
        // directly.
        var stbId = await _dataRepository.InsertStbAsync(stbFile, cancellationToken);

        long fileId = stbId;
        var dataFactorPrimary = stb.Header.InstrumentInfo.LM_DataFactor;
        var dataFactorSecondary = stb.Header.InstrumentInfo.HM_DataFactor;
        var txLoopArea = stb.Header.RxTxSpecs.TxLoop_XYLength[0] *
                         stb.Header.RxTxSpecs.TxLoop_XYLength[1] *
                         stb.Header.RxTxSpecs.TxLoop_NTurns;
        var rawData = new List<RawData>();

        foreach (var timedDatastack in timedDatastacks)
        {
            var datastack = timedDatastack.Datastack;
            var gps = datastack.GPSStart;

            Gps? auxGps = null;

            if (datastack.GPSDevice1.Lock)
            {
                auxGps = new Gps
                {
                    Time = datastack.GPSDevice1.Time,
                    Altitude = datastack.GPSDevice1.Altitude,
                    Latitude = datastack.GPSDevice1.Latitude,
                    Longitude = datastack.GPSDevice1.Longitude
                };
            }

            // dictValues is built from both auxiliary dictionaries; a key that occurs in both
            // keeps the value of the first device.
            var dictValues = new List<Dictionary<string, double>>(2)
        {
            datastack.AuxDevice1Values,
            datastack.AuxDevice2Values
        }.SelectMany(dict => dict)
            .DistinctBy(kvp => kvp.Key)
            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            // Records carry the line id, the resolved line number and the possibly renumbered
            // station number. Station-placed records use the station coordinates and the median
            // altitude.
            rawData.Add(new RawData
            {
                TransmitterMoment =
                    datastack.HighMoment ? MomentType.HighMoment : MomentType.LowMoment,
                TransmitterOn = datastack.TxOn,
                ReceiverChannel = datastack.Channel == Datastack.ChannelID.A
                    ? ChannelType.Channel0
                    : ChannelType.Channel1,
                TxCurrent = datastack.TxCurrent,
                Temperature = datastack.TxTemp[2],
                GpsTime = gps.Time,
                GpsLongitude = timedDatastack.Longitude,
                GpsLatitude = timedDatastack.Latitude,
                GpsAltitude = timedDatastack.HasGps ? gps.Altitude : (medianAltitude ?? gps.Altitude),
                GpsSpeed = gps.Speed,
                AuxiliaryGps = auxGps,
                AuxiliaryDevice1Data = datastack.AuxDevice1Values,
                AuxiliaryDevice2Data = datastack.AuxDevice2Values,
                ProjectId = projectId,
                dBdt = CalibrateData(datastack.TaperedData,
                    datastack.HighMoment ? dataFactorSecondary : dataFactorPrimary,
                    datastack.TxCurrent, txLoopArea, importSettings.MinimumCurrentThreshold),
                Std = datastack.TaperedSTD.ToList(),
                LineId = line.LineId,
                LineNumber = stationFile.LineNumber,
                StationNumber = stationFile.StationNumber,
                FileId = fileId,
                FilterReasons = new List<FilteringReason>(new FilteringReason[datastack.NTaperedGates])
            });
        }

        var projectEPSG = await _dataRepository.GetProjectEPSGAsync(projectId, cancellationToken);
        double medianLat = Statistics.Median(rawData.Select(m => m.GpsLatitude));
        double medianLong = Statistics.Median(rawData.Select(m => m.GpsLongitude));
        // The EPSG is chosen as in ImportStb, from this file's median position.
        int epsg = projectEPSG ?? CoordinateTransform.EPSGZoneFromLatLng(medianLat, medianLong);

        var insertEPSGTask = !projectEPSG.HasValue
            ? _dataRepository.UpdateProjectWithEPSGAsync(projectId, epsg, cancellationToken)
            : Task.CompletedTask;

        // The station heading is passed to lag correction as an extra argument, which ImportStb
        // does not pass.
        _lagCorrectionUseCase.CorrectAndCalculateUtmCoordinates(rawData, epsg, stb.Header.Aux, stb.Header.RxTxSpecs, stb.Header.Timing, instrumentType, lagCorrectionSettings, stationFile.Heading);

        await _filteringService.FilterRawDataAsync(rawData, stb.Header.RxTxSpecs.LM_Tx_TargetCurrent, stb.Header.RxTxSpecs.HM_Tx_TargetCurrent, cancellationToken);

        await insertEPSGTask.WaitAsync(cancellationToken);

        // sTEM records are not gated by line windows or coverage, so both counts are zero and no
        // low-current value is reported.
        return Result<StbImportOutcome>.Success(new StbImportOutcome(stbId, protocolHash, rawData,
            RecordsImportedWithoutLine: 0, RecordsInExistingCoverage: 0,
            Renumbering: renumbering, StationFileWarnings: stationFileWarnings,
            RecordsWithoutGpsFix: recordsWithoutGpsFix, RecordsUsingStationPosition: recordsUsingStationPosition,
            HasTransmitterOnlyHeader: HasTransmitterOnlyHeader(stb), LowHighMomentCurrent: null));
    }

    /// <summary>
    /// Returns the header's protocol hash. With an expected hash, the file must match it exactly.
    /// Without one, the file's header is stored as the project protocol together with the bar
    /// width. In both cases the header must name a known instrument type.
    /// </summary>
    private async Task<Result<string>> ValidateAndProcessStbFileHeader(string path, long projectId, double barWidth,
        string? expectedProtocolHash, CancellationToken cancellationToken, STBFile stb)
    {
        string protocolHash = stb.Header.ComputeHash();
        if (expectedProtocolHash != null)
        {
            // A mismatch is a failure, so files recorded under different protocols never end up in
            // one project.
            if (expectedProtocolHash != protocolHash)
            {
                _logger.LogWarning("Protocol of {FilePath} does not match the project protocol", path);
                return Result<string>.Failure(_messages.ProtocolMismatch);
            }

            if (!Enum.TryParse<InstrumentType>(stb.Header.InstrumentInfo.InstrumentType, out var instrumentType))
            {
                _logger.LogError("Unknown instrument type {InstrumentType} in {FilePath}", stb.Header.InstrumentInfo.InstrumentType, path);
                return Result<string>.Failure(_messages.InstrumentTypeNotSupported(stb.Header.InstrumentInfo.InstrumentType));
            }
        }
        else
        {
            if (!Enum.TryParse<InstrumentType>(stb.Header.InstrumentInfo.InstrumentType, out var instrumentType))
            {
                _logger.LogError("Unknown instrument type {InstrumentType} in {FilePath}", stb.Header.InstrumentInfo.InstrumentType, path);
                return Result<string>.Failure(_messages.InstrumentTypeNotSupported(stb.Header.InstrumentInfo.InstrumentType));
            }

            // Only a call without an expected hash gets here, normally the first file of a
            // project. The hash it returns is then used as the expected hash for the files after
            // it.
            await _dataRepository.InsertProtocol(new ProtocolFile
            {
                ProjectId = projectId,
                ProtocolHash = protocolHash,
                RxTxSpecs = stb.Header.RxTxSpecs,
                ProcessedGateTimes = stb.Header.ProcessedGateTimes,
                Timing = stb.Header.Timing,
                Processing = stb.Header.Processing,
                Tapering = stb.Header.Tapering,
                InstrumentInfo = stb.Header.InstrumentInfo,
                Aux = stb.Header.Aux
            }, barWidth, cancellationToken);
        }

        return Result<string>.Success(protocolHash);
    }

    private static List<float> CalibrateData(float[] data, double dataFactor, double txCurrent, double txCoilEffectiveArea,
        double minimumCurrentThreshold)
    {
        // Scales the gate data by the data factor and normalises it by the Tx current and
        // the effective area of the Tx loop.
        if (txCurrent <= minimumCurrentThreshold)
        {
            // Currents at or below the threshold are not used for normalisation.
            txCurrent = 1;
        }

        // For example, value 0.5 with factor 2, current 2 and area 4 gives 0.5*2/8 = 0.125. A
        // current of 0.1 under a threshold of 0.3 is replaced by 1, giving 0.5*2/4 = 0.25.
        // Negative currents also fall below any non-negative threshold.
        return data.Select(d => Convert.ToSingle(d * dataFactor / (txCurrent * txCoilEffectiveArea))).ToList();
    }
}
