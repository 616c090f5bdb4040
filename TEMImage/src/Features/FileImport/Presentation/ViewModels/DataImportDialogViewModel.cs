/*
 * Runs the import dialog. The user picks a folder and, for instruments that need one, a .lin line
 * file. The folder is scanned for STB files, its project name and instrument type are read, and
 * the name is checked for licensing and name clashes before data goes into a new project or is
 * appended to an existing one. Change hooks keep CanImport, CanPick and every command's enabled
 * state in step with this state. Both import paths validate files, may ask about other protocols
 * and line separation, then run the importer off the UI thread under one cancellation source,
 * pushing progress through the dispatcher and raising import events. UpdateInfo sets up the
 * dialog, and NotifyReady must supply the owner window before an auto folder pick can start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using IDispatcher = TEMImage.Shared.Interfaces.IDispatcher;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TEMImage.Features.FileImport.Domain.Entities;
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Features.FileImport.Domain.UseCases.Implementations;
using TEMImage.Features.FileImport.Domain.UseCases.Interfaces;
using TEMImage.Lang;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation;
using TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;
using TEMImage.Shared.Contracts.Workspace;
using TEMImage.Shared.Events.Events.FileImport;
using TEMImage.Shared.Events.Events.Selection;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Localization.Interfaces;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Logging;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI;
using TEMImage.Shared.UI.MessageDialogs;
using static TEMImage.Features.FileImport.Domain.Calculations.StemProjectLineSeparation;

namespace TEMImage.Features.FileImport.Presentation.ViewModels;

public partial class DataImportDialogViewModel : ObservableObject, IUpdateWithInfo
{
    /// <summary>
    /// Static, so every dialog instance shares it. ImportFolder calls Start for each new-project
    /// import, logs ElapsedMs on a failed result, and calls Log with the project name, which fills
    /// {ProjectName} in the template, when it succeeds.
    /// </summary>
    private static readonly TimingMetric ImportMetric =
        new("FileImport", "import", "Imported {ProjectName}", LogLevel.Information, null);

    private readonly IEventSystem _events;
    private readonly IFilePickerService _filePicker;
    private readonly FileSearchUseCase _fileSearcher;
    private readonly IFileValidationUseCase _fileValidation;
    private readonly IImportStbUseCase _importer;
    private readonly IGetProjectInfoUseCase _getProjectInfoUseCase;
    private readonly IProjectSelectionService _projectSelection;
    private readonly IMessageDialog _messageDialog;
    private readonly ILocalizationService _l;
    private readonly ILogger<DataImportDialogViewModel> _logger;
    private readonly ISettingReader<IImportSettings> _importSettings;
    private readonly ISettingReader<ILagCorrectionSettings> _lagCorrectionSettings;
    private readonly IImportLineFileUseCase _lineFileUseCase;
    private readonly IPermissionService _permissionService;
    private readonly IAnalyzeStemLineSeparationUseCase _analyzeLineSeparation;
    private readonly IGetProjectLinesUseCase _getProjectLines;
    private readonly IWorkspacePathProviderContract _workspacePath;
    private readonly IDispatcher _dispatcher;
    /// <summary>
    /// Case-insensitive duplicate checks and unique-name generation both read this cache. It stays
    /// empty until the first LoadExistingProjectsAsync finishes, so until then no name is flagged
    /// as taken.
    /// </summary>
    private List<string> _existingProjectNames = new();
    /// <summary>
    /// Full project records. ImportFolder uses them to map a typed name that already exists to its
    /// project id.
    /// </summary>
    private List<ProjectSelectionItem> _existingProjects = new();
    /// <summary>
    /// Filled by LoadProjectInfoAsync and passed to the importer. Until project info loads it holds
    /// the enum's default value.
    /// </summary>
    private InstrumentType _currentInstrumentType;
    /// <summary>
    /// Target project for append mode. UpdateInfo sets it, or ImportFolder does when the typed name
    /// matches an existing project. A completed import clears it.
    /// </summary>
    private long? _projectId;
    /// <summary>
    /// Set at the end of a successful ImportFolder run. Its finally block snapshots the flag and
    /// resets it, so the next run starts from false.
    /// </summary>
    private bool _importSucceeded;
    /// <summary>
    /// Null until NotifyReady runs, so pickers and dialogs opened earlier get no owner.
    /// </summary>
    private TopLevel? _ownerWindow = null;

    /// <summary>
    /// Yields null when the top level is not a Window, and message dialogs then open without an
    /// owner.
    /// </summary>
    private Window? DialogOwner => _ownerWindow as Window;
    
    #region Observable Properties
    
    /// <summary>
    /// Setting this to a non-blank path starts the folder scan in OnSelectedFolderChanged.
    /// </summary>
    [ObservableProperty] private string? _selectedFolder;

    [ObservableProperty] private string? _instrument;

    [ObservableProperty] private string? _selectedFile;

    [ObservableProperty] private string? _projectName;

    [ObservableProperty] private string? _projectNameError;

    [ObservableProperty] private bool _hasFilesToImport;

    [ObservableProperty] private bool _shouldShowStatus;

    [ObservableProperty] private bool _isImporting;

    [ObservableProperty] private bool _isPicking;

    [ObservableProperty] private bool _isImportComplete;

    [ObservableProperty] private bool _hasErrors;

    /// <summary>
    /// Set from the instrument type. When true, a line file is auto-selected from the folder if
    /// none is chosen yet.
    /// </summary>
    [ObservableProperty] private bool _isLineFileRequired;

    /// <summary>
    /// Starts as true, so import is not blocked before an instrument is known.
    /// </summary>
    [ObservableProperty] private bool _isInstrumentLicensed = true;

    [ObservableProperty] private string? _licenseWarning;

    [ObservableProperty] private double _progressValue;

    [ObservableProperty] private string _progressMessage = string.Empty;

    [ObservableProperty] private string _importButtonText = Resources.Import_ButtonImport;

    [ObservableProperty] private string _cancelButtonText = Resources.Button_Cancel;

    [ObservableProperty] private string _closeButtonText = Resources.Button_Cancel;

    [ObservableProperty] private bool _canClose = true;

    /// <summary>
    /// Assigned in the constructor. Its value feeds SoundingDistance, and its validation state
    /// feeds CanImport.
    /// </summary>
    [ObservableProperty] private SingleNumericSettingViewModel _soundingDistanceSetting;

    /// <summary>
    /// Append mode. When true, duplicate-name checks are skipped and a new folder does not
    /// overwrite the target project's name or instrument.
    /// </summary>
    [ObservableProperty] private bool _importToExisting;

    [ObservableProperty] private string? _lineFileErrors;

    [ObservableProperty] private string? _importSuccessMessage;

    [ObservableProperty] private string? _selectedStbFile;
    
    #endregion

    /// <summary>
    /// All five must hold: STB files found, no import running, a non-blank name, a licensed
    /// instrument, and a valid sounding distance. For example, a blank name alone keeps both import
    /// commands disabled, since each uses this as its CanExecute.
    /// </summary>
    public bool CanImport =>
        HasFilesToImport && IsNotImporting && !string.IsNullOrWhiteSpace(ProjectName) &&
        IsInstrumentLicensed && !SoundingDistanceSetting.HasValidationErrors;

    /// <summary>
    /// Mirrors ProgressValue, which the import code keeps between 0 and 1. It is re-raised from
    /// OnProgressValueChanged.
    /// </summary>
    public double ProgressPercentage => ProgressValue;

    /// <summary>
    /// Re-raised when IsImporting or HasErrors changes, so the status bar stays up after a failure
    /// until the next pick or import clears HasErrors.
    /// </summary>
    public bool StatusBarShouldBeDisplayed => IsImporting || HasErrors;

    public bool IsNotImporting => !IsImporting;

    /// <summary>
    /// Shared by both pick commands, so only one picker can be open and none while an import runs.
    /// </summary>
    public bool CanPick => IsNotImporting && !IsPicking;

    /// <summary>
    /// This and ShowImportToExistingButton never show together, and both hide during an import.
    /// They are re-raised when IsImporting or IsImportComplete changes.
    /// </summary>
    public bool ShowImportButton => !ImportToExisting && IsNotImporting;

    public bool ShowImportToExistingButton => ImportToExisting && IsNotImporting;

    /// <summary>
    /// Stores the dependencies, builds the sounding-distance editor from the processing option's
    /// threshold, and starts loading existing project names without waiting for them.
    /// </summary>
    public DataImportDialogViewModel(
        IFilePickerService filePicker,
        FileSearchUseCase fileSearcher,
        IMessageDialog messageDialog,
        IImportStbUseCase importer,
        IEventSystem events,
        ILogger<DataImportDialogViewModel> logger,
        IGetProjectInfoUseCase getProjectInfoUseCase,
        IProjectSelectionService projectSelection,
        ILocalizationService localization,
        ISettingReader<IImportSettings> importSettings,
        ISettingReader<ILagCorrectionSettings> lagCorrectionSettings,
        IFileValidationUseCase fileValidation,
        IImportLineFileUseCase lineFileUseCase,
        IProcessingOptionsProvider processingOptionsProvider,
        IPermissionService permissionService,
        IAnalyzeStemLineSeparationUseCase analyzeLineSeparation,
        IGetProjectLinesUseCase getProjectLines,
        IWorkspacePathProviderContract workspacePath,
        IDispatcher dispatcher)
    {
        _filePicker = filePicker;
        _fileSearcher = fileSearcher;
        _importer = importer;
        _events = events;
        _logger = logger;
        _getProjectInfoUseCase = getProjectInfoUseCase;
        _projectSelection = projectSelection;
        _importSettings = importSettings;
        _lagCorrectionSettings = lagCorrectionSettings;
        _fileValidation = fileValidation;
        _lineFileUseCase = lineFileUseCase;
        _messageDialog = messageDialog;
        _l = localization;
        _permissionService = permissionService;
        _analyzeLineSeparation = analyzeLineSeparation;
        _getProjectLines = getProjectLines;
        _workspacePath = workspacePath;
        _dispatcher = dispatcher;

        // Create the sounding distance setting
        var distanceOption = processingOptionsProvider.GetDistanceThreshold();
        // Falls back to English text when the option has a blank name or description.
        var stationIntervalLabel = string.IsNullOrWhiteSpace(distanceOption.Name)
            ? "Station interval (meters)"
            : distanceOption.Name;
        var stationIntervalDescription = string.IsNullOrWhiteSpace(distanceOption.Description)
            ? "Raw measurements within this distance will be grouped together to create a sounding"
            : distanceOption.Description;
        // The cast assumes the generator returns a numeric single-setting view model for this
        // value. Any other type throws InvalidCastException here.
        SoundingDistanceSetting =
            (SingleNumericSettingViewModel)SettingsEditorGenerator.CreateSingleSettingViewModel(
                distanceOption.Value,
                stationIntervalLabel,
                stationIntervalDescription,
                distanceOption.MinValue,
                distanceOption.MaxValue,
                false);
        // Display switches for the compact spinner editor used inside the dialog.
        SoundingDistanceSetting.ShowLabel = false;
        SoundingDistanceSetting.UseCompactEditor = true;
        SoundingDistanceSetting.AllowSpin = true;
        SoundingDistanceSetting.ShowButtonSpinner = true;
        // Any property change on the setting, including a change in its validation state,
        // re-evaluates CanImport and the import commands.
        SoundingDistanceSetting.PropertyChanged += OnSettingChange;

        // Fire and forget. The method catches its own exceptions, and until it completes duplicate
        // names are not detected.
        _ = LoadExistingProjectsAsync();
    }

    /// <summary>
    /// Reacts to every property name rather than just Value, because CanImport also reads
    /// HasValidationErrors.
    /// </summary>
    private void OnSettingChange(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(CanImport));
        ImportFolderCommand.NotifyCanExecuteChanged();
        ImportIntoExistingProjectCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedFolderChanged(string? value)
    {
        // Blank values are ignored, which lets the reset after a completed import clear the folder
        // without starting a new scan.
        if (string.IsNullOrWhiteSpace(value))
            return;

        // A new folder starts a fresh round, so the completed state is dropped.
        IsImportComplete = false;
        var stbFiles = _fileSearcher.FindStbFiles(value);
        HasFilesToImport = stbFiles.Any();
        ImportFolderCommand.NotifyCanExecuteChanged();
        ImportIntoExistingProjectCommand.NotifyCanExecuteChanged();
        // In append mode the target project's info is already loaded, and reading the folder would
        // overwrite its name and instrument.
        if (!ImportToExisting)
        {
            // Async void, so this returns at once and fills Instrument, ProjectName and the line
            // file later.
            LoadProjectInfoAsync(value);
        }
    }

    partial void OnProjectNameChanged(string? value)
    {
        // Validation runs first so the error is current before CanImport and the commands are
        // re-evaluated.
        ValidateProjectName(value);
        OnPropertyChanged(nameof(CanImport));
        ImportFolderCommand.NotifyCanExecuteChanged();
        ImportIntoExistingProjectCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Re-raises CanImport and command state whenever the duplicate-name error appears or clears.
    /// </summary>
    partial void OnProjectNameErrorChanged(string? value)
    {
        OnPropertyChanged(nameof(CanImport));
        ImportFolderCommand.NotifyCanExecuteChanged();
        ImportIntoExistingProjectCommand.NotifyCanExecuteChanged();
    }

    partial void OnHasFilesToImportChanged(bool value)
    {
        OnPropertyChanged(nameof(CanImport));
        ImportFolderCommand.NotifyCanExecuteChanged();
        ImportIntoExistingProjectCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsImportingChanged(bool value)
    {
        // While importing, the secondary button cancels and the close button minimizes. When idle,
        // the secondary button reads Minimize and the close button reads Cancel.
        ImportButtonText = value ? _l["Import_ButtonImporting"] : _l["Import_ButtonImport"];
        CancelButtonText = value ? _l["Button_Cancel"] : _l["Button_Minimize"];
        CloseButtonText = value ? _l["Button_Minimize"] : _l["Button_Cancel"];
        // CanClose is false while importing.
        CanClose = !value;
        // Every computed property that reads IsImporting is re-raised, and every command's
        // CanExecute is refreshed. The Cancel command's CanExecute is IsImporting itself, so it is
        // enabled only during an import.
        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(IsNotImporting));
        OnPropertyChanged(nameof(ShowImportButton));
        OnPropertyChanged(nameof(ShowImportToExistingButton));
        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(IsNotImporting));
        OnPropertyChanged(nameof(StatusBarShouldBeDisplayed));
        OnPropertyChanged(nameof(CanPick));
        ImportFolderCommand.NotifyCanExecuteChanged();
        ImportIntoExistingProjectCommand.NotifyCanExecuteChanged();
        PickFolderCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        CloseCommand.NotifyCanExecuteChanged();
        PickLineFileCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsPickingChanged(bool value)
    {
        // Both pick commands share CanPick, so both refresh together.
        OnPropertyChanged(nameof(CanPick));
        PickFolderCommand.NotifyCanExecuteChanged();
        PickLineFileCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsImportCompleteChanged(bool value)
    {
        // Button visibility is refreshed for both the true and the false change.
        OnPropertyChanged(nameof(ShowImportButton));
        OnPropertyChanged(nameof(ShowImportToExistingButton));
        // Only the switch to true resets the form. Setting it to false at the start of an import
        // or on Close leaves the fields alone.
        if (!value)
            return;

        // Built before ProjectName is cleared below, because the message embeds the name.
        ImportSuccessMessage = _l.GetString("Import_ProjectImportedSuccessfully", ProjectName ?? string.Empty);
        // Clearing the folder hits the blank-value guard in OnSelectedFolderChanged, and clearing
        // the name also clears its error. Append mode and the target id are dropped, so the next
        // use starts as a new-project import.
        SelectedFolder = null;
        SelectedFile = null;
        ProjectName = null;
        Instrument = null;
        HasFilesToImport = false;
        LineFileErrors = null;
        IsLineFileRequired = false;
        IsInstrumentLicensed = true;
        LicenseWarning = null;
        _projectId = null;
        ImportToExisting = false;
    }

    partial void OnHasErrorsChanged(bool value)
    {
        // Keeps the status bar visible after a failure once IsImporting has gone false.
        OnPropertyChanged(nameof(StatusBarShouldBeDisplayed));
    }

    partial void OnIsInstrumentLicensedChanged(bool value)
    {
        // A change in licensing toggles CanImport and both import commands.
        OnPropertyChanged(nameof(CanImport));
        ImportFolderCommand.NotifyCanExecuteChanged();
        ImportIntoExistingProjectCommand.NotifyCanExecuteChanged();
    }

    partial void OnProgressValueChanged(double value)
    {
        // Keeps the ProgressPercentage binding in step with the raw value.
        OnPropertyChanged(nameof(ProgressPercentage));
    }

    private double SoundingDistance
    {
        // The setting stores its value boxed. Anything that is not a double, including null, reads
        // as 0.0. For example, a boxed 25.0 gives 25.0 and null gives 0.0.
        get => SoundingDistanceSetting.Value is double d ? d : 0.0;
    }

    /// <summary>
    /// RequestClose is raised after a successful import and when the dialog is closed while idle.
    /// RequestMinimize is raised when Close is used during an import, so the import keeps running.
    /// The view subscribes to both.
    /// </summary>
    public event Action? RequestClose;
    public event Action? RequestMinimize;

    /// <summary>
    /// Cancels the in-progress import.
    /// </summary>
    public void CancelImport()
    {
        // The source is non-null only between the start of an import and its finally block, so
        // outside that window this does nothing.
        _cancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// Runs at construction, before each ImportFolder and after each import, so names created by
    /// the last import count as taken.
    /// </summary>
    internal async Task LoadExistingProjectsAsync()
    {
        try
        {
            // Both caches are replaced together from one result. A failure is only logged and
            // leaves the previous lists in place.
            var projects = await _projectSelection.GetAllProjectsAsync();
            _existingProjects = projects.ToList();
            _existingProjectNames = projects.Select(p => p.ProjectName).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load existing projects for validation");
        }
    }

    private async Task ShowImportSummaryAsync(
        int importedFiles, int skippedFiles, IReadOnlyList<string> importErrors,
        int coveredRecords = 0,
        IReadOnlyList<StationRenumbering>? renumberings = null,
        IReadOnlyList<string>? warnings = null)
    {
        // The imported count always comes first. Each later section is added only when it has
        // something to say, in this order: skipped files, records inside existing coverage,
        // renumbered stations, warnings, errors.
        var lines = new List<string> { _l.GetString("Import_SummaryImported", importedFiles) };
        if (skippedFiles > 0) lines.Add(_l.GetString("Import_SummarySkippedFiles", skippedFiles));
        if (coveredRecords > 0) lines.Add(_l.GetString("Import_SummarySkippedRecords", coveredRecords));
        // Each renumbering becomes one line giving the file, line number, requested station and
        // assigned station, under a shared header.
        if (renumberings is { Count: > 0 })
        {
            lines.Add(_l["Import_SummaryRenumberedStations"]);
            lines.AddRange(renumberings.Select(renumbering => _l.GetString(
                "Import_SummaryRenumberedStation",
                renumbering.FileName,
                renumbering.LineNumber,
                renumbering.RequestedStationNumber,
                renumbering.AssignedStationNumber)));
        }
        if (warnings is { Count: > 0 })
        {
            lines.Add(_l["Import_SummaryWarnings"]);
            lines.AddRange(warnings);
        }
        if (importErrors.Count > 0)
        {
            lines.Add(_l["Import_SummaryErrors"]);
            lines.AddRange(importErrors);
        }

        // All sections go into one message, one entry per line. For example, 3 imported and 1
        // skipped gives exactly two lines.
        await _messageDialog.ShowAsync(DialogOwner, _l["Import_SummaryTitle"], string.Join('\n', lines));
    }

    /// <summary>
    /// Non-blocking notices about problems the import works around on its own
    /// (e.g. a STEM Transmitter acquisition mode instead of the project format).
    /// Shown alongside the result summary instead of interrupting with a prompt.
    /// </summary>
    private IReadOnlyList<string> GetValidationWarnings(FileValidationResult files)
    {
        // An empty list means nothing was worked around. Callers use the count to decide whether a
        // summary or extra text is needed.
        var warnings = new List<string>();
        // One message per transmitter-only or receiver-only file, showing only the file name and
        // not the full path.
        foreach (var path in files.Tem2GoTransmitterOnlyFiles)
        {
            warnings.Add(_l.GetString("Import_FileTxOnlySkipped", Path.GetFileName(path)));
        }

        foreach (var path in files.Tem2GoReceiverOnlyFiles)
        {
            warnings.Add(_l.GetString("Import_FileRxOnlySkipped", Path.GetFileName(path)));
        }

        // Files with too few data stacks are folded into a single message as a comma-separated
        // list of names.
        if (files.EmptyFiles.Count > 0)
        {
            warnings.Add(_l.GetString("Import_FilesWithTooFewDataStacksSkipped", string.Join(", ", files.EmptyFiles.Select(Path.GetFileName))));
        }

        // Missing merged files are reported by base name in one combined message.
        if (files.MissingTem2GoMergedBasenames.Count > 0)
        {
            warnings.Add(_l.GetString("Import_Tem2GoMergedFileMissing", string.Join(", ", files.MissingTem2GoMergedBasenames)));
        }

        return warnings;
    }

    /// <summary>
    /// Enabled only while IsImporting is true. It trips the shared token that the background import
    /// and Task.Run both observe, then relabels the button until the run ends.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsImporting))]
    private void Cancel()
    {
        if (IsImporting)
        {
            _cancellationTokenSource?.Cancel();
            CancelButtonText = Resources.Import_Canceling;
        }
        else
        {
            RequestClose?.Invoke();
        }
    }

    /// <summary>
    /// While an import runs, closing only minimizes, so the work continues. When idle, the
    /// completed flag is cleared first. Setting it to false does not reset the form.
    /// </summary>
    [RelayCommand]
    private void Close()
    {
        if (IsImporting)
        {
            RequestMinimize?.Invoke();
        }
        else
        {
            IsImportComplete = false;
            RequestClose?.Invoke();
        }
    }

    /// <summary>
    /// Async void, so every failure has to be caught and logged here or it would escape to the
    /// dispatcher. The instrument is applied first because licensing and the line-file requirement
    /// both depend on it.
    /// </summary>
    private async void LoadProjectInfoAsync(string folderPath)
    {
        try
        {
            var (projectName, instrumentType) = await _getProjectInfoUseCase.GetProjectInformation(folderPath);
            _currentInstrumentType = instrumentType;
            Instrument = instrumentType.ToString();
            UpdateLicenseState(instrumentType);
            IsLineFileRequired = RequiresLineFile(instrumentType);
            // A name the user has already typed is kept. Otherwise the folder's name is made
            // unique against the cache, so "Survey" becomes "Survey (1)" when "Survey" exists.
            if (string.IsNullOrWhiteSpace(ProjectName) && !string.IsNullOrWhiteSpace(projectName))
            {
                ProjectName = GenerateUniqueProjectName(projectName);
            }

            // Auto-pick a line file when required and none is selected yet
            if (IsLineFileRequired && string.IsNullOrWhiteSpace(SelectedFile))
            {
                // Runs after IsLineFileRequired is set, so only instruments that use line files
                // get a line file auto-selected.
                await AutoSelectLineFileAsync(folderPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load project information from folder {FolderPath}", folderPath);
        }
    }

    /// <summary>
    /// Loads the name and instrument of the append target. The name always overwrites ProjectName,
    /// because in append mode the name is not user input.
    /// </summary>
    private async void LoadProjectInfoAsync(long projectId)
    {
        try
        {
            var (projectName, instrumentType) = await _getProjectInfoUseCase.GetProjectInformation(projectId);
            _currentInstrumentType = instrumentType;
            Instrument = instrumentType.ToString();
            UpdateLicenseState(instrumentType);
            IsLineFileRequired = RequiresLineFile(instrumentType);
            // Duplicate validation stays quiet for this name only if ImportToExisting is already
            // true. UpdateInfo sets it before calling here.
            ProjectName = projectName;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load project information of existing project {ProjectId}", projectId);
        }
    }

    private bool RequiresLineFile(InstrumentType instrumentType)
    {
        // Delegates to the instrument type's own rule, so IsLineFileRequired follows that rule.
        return instrumentType.UsesLineFiles();
    }

    private void UpdateLicenseState(InstrumentType instrumentType)
    {
        // Instruments that need no permission are always licensed and carry no warning.
        if (instrumentType.GetRequiredLicensePermission() is null)
        {
            IsInstrumentLicensed = true;
            LicenseWarning = null;
            return;
        }

        // Otherwise the permission service decides. A false result disables importing through
        // CanImport and shows a warning that names the instrument.
        IsInstrumentLicensed = _permissionService.IsInstrumentLicensed(instrumentType);
        LicenseWarning = IsInstrumentLicensed
            ? null
            : string.Format(Resources.Import_InstrumentNotLicensed, instrumentType);
    }

    private async Task AutoSelectLineFileAsync(string folderPath)
    {
        try
        {
            // Only the folder's top level is searched.
            var linFiles = Directory.GetFiles(folderPath, "*.lin");
            // With no .lin files, the selection stays empty and the user can still pick one by
            // hand.
            if (linFiles.Length == 0)
                return;

            string? chosen;
            // A single file is taken without asking. With several, the user picks a name, which is
            // matched back to its full path case-insensitively.
            if (linFiles.Length == 1)
            {
                chosen = linFiles[0];
            }
            else
            {
                var names = linFiles.Select(Path.GetFileName).Where(n => n != null).ToList()!;
                var result = await _messageDialog.ShowSelectionAsync(
                    DialogOwner,
                    _l["Import_SelectLineFile"], names!,
                    _l["Button_Select"], _l["Button_Cancel"]);
                // A cancelled or blank choice leaves the line file unset.
                if (string.IsNullOrWhiteSpace(result)) return;
                chosen = linFiles.FirstOrDefault(f => string.Equals(Path.GetFileName(f), result, StringComparison.OrdinalIgnoreCase));
                if (chosen == null) return;
            }

            // Validation errors do not block the selection. The file is kept, and its errors are
            // shown through LineFileErrors, one per line.
            var validationResult = _lineFileUseCase.ValidateLineFile(chosen);
            SelectedFile = chosen;
            var errors = validationResult.Error();
            LineFileErrors = errors != null ? string.Join('\n', errors) : null;
            OnPropertyChanged(nameof(CanImport));
            ImportFolderCommand.NotifyCanExecuteChanged();
            ImportIntoExistingProjectCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex)
        {
            // Failures such as an unreadable folder are logged and the dialog carries on without a
            // line file.
            _logger.LogWarning(ex, "Failed to auto-detect line files in {FolderPath}", folderPath);
        }
    }

    private void ValidateProjectName(string? projectName)
    {
        // Appending to an existing project is meant to reuse its name, so no error is raised in
        // that mode.
        if (ImportToExisting)
        {
            ProjectNameError = null;
            return;
        }

        // Blank names get no error text. CanImport already rejects them.
        if (string.IsNullOrWhiteSpace(projectName))
        {
            ProjectNameError = null;
            return;
        }

        // The check is case-insensitive against the last loaded cache. For example, "survey" is
        // flagged when "Survey" exists.
        var isDuplicate =
            _existingProjectNames.Contains(projectName, StringComparer.OrdinalIgnoreCase);
        ProjectNameError = isDuplicate ? _l["Import_ProjectNameExists"] : null;
    }

    [RelayCommand(CanExecute = nameof(CanPick))]
    private async Task PickFolderAsync()
    {
        // Guards against re-entry. Setting IsPicking also disables both pick commands through
        // CanPick.
        if (IsPicking) return;
        IsPicking = true;
        try
        {
            var result = await _filePicker.PickFolderAsync(_ownerWindow);
            // A cancelled picker returns blank and leaves the previous folder and error state
            // alone. Picking the same folder again does not rescan, because the generated setter
            // skips unchanged values.
            if (!string.IsNullOrWhiteSpace(result))
            {
                HasErrors = false;
                SelectedFolder = result;
            }
        }
        finally
        {
            // The flag is reset even if the picker throws.
            IsPicking = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanPick))]
    private async Task PickLineFileAsync()
    {
        // The same guard as the folder pick. Here IsPicking is set inside the try, so the finally
        // always clears it.
        if (IsPicking) return;
        string? path;
        try
        {
            IsPicking = true;
            // Opens in the selected folder, filtered to .lin files, and takes only the first
            // result.
            var filePath = await _filePicker.PickFilesAsync(new FilePickOptions
            {
                Title = _l["Import_SelectLineFile"],
                Patterns = ["*.lin"],
                AllowMultiple = false,
                DefaultDirectory = SelectedFolder
            }, _ownerWindow);
            path = filePath?.FirstOrDefault()?.Path;
        }
        finally
        {
            IsPicking = false;
        }

        // A cancelled pick leaves the current line file and its errors unchanged.
        if (string.IsNullOrWhiteSpace(path)) return;

        // As with auto-selection, the file is stored even when validation reports errors.
        var validationResult = _lineFileUseCase.ValidateLineFile(path);
        SelectedFile = path;
        var errors = validationResult.Error();
        LineFileErrors = errors != null ? string.Join('\n', errors) : null;

        OnPropertyChanged(nameof(CanImport));
        ImportFolderCommand.NotifyCanExecuteChanged();
        ImportIntoExistingProjectCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task ImportIntoExistingProjectAsync()
    {
        // Use the project ID set when the dialog was opened
        if (!_projectId.HasValue)
            return;

        // Without a target id, set by UpdateInfo or ImportFolder, this command does nothing.
        await ImportIntoExistingProjectCoreAsync(_projectId.Value);
    }

    /// <summary>
    /// The append path. It validates the folder against the target project, settles the prompts,
    /// then runs the append and, if confirmed, imports other protocol groups as new projects.
    /// Import state is set only after every prompt, so cancelling any prompt leaves the dialog
    /// idle.
    /// </summary>
    private async Task ImportIntoExistingProjectCoreAsync(long projectId)
    {
        if (string.IsNullOrEmpty(SelectedFolder))
            return;

        // Splits the folder's files relative to the project. Files the project already holds are
        // counted as skipped for the summary.
        var validFiles = await _fileValidation.ValidateFilesForProject(SelectedFolder, projectId);
        var validationWarnings = GetValidationWarnings(validFiles);
        var skippedFiles = validFiles.AlreadyImportedFiles.Count;

        // Stays null when no question is asked. Only Yes later imports the other protocol groups.
        DialogButtonEnum? importAll = null;

        if (validFiles is not null)
        {
            // No file fits this project. With no other protocols either, the user gets a summary
            // of what was skipped or warned about, or else a "no valid files" message, and nothing
            // is imported.
            if (validFiles.NoFiles)
            {
                if (validFiles.ProtocolCount == 0)
                {
                    if (skippedFiles > 0 || validationWarnings.Count > 0)
                    {
                        await ShowImportSummaryAsync(0, skippedFiles, [], warnings: validationWarnings);
                        return;
                    }

                    await _messageDialog.ShowAsync(DialogOwner, Resources.Import_NoValidFiles,
                        string.Format(Resources.Import_NoValidProjectFiles, ProjectName ?? string.Empty));
                    return;
                }

                // Other protocols exist. Yes imports them as separate projects, No carries on with
                // an empty append, and Cancel stops.
                var message = string.Format(Resources.Import_NoValidProjectFiles, ProjectName ?? string.Empty);
                message += "\n" + string.Format(Resources.Import_MultipleProtocolOption, validFiles.ProtocolCount);
                var result = await _messageDialog.ShowAsync(DialogOwner, Resources.Import_NoValidFiles, message, new[] { DialogButtonEnum.Yes, DialogButtonEnum.No,  DialogButtonEnum.Cancel });

                importAll = result;
                if (importAll == DialogButtonEnum.Cancel)
                    return;
            }
            else if (validFiles.MultipleProtocols)
            {
                // The same three-way choice when the folder mixes this project's files with other
                // protocols.
                var result = await _messageDialog.ShowAsync(DialogOwner, Resources.Import_MultipleProtocolsDialogTitle,
                    string.Format(Resources.Import_MultipleProtocolOption, validFiles.ProtocolCount), new[] { DialogButtonEnum.Yes, DialogButtonEnum.No, DialogButtonEnum.Cancel });

                importAll = result;
                if (importAll == DialogButtonEnum.Cancel)
                    return;
            }
        }

        // The target id is passed so lines already in the project count as overlaps.
        var (lineSeparationCancelled, lineSeparation) =
            await ResolveLineSeparationAsync(validFiles, importAll, projectId);
        if (lineSeparationCancelled)
            return;

        HasErrors = false;
        IsImportComplete = false;
        IsImporting = true;
        // A fresh source for each run. The finally block disposes it and sets it back to null.
        _cancellationTokenSource = new CancellationTokenSource();

        try
        {
            // Captured once so the final events name the workspace the import started in. Blank
            // when there is none.
            var workspaceScope = _workspacePath.CurrentPath ?? string.Empty;
            _events.Raise(new ImportStartedEvent(ProjectName, DateTime.UtcNow, projectId), nameof(ImportIntoExistingProjectCoreAsync));

            // Progress posts to the context it was created on, and the callback also goes through
            // the dispatcher, so properties and non-final progress events are always updated on
            // the UI thread.
            var progress = new Progress<(double Value, string Message)>(r =>
                _dispatcher.Post(() =>
                {
                    ProgressValue = r.Value;
                    ProgressMessage = r.Message;
                    _events.Raise(new ImportProgressEvent(false, r.Value, r.Message, null, null, null, null),
                        nameof(ImportIntoExistingProjectCoreAsync));
                }));

            ProgressMessage = Resources.Import_StartingImport;
            ProgressValue = 0;

            // Estimate progress based on how many files import into this project plus any additional groups.
            int maxCount = Math.Max(1, validFiles.GetNumberOfFiles(importAll == DialogButtonEnum.Yes));
            double fileProgress = (double)1 / maxCount;
            int currentCount = 1; // Files processed so far
            
            var matchingFiles = validFiles.ValidCurrentProjectFiles?.ToList() ?? new List<string>();
            var importedFiles = 0;
            var coveredRecords = 0;
            IReadOnlyList<StationRenumbering> stationRenumberings = Array.Empty<StationRenumbering>();
            var importWarnings = new List<string>(validationWarnings);
            var importErrors = new List<string>();
            if (matchingFiles.Count > 0)
            {
                // Values bound to the UI are copied before Task.Run, so the background work never
                // reads view-model properties.
                var selectedLineFile = SelectedFile;
                var appendInstrument = _currentInstrumentType;
                var appendLagSettings = _lagCorrectionSettings.Value;
                var appendImportSettings = _importSettings.Value;
                var appendSoundingDistance = SoundingDistance;
                var appendToken = _cancellationTokenSource.Token;

                var appendResult = await Task.Run(
                    () => _importer.ImportIntoProjectAsync(
                        projectId,
                        matchingFiles,
                        selectedLineFile,
                        appendInstrument,
                        appendLagSettings,
                        appendImportSettings,
                        appendSoundingDistance,
                        lineSeparation,
                        progress,
                        appendToken),
                    appendToken);

                // An error result becomes an exception, so it takes the general failure path with
                // its log entry and error dialog.
                var appendError = appendResult.Error();
                if (appendError != null)
                    throw new InvalidOperationException(appendError);

                var summary = appendResult.Value;
                importedFiles = summary.FilesImported;
                coveredRecords = summary.RecordsInExistingCoverage;
                stationRenumberings = summary.Renumberings;
                importWarnings.AddRange(summary.Warnings);
                importErrors.AddRange(summary.FileErrors);
                // After the append, progress jumps to the share of files done, capped at 1. For
                // example, 3 of 5 files give 0.6.
                ProgressValue = Math.Min(1, fileProgress * matchingFiles.Count);
                currentCount += matchingFiles.Count;
            }

            if (importAll == DialogButtonEnum.Yes)
            {
                // A local copy of the names, grown with each new name, so two groups in one run
                // can't pick the same name.
                var existingProjectNames = new List<string>(_existingProjectNames);
                var projectNumber = 1;
                foreach (var (projectType, projectFiles) in validFiles.GetOtherProjectFiles())
                {
                    var instrumentType = projectType;
                    // Each group is named after the current project with a running number, then
                    // made unique. For example, "Survey" with "Survey (1)" taken gives "Survey (1)
                    // (1)" for the first group.
                    var projectName = GenerateUniqueProjectName((ProjectName ?? string.Empty) + $" ({projectNumber++})", existingProjectNames);
                    existingProjectNames.Add(projectName);
                    // Awaited directly rather than through Task.Run, with no line file, and it
                    // shares the run's cancellation token.
                    var result = await _importer.ImportProjectAsync(
                        projectFiles,
                        projectName,
                        instrumentType,
                        string.Empty,
                        _lagCorrectionSettings.Value,
                        _importSettings.Value,
                        SoundingDistance,
                        null,
                        lineSeparation,
                        cancellationToken: _cancellationTokenSource.Token);
                    // A failed group asks the user whether to go on. Choosing Cancel throws, which
                    // leads to the cancelled path and skips the remaining groups.
                    if (result.IsError)
                    {
                        // Show a dialog that asks the user whether the import should continue or be cancelled
                        if (await _messageDialog.ShowAsync(
                                DialogOwner,
                                result.ErrorMessage,
                                _l.GetString("Import_FailedWithError", result.ErrorMessage),
                                new[] { DialogButtonEnum.Ok, DialogButtonEnum.Cancel }) ==
                            DialogButtonEnum.Cancel)
                            throw new OperationCanceledException();
                    }
                    else if (result.HasWarnings)
                    {
                        importWarnings.Add(result.WarningMessage!);
                    }

                    // Advances by the group's share of files and reports through progress, so the
                    // UI update and progress event happen on the dispatcher.
                    ProgressValue = Math.Min(1, (double)ProgressValue + fileProgress * projectFiles.Count);
                    ProgressMessage =
                        string.Format(Resources.Import_ProgressFormat, projectName, currentCount, maxCount);
                    currentCount += projectFiles.Count;
                    ((IProgress<(double Value, string Message)>)progress).Report((ProgressValue, ProgressMessage));
                }
            }

            // The final event carries the project id and workspace scope. The next event asks the
            // view to select the first section of the target project.
            ProgressValue = 1;
            ProgressMessage = _l["Import_Completed"];
            _events.Raise(new ImportProgressEvent(true, 1.0, ProgressMessage, null, ProjectName, projectId, workspaceScope), nameof(ImportIntoExistingProjectCoreAsync));
            _events.Raise(new SelectFirstSectionRequestEvent((int)projectId, workspaceScope, true), nameof(ImportIntoExistingProjectCoreAsync));

            // Completing the import resets the form, clearing ProjectName. The events above use
            // the name first, and the summary below uses only local values.
            IsImportComplete = true;
            IsImporting = false;
            // The names are reloaded before the summary so newly created projects count as taken.
            await LoadExistingProjectsAsync();
            await ShowImportSummaryAsync(importedFiles, skippedFiles, importErrors, coveredRecords, stationRenumberings, importWarnings);
            RequestClose?.Invoke();
        }
        catch (OperationCanceledException)
        {
            // On cancellation the dialog stays open with a cancelled status. The form is not
            // reset.
            _logger.LogInformation("Import into project {ProjectId} cancelled", projectId);
            ProgressMessage = _l["Import_Cancelled"];
            ProgressValue = 0;
            _events.Raise(new ImportProgressEvent(true, 0.0, ProgressMessage), nameof(ImportIntoExistingProjectCoreAsync));
        }
        catch (Exception ex)
        {
            // Any other failure sets HasErrors, which keeps the status bar showing, and reports
            // the exception message in a dialog.
            _logger.LogError(ex, "Import into project {ProjectId} failed", projectId);
            ProgressMessage = _l.GetString("Import_FailedWithMessage", ex.Message);
            ProgressValue = 0;

            HasErrors = true;
            _events.Raise(new ImportProgressEvent(true, 0.0, ProgressMessage), nameof(ImportIntoExistingProjectCoreAsync));

            await _messageDialog.ShowAsync(DialogOwner, _l["Import_Error"],
                _l.GetString("Import_FailedWithError", ex.Message));
        }
        finally
        {
            // Runs on every exit path, even though the success path has already cleared the flag.
            IsImporting = false;
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }

    /// <summary>
    /// Non-null only while an import runs. CancelImport and the Cancel command both cancel through
    /// it.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;

    /// <summary>
    /// The new-project path. If the typed name already exists, it switches to the append path for
    /// that project. Otherwise it validates the folder, settles the prompts, and imports one
    /// project, or one per protocol group when the user says Yes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task ImportFolder()
    {
        if (string.IsNullOrWhiteSpace(SelectedFolder) || string.IsNullOrWhiteSpace(ProjectName))
            return;

        // The cache is refreshed first so a project created elsewhere since the dialog opened is
        // found.
        await LoadExistingProjectsAsync();
        var existingProject = _existingProjects.FirstOrDefault(project =>
            string.Equals(project.ProjectName, ProjectName, StringComparison.OrdinalIgnoreCase));
        if (existingProject != null)
        {
            // The id is recorded before the append path runs, so that path and the later reset use
            // the matched project.
            _projectId = existingProject.ProjectId;
            await ImportIntoExistingProjectCoreAsync(existingProject.ProjectId);
            return;
        }

        // Validates without a target project, so nothing is counted as already imported.
        var validFiles = await _fileValidation.ValidateFiles(SelectedFolder);
        var validationWarnings = GetValidationWarnings(validFiles);
        DialogButtonEnum? importAll = null;
        if (validFiles is not null)
        {
            if (validFiles.NoFiles)
            {
                // With no valid files and no other protocols, the warnings are shown with the "no
                // valid files" message and nothing is imported.
                if (validFiles.ProtocolCount == 0)
                {
                    var emptyMessage = string.Format(Resources.Import_NoValidProjectFiles, ProjectName ?? string.Empty);
                    if (validationWarnings.Count > 0)
                    {
                        emptyMessage += "\n\n" + string.Join('\n', validationWarnings);
                    }

                    await _messageDialog.ShowAsync(DialogOwner, Resources.Import_NoValidFiles, emptyMessage);
                    return;
                }

                // Other protocols exist. Yes imports each group as its own project, No continues
                // with the current project only, and Cancel stops.
                var message = string.Format(Resources.Import_NoValidProjectFiles, ProjectName ?? string.Empty);
                message += "\n" + string.Format(Resources.Import_MultipleProtocolOption, validFiles.ProtocolCount);
                var result = await _messageDialog.ShowAsync(DialogOwner, Resources.Import_NoValidFiles, message,
                    new[] { DialogButtonEnum.Yes, DialogButtonEnum.No, DialogButtonEnum.Cancel });

                importAll = result;
                if (importAll == DialogButtonEnum.Cancel)
                    return;
            }
            else if (validFiles.MultipleProtocols)
            {
                var result = await _messageDialog.ShowAsync(DialogOwner, Resources.Import_MultipleProtocolsDialogTitle,
                    string.Format(Resources.Import_MultipleProtocolOption, validFiles.ProtocolCount), new[] { DialogButtonEnum.Yes, DialogButtonEnum.No, DialogButtonEnum.Cancel });

                importAll = result;
                if (importAll == DialogButtonEnum.Cancel)
                    return;
            }
        }

        // No project id is passed, so only overlaps among the incoming groups can trigger the
        // prompt.
        var (lineSeparationCancelled, lineSeparation) =
            await ResolveLineSeparationAsync(validFiles, importAll);
        if (lineSeparationCancelled)
            return;

        HasErrors = false;
        IsImportComplete = false;
        IsImporting = true;
        _cancellationTokenSource = new CancellationTokenSource();

        try
        {
            // The start event carries no project id, because the project does not exist yet.
            _events.Raise(new ImportStartedEvent(ProjectName, DateTime.UtcNow), nameof(ImportFolder));

            var progress = new Progress<(double Value, string Message)>(r =>
                _dispatcher.Post(() =>
                {
                    ProgressValue = r.Value;
                    ProgressMessage = r.Message;
                    _events.Raise(new ImportProgressEvent(false, r.Value, r.Message),
                        nameof(ImportFolder));
                }));

            ProgressMessage = _l["Import_Starting"];
            ProgressValue = 0;

            // Snapshot taken on the UI thread, so the background importer reads only these copies.
            // A missing line file is passed as an empty path.
            var folderPath = SelectedFolder;
            var projectName = ProjectName;
            var lineFilePath = SelectedFile ?? string.Empty;
            var ct = _cancellationTokenSource.Token;
            var instrumentType = _currentInstrumentType;
            var lagSettings = _lagCorrectionSettings.Value;
            var importSettings = _importSettings.Value;
            var distance = SoundingDistance;

            _logger.LogInformation("Importing {ProjectName} from {FolderPath}", projectName, folderPath);
            var importTiming = ImportMetric.Start();
            // The name reported in the final event. In group mode it becomes the first generated
            // group's name.
            var completedProjectName = projectName;
            Error? result;
            if (importAll == DialogButtonEnum.Yes)
            {
                List<string> existingProjectNames = new(_existingProjectNames);
                List<ProjectImportInfo> projectImportInfos = new();
                foreach (var group in validFiles)
                {
                    // Each group's name gets its instrument type appended and is then made unique.
                    // For example, "Survey" for instrument X becomes "Survey (X)", or "Survey (X)
                    // (1)" if that is taken.
                    var nextProjectName =
                        GenerateUniqueProjectName(projectName, existingProjectNames, group.Value.Item1);
                    existingProjectNames.Add(nextProjectName);
                    projectImportInfos.Add(new(nextProjectName, group.Value.Item1, group.Value.Item2));
                }

                if (projectImportInfos.Count > 0)
                {
                    completedProjectName = projectImportInfos[0].ProjectName;
                }

                // All groups go to the importer in one call and share the line file and settings.
                result = await Task.Run(() => _importer.ImportProjectsAsync(projectImportInfos, lineFilePath, lagSettings, importSettings,
                    distance, progress, lineSeparation, ct), ct);
            }
            else
            {
                result = await Task.Run(() => _importer.ImportProjectAsync(folderPath, projectName, instrumentType, lineFilePath, lagSettings, importSettings, distance,
                    progress, lineSeparation, cancellationToken: ct), ct);
            }

            // A failed result is logged with the elapsed time, marked as failed in the UI, and
            // shown with any warnings appended. The finally block then runs with the success flag
            // still false, so the dialog stays open.
            if (result.IsError)
            {
                _logger.LogError(result.Exception, "Import of {ProjectName} failed after {ElapsedMs} ms: {Error}",
                    projectName, importTiming.ElapsedMs, result.ErrorMessage);
                // After the await the code may be off the UI thread. This helper runs the update
                // inline or posts it to the dispatcher.
                RunOnUiThread(() =>
                {
                    ProgressMessage = _l["Import_Failed"];
                    ProgressValue = 0;
                    _events.Raise(new ImportProgressEvent(true, 0.0, _l["Import_Failed"]),
                        nameof(ImportFolder));
                });
                var failureMessage = _l.GetString("Import_FailedWithError", result.ErrorMessage);
                if (result.HasWarnings)
                {
                    failureMessage += "\n\n" + result.WarningMessage;
                }

                await _messageDialog.ShowAsync(DialogOwner, _l["Import_Error"], failureMessage);
                return;
            }

            // Timing is logged only on success, and the names are reloaded so the new projects
            // count as taken.
            importTiming.Log(_logger, projectName);
            await LoadExistingProjectsAsync();

            var warningMessage = result.HasWarnings ? result.WarningMessage : null;
            
            // Validation warnings are merged into the message only when all groups were imported,
            // placed ahead of the importer's own warning.
            if (importAll == DialogButtonEnum.Yes && validationWarnings.Count > 0)
            {
                List<string> warnings = validationWarnings.ToList();
                if (warningMessage != null)
                    warnings.Add(warningMessage);
                warningMessage = string.Join('\n', warnings);
            }

            // The warnings dialog is awaited before the final progress event, so the status flips
            // to "completed with warnings" only after the user closes it.
            if (!string.IsNullOrEmpty(warningMessage))
            {
                _logger.LogWarning("Import of {ProjectName} completed with warnings: {WarningMessage}", projectName,
                    warningMessage);
                await _messageDialog.ShowAsync(DialogOwner, _l["Import_SummaryTitle"], warningMessage);
                RunOnUiThread(() =>
                {
                    ProgressMessage = _l["Import_CompletedWithWarnings"];
                    ProgressValue = 1;
                    _events.Raise(new ImportProgressEvent(true, 1.0, _l["Import_CompletedWithWarnings"], null, completedProjectName), nameof(ImportFolder));
                });
            }
            else
            {
                RunOnUiThread(() =>
                {
                    ProgressMessage = _l["Import_Completed"];
                    ProgressValue = 1;
                    _events.Raise(new ImportProgressEvent(true, 1.0, _l["Import_Completed"], null, completedProjectName), nameof(ImportFolder));
                });
            }

            // Read by the finally block to decide whether to mark the import complete and close.
            _importSucceeded = true;
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Import of {ProjectName} cancelled", ProjectName);
            // Cancellation only updates the status and raises a final event at zero. The dialog
            // stays open.
            RunOnUiThread(() =>
            {
                ProgressMessage = _l["Import_Cancelled"];
                ProgressValue = 0;
                _events.Raise(new ImportProgressEvent(true, 0.0, _l["Import_Cancelled"]), nameof(ImportFolder));
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Import of {ProjectName} failed", ProjectName);
            // The async lambda becomes an async void Action. The status update and error dialog
            // run on the UI thread, and the catch block does not wait for them.
            RunOnUiThread(async () =>
            {
                ProgressMessage = _l.GetString("Import_FailedWithMessage", ex.Message);
                ProgressValue = 0;
                HasErrors = true;
                _events.Raise(new ImportProgressEvent(true, 0.0, _l.GetString("Import_FailedWithMessage", ex.Message)),
                    nameof(ImportFolder));

                await _messageDialog.ShowAsync(DialogOwner, _l["Import_Error"],
                    _l.GetString("Import_FailedWithError", ex.Message));
            });
        }
        finally
        {
            // The flag is captured and reset before the UI work may be posted, so the posted
            // callback sees this run's outcome.
            bool succeeded = _importSucceeded;
            _importSucceeded = false;
            RunOnUiThread(() =>
            {
                // On success, completion is set before IsImporting is cleared, so the form resets
                // before the buttons reappear and the dialog is asked to close.
                if (succeeded)
                    IsImportComplete = true;
                IsImporting = false;

                if (succeeded)
                    RequestClose?.Invoke();
            });
            // Disposal can run before a posted UI callback does. None of those callbacks touch the
            // token source.
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }

    /// <summary>
    /// Reconfigures the dialog from an ImportDialogInfo. Any other kind of info is ignored.
    /// </summary>
    public void UpdateInfo(object info)
    {
        // If import is in progress, don't reinitialize from info (user might have changed the project name)
        if (IsImporting)
            return;

        // Anything other than an ImportDialogInfo leaves the dialog unchanged.
        if (info is not ImportDialogInfo dialogInfo)
            return;

        // A new initial folder clears the previous error state and line file before the folder is
        // scanned.
        if (!string.IsNullOrWhiteSpace(dialogInfo.InitialFolder))
        {
            HasErrors = false;
            SelectedFile = null;
            // Append mode is set first, so the folder does not replace the target project's info.
            if (dialogInfo.ProjectId.HasValue)
                ImportToExisting = true;
            // This assignment starts the scan. It is skipped when the value equals the current
            // folder.
            SelectedFolder = dialogInfo.InitialFolder;
        }

        // Loads the target project's name and instrument. Append mode is set before the
        // asynchronous load, so duplicate validation stays quiet for that name.
        if (dialogInfo.ProjectId.HasValue)
        {
            _projectId = dialogInfo.ProjectId.Value;
            ImportToExisting = true;
            LoadProjectInfoAsync(_projectId.Value);
        }

        // Only auto-pick a folder when standalone (no initial folder), once the window is ready.
        if (dialogInfo.AutoPickFolder && string.IsNullOrWhiteSpace(dialogInfo.InitialFolder))
        {
            // Waits until NotifyReady supplies the window. The continuation is scheduled on the
            // caller's synchronization context, so this must be called on the UI thread or
            // FromCurrentSynchronizationContext throws.
            _windowInitComplete.Task.ContinueWith(async _ => await PickFolderAsync(), TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    /// <summary>
    /// Completes at most once. A later NotifyReady only replaces the owner.
    /// </summary>
    private readonly TaskCompletionSource _windowInitComplete = new();

    /// <summary>
    /// Must be called by the view with its top level. This gives pickers and dialogs an owner and
    /// releases any pending auto folder pick.
    /// </summary>
    public void NotifyReady(TopLevel owner)
    {
        _ownerWindow = owner;
        _windowInitComplete.TrySetResult();
    }

    /// <summary>
    /// Checks against the cached names of existing projects.
    /// </summary>
    internal string GenerateUniqueProjectName(string baseName, InstrumentType? instrumentType = null)
    {
        return GenerateUniqueProjectName(baseName, _existingProjectNames, instrumentType);
    }

    /// <summary>
    /// Appends the optional instrument suffix first. The name is returned as is when free,
    /// otherwise a counter from 1 is added until the result is unused, compared case-insensitively.
    /// For example, "Survey" with "survey" and "Survey (1)" taken gives "Survey (2)".
    /// </summary>
    internal string GenerateUniqueProjectName(string baseName, List<string> existingNames,
        InstrumentType? instrumentType = null)
    {
        if (instrumentType is not null)
        {
            baseName += " (" + instrumentType.Value + ")";
        }

        if (!existingNames.Contains(baseName, StringComparer.OrdinalIgnoreCase))
            return baseName;

        var counter = 1;
        string newName;
        do
        {
            newName = $"{baseName} ({counter})";
            counter++;
        } while (existingNames.Contains(newName, StringComparer.OrdinalIgnoreCase));

        return newName;
    }

    /// <summary>
    /// Runs inline when already on the UI thread, otherwise posts, so the order of calls made on
    /// the UI thread is kept.
    /// </summary>
    private void RunOnUiThread(Action action)
    {
        if (_dispatcher.CheckAccess())
            action();
        else
            _dispatcher.Post(action);
    }

    /// <summary>
    /// If the new import would re-use line numbers already occupied by the target project
    /// (or by another incoming project type), ask the user whether to give the incoming
    /// data distinct line numbers. Returns the separation plan to apply, or nulls to import
    /// line numbers as-is.
    /// </summary>
    private async Task<(bool Cancelled, SeparationPlan? Plan)> ResolveLineSeparationAsync(
        FileValidationResult validFiles, DialogButtonEnum? importAll, long? targetProjectId = default)
    {
        // The incoming files that will actually be imported this run.
        var incomingPaths = importAll != DialogButtonEnum.No
            ? validFiles.SelectMany(group => group.Value.Item2).ToList()
            : (validFiles.ValidCurrentProjectFiles ?? Enumerable.Empty<string>()).ToList();
        // Files from every group count unless the user chose No, which narrows the set to files
        // for the current project. With nothing to import there is no plan and no prompt.
        if (incomingPaths.Count == 0)
            return (false, null);

        SeparationPlan plan;
        try
        {
            // Existing line numbers are loaded only when appending to a project. For a new
            // project, null leaves the analysis to compare incoming groups with each other.
            List<int>? existingLines = targetProjectId is { } projectId
                ? (await _getProjectLines.GetProjectLines(projectId))
                .Select(line => line.LineNumber)
                .ToList()
                : null;
            plan = await _analyzeLineSeparation.AnalyzeAsync(incomingPaths, existingLines);
        }
        catch (Exception ex)
        {
            // Line separation is a convenience; never let a failed analysis block the import.
            _logger.LogWarning(ex, "Could not analyse sTEM line separation; importing line numbers as-is");
            // A failed analysis is reported as "not cancelled" with no plan, so the import goes
            // ahead with the original line numbers.
            return (false, null);
        }

        // When the analysis finds nothing worth asking about, the import proceeds without a plan.
        if (!plan.ShouldPrompt)
            return (false, null);

        // The prompt lists the shared incoming lines and the overlapping existing lines when
        // present, each target project with its line numbers, and what each of the three buttons
        // does.
        var message = new System.Text.StringBuilder();
        message.AppendLine(Resources.Import_LineSeparationIntro);
        message.AppendLine();
        if (plan.HasIncomingOverlap)
            message.AppendLine(string.Format(Resources.Import_LineSeparationSharedLines, plan.SharedLineNumbersText));
        if (plan.HasExistingOverlap)
            message.AppendLine(string.Format(Resources.Import_LineSeparationExistingLines, plan.OverlappingExistingLineNumbersText));
        message.AppendLine();
        message.AppendLine(Resources.Import_LineSeparationGroupsHeader);
        foreach (var project in plan.Projects)
            message.AppendLine($"  - {project.ProjectName}: {project.LineNumbersText}");
        message.AppendLine();
        message.AppendLine(Resources.Import_LineSeparationYes);
        message.AppendLine(Resources.Import_LineSeparationNo);
        message.AppendLine(Resources.Import_LineSeparationCancel);

        var dialogResult = await _messageDialog.ShowAsync(DialogOwner,
            Resources.Import_LineSeparationDialogTitle, message.ToString(),
            new[] { DialogButtonEnum.Yes, DialogButtonEnum.No, DialogButtonEnum.Cancel });
        // Cancel returns true, and both callers stop before any import state is set.
        if (dialogResult == DialogButtonEnum.Cancel)
        {
            _logger.LogDebug("Import cancelled by the user at the line separation prompt");
            return (true, null);
        }

        // No, or any other result, imports the line numbers unchanged.
        if (dialogResult != DialogButtonEnum.Yes)
        {
            _logger.LogInformation("Importing sTEM line numbers as-is; the user declined line separation");
            return (false, null);
        }

        // Each planned remap is logged before the plan is handed to the importer.
        foreach (var description in DescribeRemap(plan))
            _logger.LogInformation("Line separation: {Remap}", description);

        return (false, plan);
    }
}
