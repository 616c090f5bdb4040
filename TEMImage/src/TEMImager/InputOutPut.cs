/*
 * Drives the import of TEM instrument data into the loaded project. ImportDataWithDialog checks
 * the project and services, asks the user through ImportDataDialog for a data type, a directory
 * and an optional line file, then routes the choice to the STEM path or to one of the two
 * continuous paths. The allowed data types come from the license manager, narrowed by the
 * project's instrument type, and are checked again after the dialog closes. STEM imports pre-scan
 * STB/STN files for clashing line numbers and may remap them before the importer runs on a worker
 * thread. Results come back as message strings that decide success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using TEMImager.DataImport;
using TEMImager.Services;
using TEMImager.Managers;
using TEMImager.Views;

namespace TEMImager
{
    /// <summary>
    /// Handles import operations for TEM data from instrument files.
    /// Supports various TEM data formats:
    /// - Raw data(continous TEM)
    /// - Stacked Channels (Stacked TEM)
    /// </summary>
    public class InputOutPut
    {
        /// <summary>
        /// Both services are nullable. Each import method checks them and returns an explanatory
        /// message instead of importing when either is null. ImportDataWithDialog checks only the
        /// database service before showing the dialog, so a missing project service shows up later
        /// as the chosen importer's message.
        /// </summary>
        TEMDataBaseService? temDatabaseService;
        TEMProjectService? temProjectService;
        /// <summary>
        /// When this is null, DetermineAllowedDataTypes starts from all four data types, and the
        /// allow-list rejection falls back to its fixed text.
        /// </summary>
        private readonly LicenseManager? _licenseManager;

        /// <summary>
        /// Initializes a new instance of the InputOutPut class
        /// </summary>
        public InputOutPut(
            TEMDataBaseService? temDatabaseService,
            TEMProjectService? temProjectService,
            LicenseManager? licenseManager = null)
        {
            this.temDatabaseService = temDatabaseService;
            this.temProjectService = temProjectService;
            _licenseManager = licenseManager;
        }

        /// <summary>
        /// Imports data with a dropdown dialog for data type selection and optional line file
        /// </summary>
        /// <returns>Import result with success status and message</returns>
        public async System.Threading.Tasks.Task<ImportResult> ImportDataWithDialog(Project currentProject,
            ProgressBarWindow? existingProgressWindow = null,
            IProgress<(int Percent, string Status)>? progress = null)
        {
            // Every exit path fills this one object, including the catch block, so callers always
            // get Success and Message set.
            var result = new ImportResult();

            try
            {
                // Check if we have a valid project loaded
                if (currentProject == null)
                {
                    result.Success = false;
                    result.Message = "No project is currently active. Please load an existing project or create a new project from the File menu before importing data.";
                    result.RequiresProjectSetup = true;
                    return result;
                }

                // Additional validation to ensure we have a proper project
                if (string.IsNullOrEmpty(currentProject.ProjectName) ||
                    currentProject.ProjectName == "Imported Project" ||
                    string.IsNullOrEmpty(currentProject.ProjectPath))
                {
                    // A project named exactly "Imported Project" is rejected like an unnamed one.
                    // RequiresProjectSetup tells the caller to send the user to load or create a
                    // project rather than retry.
                    result.Success = false;
                    result.Message = "No valid project is loaded. Please:\n\n• Load an existing project (File → Load Project), or\n• Create a new project (File → New Project)\n\nbefore importing data.";
                    result.RequiresProjectSetup = true;
                    return result;
                }

                // Check if we have database service
                if (temDatabaseService == null)
                {
                    result.Success = false;
                    result.Message = "Database service not available. Please ensure a valid project is loaded from the File menu before importing data.";
                    result.RequiresProjectSetup = true;
                    return result;
                }

                // Verify project path exists
                if (!Directory.Exists(currentProject.ProjectPath))
                {
                    result.Success = false;
                    result.Message = $"Project directory does not exist: {currentProject.ProjectPath}\n\nPlease load a valid project or create a new project from the File menu.";
                    result.RequiresProjectSetup = true;
                    return result;
                }

                // Show the enhanced import dialog to get data type, directory, and optional line file
                var allowedDataTypes = DetermineAllowedDataTypes();
                // The dialog receives the allow-list computed above so it can limit its choices,
                // and the same list is rechecked after it closes. Owner is the application's main
                // window, so CenterOwner centres the dialog over it.
                var importDialog = new ImportDataDialog(currentProject.ProjectName, currentProject.ProjectPath, allowedDataTypes)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = System.Windows.Application.Current.MainWindow,
                    Topmost = true
                };

                // ShowDialog blocks until the dialog closes. It returns true only for an accepted
                // dialog, and both null and false are treated as a cancel below.
                bool? dialogResult = importDialog.ShowDialog();

                if (dialogResult != true)
                {
                    result.Success = false;
                    result.Message = "Import cancelled by user.";
                    return result;
                }

                // Get data from the enhanced dialog
                var selectedDataType = importDialog.SelectedDataType;
                var dataDirectory = importDialog.SelectedDataDirectory;
                var lineFile = importDialog.SelectedLineFile;   // May be null

                // Last-chance allow-list check (covers any path that bypasses the dropdown)
                if (!allowedDataTypes.Contains(selectedDataType))
                {
                    // The message comes from the license manager. The fixed text is used when
                    // there is no license manager or it returns null.
                    result.Success = false;
                    result.Message = _licenseManager?.GetImportPermissionMessage()
                        ?? "The current license does not permit importing the selected instrument type.";
                    return result;
                }

                // Parse line file only if one is provided and is applicable for the selected import type
                LineFileParseResult? lineFileResult = null;
                // Only the two continuous types parse a line file. For STEM and STEMProfiler any
                // selected file is dropped and lineFileResult stays null, so those importers never
                // see it.
                if (!string.IsNullOrEmpty(lineFile))
                {
                    if (selectedDataType == ImportDataDialog.DataType.TEM2Go ||
                        selectedDataType == ImportDataDialog.DataType.TTEM)
                    {
                        lineFileResult = ParseLineFile(lineFile);
                        // ParseLineFile reports failure only when the file is missing or reading
                        // it throws. A file that reads fully but has bad entries still reports
                        // Success, and the next check handles that.
                        if (!lineFileResult.Success)
                        {
                            result.Success = false;
                            result.Message = $"Line file parsing failed: {lineFileResult.ErrorMessage}";
                            return result;
                        }
                        
                        if (lineFileResult.SkippedLines.Count > 0)
                        {
                            result.Success = false;
                            result.Message = $"Line file contains errors:{Environment.NewLine}{string.Join(Environment.NewLine, lineFileResult.SkippedLines)}";
                            return result;
                        }
                    }
                    else
                    {
                        // For STEM and STEMProfiler: ignore any provided line file
                        lineFileResult = null;
                    }
                }

                // Import based on selected data type
                string importResult;
                int importedStations = 0;
                var lineImportWarnings = new List<string>();
                // Progress continues inside the import methods: 28 when scanning begins and 90
                // once the importer returns. The importers receive the same progress object and
                // can report values in between.
                progress?.Report((27, "Preparing importer..."));

                // STEM and STEMProfiler share ImportSTEMData and take the dialog's
                // RenumberConflictingLines option. TEM2Go and TTEM receive the parsed line file
                // and decide renumbering themselves by prompting about line-file conflicts. Only
                // the continuous paths return warnings, so for STEM lineImportWarnings stays
                // empty.
                switch (selectedDataType)
                {
                    case ImportDataDialog.DataType.STEM:
                        (importResult, importedStations) = await ImportSTEMData(dataDirectory, currentProject.ProjectName, importDialog.RenumberConflictingLines, progress);
                        break;

                    case ImportDataDialog.DataType.STEMProfiler:
                        (importResult, importedStations) = await ImportSTEMData(dataDirectory, currentProject.ProjectName, importDialog.RenumberConflictingLines, progress);
                        break;

                    case ImportDataDialog.DataType.TEM2Go:
                        (importResult, importedStations, lineImportWarnings) = await ImportTEM2GoData(dataDirectory, currentProject.ProjectName, selectedDataType, lineFileResult, null, progress);
                        break;

                    case ImportDataDialog.DataType.TTEM:
                        (importResult, importedStations, lineImportWarnings) = await ImportTEMData(dataDirectory, currentProject.ProjectName, selectedDataType, lineFileResult, null, progress);
                        break;

                    default:
                        result.Success = false;
                        result.Message = "Unknown data type selected.";
                        // The throw lands in the outer catch, which replaces this message with the
                        // generic "An error occurred during import" text and clears DataType.
                        throw new InvalidOperationException(result.Message);
                }

                // The already-imported marker is tested before "OK", so it wins even if that text
                // also contains OK. It counts as success with zero stations and zero lines. This
                // "OK" test is case-sensitive, unlike the one in ImportSTEMData.
                if (importResult.Contains("DATA ALREADY IMPORTED"))
                {
                    result.Success = true;
                    result.ImportedStationCount = 0;
                    result.CreatedLineCount = 0;
                    result.ProjectName = currentProject.ProjectName;
                    result.DataType = selectedDataType.ToString();
                    result.Message = importResult;
                    result.Warnings = lineImportWarnings;
                }
                else if (importResult.Contains("OK"))
                {
                    result.Success = true;
                    result.ImportedStationCount = importedStations;
                    result.Message = importResult;
                    result.Warnings = lineImportWarnings;
                    result.ProjectName = currentProject.ProjectName;
                    result.DataType = selectedDataType.ToString();
                }
                else
                {
                    // A message with neither marker is reported as a failure, and this includes
                    // the error strings the import methods return from their own catch blocks.
                    result.Success = false;
                    result.Message = importResult;
                    result.Warnings = lineImportWarnings;
                    result.ProjectName = currentProject.ProjectName;
                    result.DataType = selectedDataType.ToString();
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"An error occurred during import: {ex.Message}";
                result.Warnings = new List<string>();
                result.ProjectName = currentProject?.ProjectName ?? string.Empty;
                result.DataType = string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Imports STEM data from dat files
        /// </summary>
        public async System.Threading.Tasks.Task<(string message, int importedStations)> ImportSTEMData(
            string dataDirectory,
            string projectName,
            bool renumberConflictingLines = false,
            IProgress<(int Percent, string Status)>? progress = null)
        {
            // Stays 0 on every early return. It is assigned only from the importer's count.
            int importedStations = 0;

            if (temDatabaseService == null || temProjectService == null)
            {
                return ("Database or project service not available. Load or create a project before importing.",
                    importedStations);
            }
            bool importIntoExistingLines = false;
            StemProjectSeparationPlan? separationPlan = null;

            try
            {
                // The project's line numbers are captured before discovery, so the analysis
                // compares incoming STN line numbers with the project as it stood before this
                // import.
                var existingLineNumbers = new HashSet<int>(temProjectService.SurveyLines.Select(l => l.LineNumber));
                var incomingFiles = DiscoverStemIncomingFiles(dataDirectory);
                // A plan is built for every import, but its LineRemap is filled only when
                // ShouldPrompt is true. An import with no overlaps therefore passes an empty remap
                // and keeps the dialog's renumber option.
                separationPlan = AnalyzeStemProjectSeparation(incomingFiles, existingLineNumbers);

                if (separationPlan.ShouldPrompt)
                {
                    // This prompt blocks the calling thread before any importing starts. Yes keeps
                    // the plan and its remap. No drops the plan and asks the importer to merge
                    // into existing lines. Cancel returns without touching the project. Either Yes
                    // or No turns off the dialog's renumber option, so the two renumbering schemes
                    // never combine.
                    MessageBoxResult separateProjectsChoice = MessageBox.Show(
                        BuildStemProjectSeparationPrompt(separationPlan),
                        "Project line separation",
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Warning,
                        MessageBoxResult.Yes);

                    if (separateProjectsChoice == MessageBoxResult.Cancel)
                    {
                        return ("Import cancelled by user.", importedStations);
                    }

                    if (separateProjectsChoice == MessageBoxResult.Yes)
                    {
                        renumberConflictingLines = false;
                        importIntoExistingLines = false;
                    }
                    else
                    {
                        separationPlan = null;
                        renumberConflictingLines = false;
                        importIntoExistingLines = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here aborts the import rather than continuing without a plan.
                // Discovery swallows its own errors, so this catch handles exceptions raised while
                // reading the project's lines or during the analysis.
                return ("Unable to analyze STEM/STEMProfiler project metadata before import: " + ex.Message,
                    importedStations);
            }

            try
            {

                // Create the STEM importer object
                var importer = new STEMImporter(
                    temDatabaseService,
                    temProjectService);

                progress?.Report((28, "Scanning data directory for STB files..."));

                // Task.Run runs ImportAsync on a thread-pool thread and unwraps the task it
                // returns. The remap passed here is null when the user answered No, and empty when
                // there was nothing to prompt about.
                var (message, oldLineIndex, importedCount, _) =
                    await System.Threading.Tasks.Task.Run(() =>
                        importer.ImportAsync(dataDirectory, projectName, renumberConflictingLines, progress,
                            importIntoExistingLines, separationPlan?.LineRemap));

                if (progress != null)
                {
                    progress.Report((90, "Finalizing import (saving & updating project)..."));
                }

                importedStations = importedCount;

                // The summary is appended only when renumbering actually ran. That means the user
                // chose Yes (the plan survives with ShouldPrompt true), the remap has entries, and
                // the importer's message reports OK in any case. After a No answer separationPlan
                // is null, so the first test is false.
                if (separationPlan?.ShouldPrompt == true &&
                    separationPlan.LineRemap.Count > 0 &&
                    message.Contains("OK", StringComparison.OrdinalIgnoreCase))
                {
                    message += $" | Project line renumbering applied: {separationPlan.RenumberSummary}";
                }

                return (message, importedStations);
            }
            catch (Exception ex)
            {
                // The station count is still 0 here, because it is assigned only after the
                // importer returns.
                return ($"Error importing STEM data: {ex.Message}", importedStations);
            }
        }

        /// <summary>
        /// Imports continuous TEM data from a directory
        /// </summary>
        public async System.Threading.Tasks.Task<(string message, int importedStations, List<string> warnings)> ImportTEM2GoData(
            string dataDirectory,
            string projectName,
            ImportDataDialog.DataType dataType,
            LineFileParseResult? lineFileResult = null,
            ProgressBarWindow? progressWindow = null,
            IProgress<(int Percent, string Status)>? progress = null)
        {
            int importedStationsCount = 0;

            if (temDatabaseService == null || temProjectService == null)
            {
                return ("Database or project service not available. Load or create a project before importing.", importedStationsCount, new List<string>());
            }

            bool renumberConflictingLines = false;

            // Conflicts are checked only when the line file produced valid segments. Without a
            // line file, renumberConflictingLines stays false and no prompt appears.
            if (lineFileResult?.ValidSegments != null && lineFileResult.ValidSegments.Count > 0)
            {
                var existingLineNumbers = new HashSet<int>(temProjectService.SurveyLines.Select(l => l.LineNumber));
                // Line numbers are de-duplicated and sorted before filtering, so the prompt lists
                // each conflicting number once, in ascending order.
                var conflicting = lineFileResult.ValidSegments
                    .Select(s => s.LineNumber)
                    .Distinct()
                    .OrderBy(x => x)
                    .ToList()
                    .Where(existingLineNumbers.Contains)
                    .ToList();

                if (conflicting.Count > 0)
                {
                    // At most six numbers are shown. With conflicts 3 to 9, the text reads "3, 4,
                    // 5, 6, 7, 8...".
                    var joined = string.Join(", ", conflicting.Take(6)) + (conflicting.Count > 6 ? "..." : string.Empty);
                    var answer = MessageBox.Show(
                        $"Line number(s) {joined} already exist in this project.\n\nYes  - Auto-assign new unique line numbers for all imported lines.\nNo   - Skip conflicting line numbers.\nCancel - Abort import.",
                        "Line number conflict",
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Warning,
                        MessageBoxResult.Yes);

                    if (answer == MessageBoxResult.Cancel)
                    {
                        return ("Import cancelled by user.", importedStationsCount, new List<string>());
                    }

                    // No leaves the flag false, which the prompt describes as skipping conflicting
                    // numbers. That skipping is carried out inside the importer, which only
                    // receives the flag.
                    renumberConflictingLines = answer == MessageBoxResult.Yes;
                }
            }

            try
            {
                // Create RawDataImporter that processes TEM continuous data
                var importer = new RawDataImporter(
                    temDatabaseService,
                    temProjectService);

                // Import continuous data with optional line file segmentation
                progress?.Report((28, "Scanning data directory for STB files..."));

                // The importer runs on a thread-pool thread after the prompt has been answered.
                // The GPS-lag export flag is read from the user settings at the moment of the
                // call.
                var (message, folderPath, importedCount, _, warnings) =
                    await System.Threading.Tasks.Task.Run(() =>
                        importer.ImportContinousTEMDataAsync(dataDirectory, projectName, lineFileResult,
                            UserSettings.Instance.ExportGpsLagCsvDuringImport, progress, dataType, renumberConflictingLines));

                // Final progress update
                if (progress != null)
                {
                    progress.Report((90, "Finalizing import (saving & updating project)..."));
                }

                importedStationsCount = importedCount;

                return (message, importedStationsCount, warnings);
            }
            catch (Exception ex)
            {
                // progressWindow is touched only on failure. ImportDataWithDialog passes null, so
                // in that flow only the returned message reports the error.
                progressWindow?.UpdateProgress(100, "Error occurred during import");
                progressWindow?.UpdateMessage($"Import failed: {ex.Message}");
                progressWindow?.ShowCompletionButton("");
                return ($"Error importing TEM2Go data: {ex.Message}", importedStationsCount, new List<string>());
            }
        }

        /// <summary>
        /// Imports continuous TEM data from a directory
        /// </summary>
        public async System.Threading.Tasks.Task<(string message, int importedStations, List<string> warnings)> ImportTEMData(
            string dataDirectory,
            string projectName,
            ImportDataDialog.DataType dataType,
            LineFileParseResult? lineFileResult = null,
            ProgressBarWindow? progressWindow = null,
            IProgress<(int Percent, string Status)>? progress = null)
        {
            // Follows the same flow as ImportTEM2GoData: a line-file conflict prompt, then
            // RawDataImporter with the given dataType. ImportDataWithDialog calls it for TTEM.
            int importedStationsCount = 0;

            if (temDatabaseService == null || temProjectService == null)
            {
                return ("Database or project service not available. Load or create a project before importing.", importedStationsCount, new List<string>());
            }

            bool renumberConflictingLines = false;

            // The same rules apply as in the TEM2Go path. Only line numbers from valid segments
            // are compared, and without a line file no prompt is shown.
            if (lineFileResult?.ValidSegments != null && lineFileResult.ValidSegments.Count > 0)
            {
                var existingLineNumbers = new HashSet<int>(temProjectService.SurveyLines.Select(l => l.LineNumber));
                var conflicting = lineFileResult.ValidSegments
                    .Select(s => s.LineNumber)
                    .Distinct()
                    .OrderBy(x => x)
                    .ToList()
                    .Where(existingLineNumbers.Contains)
                    .ToList();

                if (conflicting.Count > 0)
                {
                    var joined = string.Join(", ", conflicting.Take(6)) + (conflicting.Count > 6 ? "..." : string.Empty);
                    var answer = MessageBox.Show(
                        $"Line number(s) {joined} already exist in this project.\n\nYes  - Auto-assign new unique line numbers for all imported lines.\nNo   - Skip conflicting line numbers.\nCancel - Abort import.",
                        "Line number conflict",
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Warning,
                        MessageBoxResult.Yes);

                    if (answer == MessageBoxResult.Cancel)
                    {
                        return ("Import cancelled by user.", importedStationsCount, new List<string>());
                    }

                    // Yes asks the importer to renumber every imported line. No passes false, and
                    // Cancel has already returned.
                    renumberConflictingLines = answer == MessageBoxResult.Yes;
                }
            }

            try
            {
                // Create RawDataImporter that processes TEM continuous data
                var importer = new RawDataImporter(
                    temDatabaseService,
                    temProjectService);

                // Import continuous data with optional line file segmentation
                progress?.Report((28, "Scanning data directory for STB files..."));

                // The data type passed by the caller is forwarded, so this call differs from the
                // TEM2Go one only in that value.
                var (message, folderPath,  importedCount,  _, warnings) =
                    await System.Threading.Tasks.Task.Run(() =>
                        importer.ImportContinousTEMDataAsync(dataDirectory, projectName, lineFileResult,
                            UserSettings.Instance.ExportGpsLagCsvDuringImport, progress, dataType, renumberConflictingLines));

                // Final progress update
                if (progress != null)
                {
                    progress.Report((90, "Finalizing import (saving & updating project)..."));
                }

                importedStationsCount = importedCount;

                return (message, importedStationsCount, warnings);
            }
            catch (Exception ex)
            {
                progressWindow?.UpdateProgress(100, "Error occurred during import");
                progressWindow?.UpdateMessage($"Import failed: {ex.Message}");
                progressWindow?.ShowCompletionButton("");
                return ($"Error importing TEM2Go data: {ex.Message}", importedStationsCount,new List<string>());
            }
        }

        /// <summary>
        /// Parses a line file and validates start/end line markers
        /// </summary>
        public LineFileParseResult ParseLineFile(string lineFilePath)
        {
            // Success stays false unless the whole file is read. Unreadable or inconsistent
            // entries do not clear it; they are collected in SkippedLines instead.
            var result = new LineFileParseResult { Success = false };
            // Keyed by line number, so the Start and End entries for one line combine into one
            // segment whatever their order in the file.
            var lineSegments = new Dictionary<int, LineSegment>();

            try
            {
                if (string.IsNullOrEmpty(lineFilePath) || !File.Exists(lineFilePath))
                {
                    result.ErrorMessage = "Line file not found or not specified.";
                    return result;
                }

                var lines = File.ReadAllLines(lineFilePath);
                
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    // ParseLineFileEntry returns null for any entry it cannot read. The raw text
                    // is recorded and parsing continues with the next line.
                    var entry = ParseLineFileEntry(line);
                    if (entry == null)
                    {
                        result.SkippedLines.Add($"Invalid format: {line}");
                        continue;
                    }

                    var (lineNumber, isStart, timestamp, latitude, longitude) = entry.Value;

                    if (!lineSegments.ContainsKey(lineNumber))
                    {
                        lineSegments[lineNumber] = new LineSegment { LineNumber = lineNumber, IsValid = false };
                    }

                    var segment = lineSegments[lineNumber];
                    
                    if (isStart)
                    {
                        // default(DateTime) marks a time that has not been set. A second Start for
                        // the same line is reported and the first one is kept.
                        if (segment.StartTime != default)
                        {
                            result.SkippedLines.Add($"Line {lineNumber}: Multiple start entries found");
                            continue;
                        }
                        segment.StartTime = timestamp;
                        segment.StartLatitude = latitude;
                        segment.StartLongitude = longitude;
                    }
                    else
                    {
                        // As with starts, the first End entry for a line is kept and later ones
                        // are reported.
                        if (segment.EndTime != default)
                        {
                            result.SkippedLines.Add($"Line {lineNumber}: Multiple end entries found");
                            continue;
                        }
                        segment.EndTime = timestamp;
                        segment.EndLatitude = latitude;
                        segment.EndLongitude = longitude;
                    }
                }

                // Validation runs only after the whole file is read, because a line's start and
                // end may be far apart in it. Example: a Start at 10:00:00 and an End at 09:59:00
                // fail the last check. Equal times hit the identical-times check first, which
                // gives the more specific message.
                foreach (var kvp in lineSegments)
                {
                    var segment = kvp.Value;
                    
                    if (segment.StartTime == default)
                    {
                        segment.ErrorMessage = "Missing start entry";
                        result.SkippedLines.Add($"Line {segment.LineNumber}: Missing start entry");
                        continue;
                    }
                    
                    if (segment.EndTime == default)
                    {
                        segment.ErrorMessage = "Missing end entry";
                        result.SkippedLines.Add($"Line {segment.LineNumber}: Missing end entry");
                        continue;
                    }
                    
                    if (segment.StartTime == segment.EndTime)
                    {
                        segment.ErrorMessage = "Start and end times are identical";
                        result.SkippedLines.Add($"Line {segment.LineNumber}: Start and end times are identical");
                        continue;
                    }
                    
                    if (segment.EndTime <= segment.StartTime)
                    {
                        segment.ErrorMessage = "End time is not after start time";
                        result.SkippedLines.Add($"Line {segment.LineNumber}: End time is not after start time");
                        continue;
                    }
                    
                    // Only segments that pass every check reach ValidSegments. Rejected ones keep
                    // their ErrorMessage in the local dictionary and are reported only through
                    // SkippedLines.
                    segment.IsValid = true;
                    result.ValidSegments.Add(segment);
                }

                // ErrorMessage also serves as a summary on success, for example "Parsed 3 valid
                // segments. 1 lines skipped."
                result.Success = true;
                result.ErrorMessage = result.SkippedLines.Count > 0 
                    ? $"Parsed {result.ValidSegments.Count} valid segments. {result.SkippedLines.Count} lines skipped."
                    : $"Successfully parsed {result.ValidSegments.Count} valid segments.";
            }
            catch (Exception ex)
            {
                // Success stays false here, and ImportDataWithDialog stops on that flag before
                // looking at any segments.
                result.ErrorMessage = $"Error parsing line file: {ex.Message}";
            }
            
            return result;
        }

        /// <summary>
        /// Parses a single line file entry
        /// </summary>
        private (int lineNumber, bool isStart, DateTime timestamp, double latitude, double longitude)? ParseLineFileEntry(string line)
        {
            try
            {
                // Fields are separated by spaces or tabs: date, time, line number, latitude,
                // longitude, then at least one more token that is searched for Start or End.
                // Example: "dd-MM-yyyy 08:15:00 12 56.1 9.5 Start".
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 6)
                    return null;

                // The date must be day first with dashes, parsed in invariant culture. Any other
                // layout makes the entry unreadable.
                if (!DateTime.TryParseExact(parts[0], "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
                    return null;

                var timeParts = parts[1].Split(':');
                if (timeParts.Length != 3)
                    return null;
                
                // NumberStyles.None rejects signs, spaces and separators, so each time field is
                // plain digits and can never be negative.
                if (!int.TryParse(timeParts[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var hours) ||
                    !int.TryParse(timeParts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var minutes) ||
                    !int.TryParse(timeParts[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var seconds))
                    return null;

                // Values of exactly 60 seconds, 60 minutes and 24 hours roll over in that order.
                // So 23:59:60 becomes 00:00:00 on the next day, and 12:60:00 becomes 13:00:00.
                // Anything larger, such as 12:61:00, still fails the range check below.
                if (seconds == 60) { seconds = 0; minutes++; }
                if (minutes == 60) { minutes = 0; hours++; }
                if (hours == 24)   { hours = 0;   date = date.AddDays(1); }

                if (hours < 0 || hours > 23 || minutes < 0 || minutes > 59 || seconds < 0 || seconds > 59)
                    return null;

                // Only second precision is kept, and the resulting DateTime has Kind Unspecified.
                var timestamp = new DateTime(date.Year, date.Month, date.Day, hours, minutes, seconds);

                // The line number is parsed with the current culture's integer rules, unlike the
                // invariant parsing used for the other fields.
                if (!int.TryParse(parts[2], out var lineNumber))
                    return null;

                if (!double.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var latitude))
                    return null;

                if (!double.TryParse(parts[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var longitude))
                    return null;

                // The first Start or End token from the sixth field onward decides the entry type,
                // ignoring case. An entry with neither word counts as an end entry.
                bool isStart = false;
                for (int i = 5; i < parts.Length; i++)
                {
                    if (parts[i].Equals("Start", StringComparison.OrdinalIgnoreCase))
                    {
                        isStart = true;
                        break;
                    }
                    else if (parts[i].Equals("End", StringComparison.OrdinalIgnoreCase))
                    {
                        isStart = false;
                        break;
                    }
                }

                return (lineNumber, isStart, timestamp, latitude, longitude);
            }
            catch
            {
                // Any exception, such as AddDays moving past DateTime's range, makes the entry
                // unreadable like any other parse failure.
                return null;
            }
        }

        /// <summary>
        /// Imports tTEM (towed TEM) data
        /// </summary>
        public (string message, int importedStations) ImportTTEMData(string dataDirectory, LineFileParseResult lineFileResult)
        {
            int importedStations = 0;

            try
            {
                string message = "tTEM import not yet implemented.";

                return (message, importedStations);
            }
            catch (Exception ex)
            {
                return ($"Error importing tTEM data: {ex.Message}", importedStations);
            }
        }

        /// <summary>
        /// Computes which instrument data types may be imported: the license allow-list,
        /// narrowed by the active project's RxTxSpecs.InstrumentType when it names a
        /// recognised instrument.
        /// </summary>
        private IEnumerable<ImportDataDialog.DataType> DetermineAllowedDataTypes()
        {
            var allowed = new HashSet<ImportDataDialog.DataType>();

            // ── 1. License gate ──
            if (_licenseManager != null)
            {
                // The license list is copied into a new set, so the intersection below never
                // changes the license manager's own collection.
                allowed = new HashSet<ImportDataDialog.DataType>(_licenseManager.GetAllowedImportDataTypes());

                // If the license itself is invalid or grants nothing, stop here — the
                // instrument inference below cannot widen a denied license.
                if (!_licenseManager.CurrentValidationResult.IsValid || allowed.Count == 0)
                {
                    // An invalid license returns its allow-list unchanged, and an empty allow-list
                    // leaves the dialog with no choices.
                    return allowed;
                }
            }
            else
            {
                // No license manager: allow every data type.
                allowed = new HashSet<ImportDataDialog.DataType>
                {
                    ImportDataDialog.DataType.STEM,
                    ImportDataDialog.DataType.STEMProfiler,
                    ImportDataDialog.DataType.TEM2Go,
                    ImportDataDialog.DataType.TTEM
                };
            }

            // ── 2. Loaded instrument metadata ──
            // Only NARROW the license allow-list — never widen it.
            try
            {
                // Any link in this chain may be null. A missing piece gives an empty string, which
                // is handled like having no metadata.
                var instrumentType = temProjectService?.GetRxTxSpecs()?.RxTxSpecs?.InstrumentType ?? string.Empty;

                if (string.IsNullOrWhiteSpace(instrumentType))
                {
                    return allowed; // no RxTxSpecs loaded — license default stands
                }

                var fromInstrument = new HashSet<ImportDataDialog.DataType>();

                // The checks are independent substring tests, so a name that matches several of
                // them adds each type. Example: the license grants STEM, STEMProfiler and TEM2Go,
                // and the instrument type is "TEM2GO". Only TEM2Go matches, so the intersection
                // leaves just TEM2Go. If the license lacked TEM2Go, the result would be empty.
                if (instrumentType.IndexOf("TEM2GO", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    fromInstrument.Add(ImportDataDialog.DataType.TEM2Go);
                }

                if (instrumentType.IndexOf("TTEM", StringComparison.OrdinalIgnoreCase) >= 0
                    || instrumentType.IndexOf("floatem", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    fromInstrument.Add(ImportDataDialog.DataType.TTEM);
                }

                if (instrumentType.IndexOf("STEM", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    fromInstrument.Add(ImportDataDialog.DataType.STEM);
                    // STEMProfiler data shares the STEM importer flow.
                    fromInstrument.Add(ImportDataDialog.DataType.STEMProfiler);
                }

                // Intersect with the license allow-list whenever the instrument type is recognised.
                if (fromInstrument.Count > 0)
                {
                    // Because this is an intersection, a recognised instrument can remove types
                    // but never add one the license excluded. An unrecognised name leaves the list
                    // unchanged.
                    allowed.IntersectWith(fromInstrument);
                }
            }
            catch
            {
                // Fall through — never block the dialog over a metadata lookup failure.
            }

            return allowed;
        }


        /// <summary>
        /// Discovers STB files and their STN metadata for import analysis.
        /// </summary>
        private static List<StemIncomingFileInfo> DiscoverStemIncomingFiles(string dataDirectory)
        {
            var incomingFiles = new List<StemIncomingFileInfo>();

            try
            {
                // Searches all subfolders. Paths are sorted case-insensitively, so project groups,
                // and the remapped numbers assigned to them, follow a repeatable order for the
                // same folder contents.
                foreach (var stbPath in Directory
                             .EnumerateFiles(dataDirectory, "*.stb", SearchOption.AllDirectories)
                             .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
                {
                    // The STN partner is the file with the same base name and an .stn extension in
                    // the same folder. GetDirectoryName is non-null for any path the enumeration
                    // returns.
                    var stnPath = Path.Combine(
                        Path.GetDirectoryName(stbPath)!,
                        Path.GetFileNameWithoutExtension(stbPath) + ".stn");
                    // Without an STN, the file gets an empty project name and no line number.
                    var stnMetadata = File.Exists(stnPath)
                        ? ParseStemStnForDiscovery(stnPath)
                        : new StemStnDiscoveryInfo(string.Empty, null);
                    var normalizedProjectKey = StemImportProjectGroupingHelper.NormalizeProjectKey(stnMetadata.ProjectName);

                    incomingFiles.Add(new StemIncomingFileInfo(
                        stbPath,
                        File.Exists(stnPath) ? stnPath : null,
                        normalizedProjectKey,
                        StemImportProjectGroupingHelper.GetProjectDisplayName(stnMetadata.ProjectName),
                        stnMetadata.LineNumber ?? 9999));
                }
            }
            catch
            {
                // Discovery is advisory only. The importer performs the canonical scan.
            }

            // After an exception this list may be partial or empty. An empty list produces a plan
            // with nothing to prompt about.
            return incomingFiles;
        }

        /// <summary>
        /// Reads key=value lines from an STN file. It keeps the last Project value and the last
        /// LineNo or LineNumber value that parses as an invariant integer. Lines without '=' or
        /// starting with it are skipped, so "LineNo = 12" gives 12 and "=12" is ignored. Any read
        /// error yields an empty name and no line number, the same as a missing file.
        /// </summary>
        private static StemStnDiscoveryInfo ParseStemStnForDiscovery(string stnPath)
        {
            try
            {
                var projectName = string.Empty;
                int? lineNumber = null;

                foreach (var rawLine in File.ReadAllLines(stnPath))
                {
                    var line = rawLine.Trim();
                    if (string.IsNullOrEmpty(line))
                    {
                        continue;
                    }

                    var separatorIndex = line.IndexOf('=');
                    if (separatorIndex <= 0)
                    {
                        continue;
                    }

                    var key = line.Substring(0, separatorIndex).Trim();
                    var value = line.Substring(separatorIndex + 1).Trim();

                    if (key.Equals("Project", StringComparison.OrdinalIgnoreCase))
                    {
                        projectName = value;
                    }
                    else if ((key.Equals("LineNo", StringComparison.OrdinalIgnoreCase) ||
                              key.Equals("LineNumber", StringComparison.OrdinalIgnoreCase)) &&
                             int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedLineNumber))
                    {
                        lineNumber = parsedLineNumber;
                    }
                }

                return new StemStnDiscoveryInfo(projectName, lineNumber);
            }
            catch
            {
                return new StemStnDiscoveryInfo(string.Empty, null);
            }
        }

        /// <summary>
        /// Groups incoming files by normalized project key and records two things: line numbers
        /// shared between groups, and line numbers already in the project. Only when either list is
        /// non-empty does it assign every incoming line of every group a new number above the
        /// project's current maximum.
        /// </summary>
        private static StemProjectSeparationPlan AnalyzeStemProjectSeparation(
            IReadOnlyCollection<StemIncomingFileInfo> incomingFiles,
            IReadOnlyCollection<int> existingLineNumbers)
        {
            var plan = new StemProjectSeparationPlan();
            plan.Files.AddRange(incomingFiles);

            // With no files the plan stays empty and ShouldPrompt is false.
            if (incomingFiles.Count == 0)
            {
                return plan;
            }

            var existingLineNumberSet = new HashSet<int>(existingLineNumbers);
            // Groups keep the order in which their keys first appear in the sorted file list. Each
            // group lists its distinct line numbers in ascending order, and its display name comes
            // from its first file.
            var groupedProjects = incomingFiles
                .Select(file => file.ProjectKey)
                .Distinct(StringComparer.Ordinal)
                .ToList()
                .Select(projectKey =>
                {
                    var filesForProject = incomingFiles
                        .Where(file => string.Equals(file.ProjectKey, projectKey, StringComparison.Ordinal))
                        .ToList();

                    return new
                    {
                        ProjectKey = projectKey,
                        ProjectDisplayName = filesForProject.First().ProjectDisplayName,
                        LineNumbers = filesForProject
                            .Select(file => file.LineNumber)
                            .Distinct()
                            .OrderBy(lineNumber => lineNumber)
                            .ToList()
                    };
                })
                .ToList();

            foreach (var group in groupedProjects)
            {
                plan.ProjectSummaries.Add(
                    $"{group.ProjectDisplayName}: {StemImportProjectGroupingHelper.FormatLineNumbers(group.LineNumbers)}");
            }

            // A line number counts as shared only when it occurs in two or more distinct project
            // groups. Repeats within one group do not count.
            plan.SharedIncomingLineNumbers.AddRange(
                groupedProjects
                    .SelectMany(group => group.LineNumbers.Select(lineNumber => new
                    {
                        group.ProjectKey,
                        LineNumber = lineNumber
                    }))
                    .GroupBy(entry => entry.LineNumber)
                    .Where(group => group.Select(entry => entry.ProjectKey).Distinct(StringComparer.Ordinal).Count() > 1)
                    .Select(group => group.Key)
                    .OrderBy(lineNumber => lineNumber));

            // These are incoming line numbers that already exist in the project, whichever group
            // brings them.
            plan.OverlappingExistingLineNumbers.AddRange(
                groupedProjects
                    .SelectMany(group => group.LineNumbers)
                    .Distinct()
                    .Where(existingLineNumberSet.Contains)
                    .OrderBy(lineNumber => lineNumber));

            if (!plan.ShouldPrompt)
            {
                return plan;
            }

            // Renumbering starts just above the highest existing line, or at 1 for a project with
            // no lines, and continues across groups, so each group gets a contiguous block.
            // Example: existing lines are 1, 2 and 5; group A has 1 and 2, and group B has 2.
            // Shared is 2 and overlapping is 1 and 2. The remap gives A 1->6 and 2->7, and gives B
            // 2->8.
            var nextLineNumber = existingLineNumberSet.Count > 0
                ? existingLineNumberSet.Max() + 1
                : 1;

            foreach (var group in groupedProjects)
            {
                var remappedLines = new List<int>();

                // Every line of every group is remapped, including lines that caused no conflict.
                foreach (var originalLineNumber in group.LineNumbers)
                {
                    var mappedLineNumber = nextLineNumber++;
                    // Keys combine the project key with the original line, so the same number in
                    // two groups maps to different targets. ImportSTEMData hands this dictionary
                    // to the importer.
                    plan.LineRemap[StemImportProjectGroupingHelper.BuildProjectLineKey(group.ProjectKey, originalLineNumber)] =
                        mappedLineNumber;
                    remappedLines.Add(mappedLineNumber);
                }

                plan.ProjectRemapSummaries.Add(
                    $"{group.ProjectDisplayName}: {StemImportProjectGroupingHelper.FormatLineNumbers(group.LineNumbers)} -> {StemImportProjectGroupingHelper.FormatLineNumbers(remappedLines)}");
            }

            return plan;
        }

        /// <summary>
        /// Builds the message box text: a heading, then only the conflict sections that have
        /// entries, then the per-group line summaries, then the Yes/No/Cancel meanings that
        /// ImportSTEMData acts on. The lines are joined with the platform newline.
        /// </summary>
        private static string BuildStemProjectSeparationPrompt(StemProjectSeparationPlan plan)
        {
            var prompt = new List<string>
            {
                "STEM/STEMProfiler import detected line-number overlap that can merge unrelated data inside TEMimage.",
                string.Empty
            };

            if (plan.SharedIncomingLineNumbers.Count > 0)
            {
                prompt.Add(
                    $"Multiple incoming STN project groups share line number(s): {StemImportProjectGroupingHelper.FormatLineNumbers(plan.SharedIncomingLineNumbers)}");
            }

            if (plan.OverlappingExistingLineNumbers.Count > 0)
            {
                prompt.Add(
                    $"Incoming data overlaps existing TEMimage line number(s): {StemImportProjectGroupingHelper.FormatLineNumbers(plan.OverlappingExistingLineNumbers)}");
            }

            prompt.Add(string.Empty);
            prompt.Add("Incoming project groups:");

            foreach (var summary in plan.ProjectSummaries)
            {
                prompt.Add($"- {summary}");
            }

            prompt.Add(string.Empty);
            prompt.Add("Yes  - Separate project line numbers. TEMimage will assign each incoming project its own contiguous line range for easier visualization.");
            prompt.Add("No   - Keep the original line numbers and import the data as-is.");
            prompt.Add("Cancel - Abort import.");

            return string.Join(Environment.NewLine, prompt);
        }

        /// <summary>
        /// One record per discovered STB file. StnPath is null when no partner STN exists, and
        /// LineNumber is 9999 when no line number was read.
        /// </summary>
        private sealed record StemIncomingFileInfo(
            string StbPath,
            string? StnPath,
            string ProjectKey,
            string ProjectDisplayName,
            int LineNumber);

        /// <summary>
        /// Holds the analysis results. LineRemap stays empty unless ShouldPrompt is true.
        /// ImportSTEMData passes LineRemap to the importer and appends RenumberSummary to the
        /// result message.
        /// </summary>
        private sealed class StemProjectSeparationPlan
        {
            public List<StemIncomingFileInfo> Files { get; } = new List<StemIncomingFileInfo>();
            public List<string> ProjectSummaries { get; } = new List<string>();
            public List<int> SharedIncomingLineNumbers { get; } = new List<int>();
            public List<int> OverlappingExistingLineNumbers { get; } = new List<int>();
            /// <summary>
            /// Uses ordinal keys built by BuildProjectLineKey; the values are the new line numbers.
            /// </summary>
            public Dictionary<string, int> LineRemap { get; } = new Dictionary<string, int>(StringComparer.Ordinal);
            public List<string> ProjectRemapSummaries { get; } = new List<string>();

            /// <summary>
            /// True when an incoming line number is shared between groups or already exists in the
            /// project. It gates both the prompt and the building of the remap.
            /// </summary>
            public bool ShouldPrompt => SharedIncomingLineNumbers.Count > 0 || OverlappingExistingLineNumbers.Count > 0;

            /// <summary>
            /// Joins one "original -&gt; remapped" entry per group, in group order.
            /// </summary>
            public string RenumberSummary => string.Join("; ", ProjectRemapSummaries);
        }

        /// <summary>
        /// ProjectName is empty and LineNumber is null when the STN file is missing, unreadable or
        /// lacks those keys.
        /// </summary>
        private sealed record StemStnDiscoveryInfo(string ProjectName, int? LineNumber);
    }
}
