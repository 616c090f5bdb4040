using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.RegularExpressions;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Features.LupusInversion.Domain.Exceptions;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Features.LupusInversion.Domain.UseCases.Implementations;
using TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;
using TEMImage.Shared.ApplicationSettings.Attributes;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation;
using TEMImage.Shared.ApplicationSettings.Presentation.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Settings;
using TEMImage.Lang;
using InstrumentType = TEMImage.Shared.Types.InstrumentType;
using TEMImage.Shared.Calculations;
using IDispatcher = TEMImage.Shared.Interfaces.IDispatcher;
using LupusRunSettings = TEMImage.Features.LupusInversion.Settings.LupusInversionSettings;

namespace TEMImage.Features.LupusInversion.Presentation.ViewModels;

/// <summary>
/// ViewModel for managing and configuring an inversion process,
/// handling project information, line selection, constraints, and settings.
/// </summary>
public partial class LupusInversionViewModel : ObservableObject, IUpdateWithInfo
{
    /// <summary>
    /// The pattern matches an empty string too, so an empty name is caught separately by the
    /// whitespace check in ValidateInversionName. Only ASCII letters, digits, space, underscore and
    /// hyphen pass.
    /// </summary>
    private static readonly Regex AllowedInversionNameRegex = new(@"^[a-zA-Z0-9 _-]*$", RegexOptions.Compiled);

    [ObservableProperty] public partial ISettingViewModel? ConstraintsSettingsControl { get; set; }
    [ObservableProperty] public partial ISettingViewModel? LupusSettingsControl { get; set; }
    [ObservableProperty] public partial ISettingViewModel? StartModelSettingsControl { get; set; }
    [ObservableProperty] public partial ISettingViewModel? ConstraintSetupSettingsControl { get; set; }

    /// <summary>Three-state select-all control: <c>true</c> when every line is selected,
    /// indeterminate when only some are selected. Setting it selects/deselects all.</summary>
    [ObservableProperty] public partial bool? SelectAllSurveyLines { get; set; }

    /// <summary>True while the project sections are being loaded (dialog not yet populated).</summary>
    [ObservableProperty] public partial bool IsLoadingProject { get; set; }

    /// <summary>The currently selected constraint mode.</summary>
    [ObservableProperty] public partial ConstraintDisplayItem? SelectedConstraintMode { get; set; }

    private bool _nameSetProgrammatically;
    /// <summary>True when the user has manually edited the inversion name since the last
    /// programmatic update (project load or constraint change).</summary>
    private bool _userEditedInversionName;

    private readonly ISetting _settings;
    private readonly ICreateInversionUseCase _createInversionUseCase;
    private readonly IGetProtocolInfoUseCase _getProtocolInfoUseCase;
    private readonly IGetInversionNamesUseCase _getInversionNamesUseCase;
    private readonly IGetProjectSectionsUseCase _getProjectSectionsUseCaseUseCase;
    private readonly IInversionJobManager _jobManager;
    private readonly IDispatcher _dispatcher;
    private readonly ILogger<LupusInversionViewModel> _logger;
    private readonly IDisposable _modelUnitSubscription;
    private readonly string[] _startModelMembers;
    private readonly string[] _startModelIgnore;
    private ModelUnit _modelUnit;
    private List<string> _existingInversionNames;
    private long? _projectId;
    private bool _isUpdatingSelection;

    /// <summary>Gets the currently selected moment, or null when none is selected.</summary>
    public MomentDisplayItem? SelectedMoment
    {
        get
        {
            // The setting is read on every get, so the combo box always shows what _settings
            // currently holds. A value with no matching option gives null.
            var currentValue = (MomentSelection)_settings.GetSubSetting(nameof(LupusRunSettings.MomentSelection),
                typeof(MomentSelection)).Value!;
            return MomentOptions.FirstOrDefault(m => Equals(m.Value, currentValue));
        }
        set
        {
            // A null from the view, such as a cleared combo box, is ignored so that the stored
            // moment selection is never cleared.
            if (value == null) return;
            var setting = _settings.GetSubSetting(nameof(LupusRunSettings.MomentSelection), typeof(MomentSelection));
            // The change is raised only when the stored value really changes, so re-selecting the
            // same option does not notify again.
            if (!Equals(setting.Value, value.Value))
            {
                setting.Value = value.Value;
                OnPropertyChanged(nameof(SelectedMoment));
            }
        }
    }

    private static string GetDisplayName(Enum enumValue)
    {
        var field = enumValue.GetType().GetField(enumValue.ToString());
        // Falls back to the enum member name when it has no DisplayAttribute or no Name.
        return field?.GetCustomAttribute<DisplayAttribute>()?.Name ?? enumValue.ToString();
    }

        /// <summary>Maximum number of characters allowed in the inversion name.</summary>
        public int InversionNameMaxLength => 64;

        /// <summary>
        /// Gets whether there's no error regarding the inversion name.
        /// Disables the start button when there are issues.
        /// </summary>
        public bool HasNoInversionNameError => string.IsNullOrEmpty(InversionNameError);

        private void ValidateInversionName(string name)
        {
            // The checks run in this order, so only the first problem is shown. A blank name
            // reports "required" before the duplicate or character checks.
            if (string.IsNullOrWhiteSpace(name))
                InversionNameError = Resources.Lupus_NameRequired;
            else if (_existingInversionNames.Contains(name))
                InversionNameError = Resources.Lupus_NameAlreadyExists;
            else if (!AllowedInversionNameRegex.IsMatch(name))
                InversionNameError = Resources.Lupus_InvalidNameChars;
            else
                InversionNameError = string.Empty;
            OnPropertyChanged(nameof(HasNoInversionNameError));
            // The start command's CanExecute reads HasNoInversionNameError, so it has to be
            // re-evaluated after every validation.
            RunInversionCommand.NotifyCanExecuteChanged();
        }

        [ObservableProperty] public partial string RunInversionButton { get; set; } = Resources.Lupus_StartInversion;

    /// <summary>Gets or sets the display name of the target project shown in the dialog header.</summary>
    [ObservableProperty] public partial string ProjectName { get; set; } = string.Empty;

    /// <summary>Gets or sets the observable collection of survey lines.</summary>
    [ObservableProperty] public partial ObservableCollection<PlotSection> SurveySections { get; set; } = new();

    /// <summary>Gets or sets the observable collection of selected survey lines.</summary>
    [ObservableProperty] public partial ObservableCollection<PlotSection> SelectedSections { get; set; } = new();

    /// <summary>
    /// Gets a value indicating whether line selection mode is active.
    /// </summary>
    [ObservableProperty] public partial bool IsLineSelection { get; set; } = true;

    /// <summary>
    /// Gets or sets the name for the inversion process.
    /// </summary>
    [ObservableProperty] public partial string InversionName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets validation error for the inversion name.
    /// </summary>
    [ObservableProperty] public partial string InversionNameError { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the validation error message for the current dialog state.
    /// </summary>
    [ObservableProperty] public partial string ValidationError { get; set; } = string.Empty;

    [ObservableProperty] public partial string SelectedLinesSummary { get; set; } = string.Empty;

    /// <summary>
    /// The available constraint modes shown in the dialog.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<ConstraintDisplayItem> ConstraintModeOptions { get; set; } =
        new(Enum.GetValues<ConstraintMode>().Select(m => new ConstraintDisplayItem(m, GetDisplayName(m))).ToList());

    /// <summary>
    /// The available moment selection options shown in the dialog.
    /// </summary>
    public List<MomentDisplayItem> MomentOptions { get; } = Enum.GetValues<MomentSelection>()
        .Select(m => new MomentDisplayItem(m, GetDisplayName(m))).ToList();

    /// <summary>
    /// Initializes a new instance of the <see cref="LupusInversionViewModel"/> class.
    /// </summary>
    /// <param name="jobManager">The job manager for handling inversion jobs.</param>
    /// <param name="settings">The settings reader for inversion parameters.</param>
    /// <param name="logger">Logger for this instance</param>
    /// <param name="getInversionNamesUseCase">Use case to get existing inversion names to validate new names.</param>
    /// <param name="getProtocolInfoUseCase">Use case to get protocol info for defaults.</param>
    /// <param name="createInversionUseCase">Use case to create a new inversion.</param>
    /// <param name="getProjectSectionsUseCaseUseCase">Use case to get project sections.</param>
    /// <param name="modelUnitSettings">Settings reader for the model unit used by the dialog's settings controls.</param>
    /// <param name="dispatcher">Dispatcher used to marshal UI property updates to the UI thread.</param>
    public LupusInversionViewModel(IInversionJobManager jobManager,
        ISettingReader<ILupusRunSettings> settings,
        ILogger<LupusInversionViewModel> logger,
        IGetInversionNamesUseCase getInversionNamesUseCase,
        IGetProtocolInfoUseCase getProtocolInfoUseCase,
        ICreateInversionUseCase createInversionUseCase,
        IGetProjectSectionsUseCase getProjectSectionsUseCaseUseCase,
        ISettingReader<ModelUnitSettings> modelUnitSettings,
        IDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        // The handlers are attached before anything else so that the initial empty collections are
        // tracked. Replacing a collection later moves the handler through the Changing/Changed
        // partials.
        SurveySections.CollectionChanged += SurveyLinesOnCollectionChanged;
        SelectedSections.CollectionChanged += SelectedLinesOnCollectionChanged;
        // All reads and writes in this dialog go through _settings, the object returned by
        // CopyToMemory. The cards, defaults and the final run settings all use this same instance.
        _settings = ((ISetting)settings).CopyToMemory(false);
            // Start-model fields are edited in the model unit; converted values are stored canonically.
            _modelUnit = modelUnitSettings.CurrentModelUnit();
        // This runs before the cards exist and while ProjectName is empty. The change handler
        // therefore finds no rows to refresh, does not touch the name and does not need
        // _existingInversionNames.
        SelectedConstraintMode = ConstraintModeOptions[0];

        // Split LupusRunSettings into focused card groups. Members not in any card are
        // appended to the catch-all "Miscellaneous" card by name reflection.
        string[] vizMembers = [nameof(LupusRunSettings.MomentSelection), nameof(LupusRunSettings.InversionConstraintMode)];
        var lateralSetupMembers = new[]
        {
            nameof(LupusRunSettings.LateralConstraints),
            nameof(LupusRunSettings.VerticalConstraints),
            nameof(LupusRunSettings.VerticalConstraintNormType),
            nameof(LupusRunSettings.LateralConstraintNormType),
        };
        var constraintSetupMembers = new[]
        {
            nameof(LupusRunSettings.LateralConstraintAutoScale),
            nameof(LupusRunSettings.LateralConstraintElevationRef),
            nameof(LupusRunSettings.LateralConstraintAutoScalePower),
            nameof(LupusRunSettings.LateralConstraintRefDistance),
            nameof(LupusRunSettings.SciMaxDistance),
        };
        var startModelMembers = new[]
        {
            nameof(LupusRunSettings.NumberOfLayers),
            nameof(LupusRunSettings.FirstLayerThickness),
            nameof(LupusRunSettings.LastLayerBoundary),
            nameof(LupusRunSettings.StartResistivity),
        };
        // MomentSelection and InversionConstraintMode have dedicated controls in the dialog, so
        // every card leaves them out.
        string[] vizIgnore = vizMembers;

        // These are kept in fields so that the start-model card can be rebuilt with the same
        // members when the model unit changes.
        _startModelMembers = startModelMembers;
        _startModelIgnore = vizIgnore;
        ConstraintsSettingsControl = BuildSettingsCard(Resources.Lupus_ConstraintStrength, lateralSetupMembers, ignore: vizIgnore);
        ConstraintSetupSettingsControl = BuildSettingsCard(Resources.Lupus_ConstraintSetup, constraintSetupMembers, ignore: vizIgnore);
        StartModelSettingsControl = BuildStartModelCard();
        // The catch-all card shows every remaining public setting. Its ignore list must hold every
        // member that another card already shows, or that setting appears twice.
        string[] ignoreForMisc = [..vizIgnore, ..lateralSetupMembers, ..constraintSetupMembers, ..startModelMembers];
        LupusSettingsControl = BuildSettingsCard(Resources.Lupus_Miscellaneous, ignore: ignoreForMisc);
        // This must run after the cards are built, because it looks up rows inside
        // ConstraintsSettingsControl and ConstraintSetupSettingsControl.
        ShowConstraintDefaults();
        // The subscription is released only in DetachFromSettings.
        _modelUnitSubscription = modelUnitSettings.SubscribeModelUnitChanged(OnModelUnitChanged);

        _jobManager = jobManager;
        _logger = logger;
        _getInversionNamesUseCase = getInversionNamesUseCase;
        _getProtocolInfoUseCase = getProtocolInfoUseCase;
        _createInversionUseCase = createInversionUseCase;
        _getProjectSectionsUseCaseUseCase = getProjectSectionsUseCaseUseCase;
        // The list stays empty until a project load finishes, so any name passes the duplicate
        // check before then.
        _existingInversionNames = [];
    }

    private GroupBoxSettingsViewModel BuildStartModelCard()
    {
        return BuildSettingsCard(Resources.Lupus_StartModel, _startModelMembers, _startModelIgnore);
    }

    private void OnModelUnitChanged(ModelUnit unit)
    {
        _modelUnit = unit;
        // The model unit is passed to the editors when a card is built, so a unit change needs a
        // fresh card instead of an update to the existing one.
        StartModelSettingsControl = BuildStartModelCard();
    }

    private void ShowConstraintDefaults()
    {
        var lateralRow = FindManualValueRow(ConstraintsSettingsControl, nameof(LupusRunSettings.LateralConstraints));
        // The preset value depends on the selected constraint mode, so it is resolved lazily and
        // re-read after a mode change by RefreshConstraintPresetValues.
        lateralRow?.SetPresetValueProvider(preset => PresetValue(preset, (c, mode) => c.GetLateralConstraintValue(mode)));

        var verticalRow = FindManualValueRow(ConstraintsSettingsControl, nameof(LupusRunSettings.VerticalConstraints));
        verticalRow?.SetPresetValueProvider(preset => PresetValue(preset, (c, mode) => c.GetVerticalConstraintValue(mode)));

        var refPowerRow = FindManualValueRow(ConstraintSetupSettingsControl, nameof(LupusRunSettings.LateralConstraintAutoScalePower));
        // This sets 1.0 as the automatic value shown for the auto-scale power row.
        refPowerRow?.SetAutoValue(1.0);
    }

    /// <summary>
    /// Resolves the constraint value for the currently selected mode from a changed preset.
    /// </summary>
    private double? PresetValue(object preset, Func<Constraints, ConstraintMode, double> presetValue)
        => preset is not Constraints constraints
            ? null
            : presetValue(constraints, SelectedConstraintMode?.Value ?? ConstraintMode.LCI);

    /// <summary>
    /// Re-read both constraint rows for the current mode, e.g. after the mode changed.
    /// </summary>
    private void RefreshConstraintPresetValues()
    {
        FindManualValueRow(ConstraintsSettingsControl, nameof(LupusRunSettings.LateralConstraints))?.RefreshEffectiveValue();
        FindManualValueRow(ConstraintsSettingsControl, nameof(LupusRunSettings.VerticalConstraints))?.RefreshEffectiveValue();
    }

    private void ShowInstrumentDefaults(InstrumentType instrumentType)
    {
        // The automatic SCI maximum distance depends only on the instrument type reported by the
        // protocol.
        FindManualValueRow(ConstraintSetupSettingsControl, nameof(LupusRunSettings.SciMaxDistance))
            ?.SetAutoValue(InversionSettingsDefaultsHelperUseCase.CalculateSciMaxDistance(instrumentType));
    }

    /// <summary>
    /// Returns null for a card that is not grouped or that has no manual-value row with that name,
    /// which is why every caller uses ?.
    /// </summary>
    private static ManualValueSettingViewModel? FindManualValueRow(ISettingViewModel? card, string settingName)
        => card is GroupedSettingsViewModel grouped
            ? grouped.Settings.OfType<ManualValueSettingViewModel>().FirstOrDefault(row => row.SettingName == settingName)
            : null;

    private GroupBoxSettingsViewModel BuildSettingsCard(
        string title,
        string[]? members = null,
        string[]? ignore = null)
    {
        var settings = new List<ISettingViewModel>();
        // A null members list means "all properties". The ignore list still applies afterwards.
        var memberSet = members?.ToHashSet(StringComparer.Ordinal);
        var ignoreSet = ignore?.ToHashSet(StringComparer.Ordinal) ?? [];
        var properties = _settings.GetSettingType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
        foreach (var property in properties)
        {
            if (memberSet != null && !memberSet.Contains(property.Name)) continue;
            if (ignoreSet.Contains(property.Name)) continue;
            // Hidden manual-value companions are embedded by their owner; generating a
            // standalone control for them would duplicate each constraint.
            if (SettingsEditorGenerator.IsManualValueCompanion(property)) continue;
            var attribute = property.GetCustomAttribute<AppSettingValueAttribute>();
            // Properties without AppSettingValueAttribute, and developer settings, never get a
            // control.
            if (attribute == null || attribute.DeveloperSetting) continue;
            try
            {
                var vm = SettingsEditorGenerator
                    .GetViewModel(_settings.GetSubSetting(property.Name, property.PropertyType), attribute, property, _modelUnit, _settings);
                settings.Add(vm);
            }
            catch (NotSupportedException)
            {
                // Unsupported property type; skip silently.
            }
        }
        return new GroupBoxSettingsViewModel(title, string.Empty, settings: settings);
    }

    /// <summary>
    /// Synchronizes the master checkbox state from the line collections.
    /// All lines → <c>true</c>; none → <c>false</c>; mixed → <c>null</c> (indeterminate).
    /// </summary>
    private void UpdateSelectAllState()
    {
        var numberOfSelectedLines = SelectedSections.Count;
        // The flag stops OnSelectAllSurveyLinesChanged from treating the assignments below as a
        // user toggle, which would reselect or clear the lines.
        _isUpdatingSelection = true;
        try
        {
            // A project without lines is run on all data, so this summary replaces the "none
            // selected" message.
            if (SurveySections.Count == 0)
            {
                SelectAllSurveyLines = false;
                SelectedLinesSummary = Resources.Lupus_NoLinesAllData;
                return;
            }
            if (numberOfSelectedLines == 0)
            {
                SelectAllSurveyLines = false;
                SelectedLinesSummary = Resources.Lupus_NoLinesSelected;
                return;
            }
            // For example, 3 of 3 lines selected gives a checked box. 1 of 3 falls through to the
            // indeterminate state below. The summary sums the StationCount of the selected lines.
            if (numberOfSelectedLines == SurveySections.Count && SurveySections.Count > 0)
            {
                // Every line selected (including the one-line-project default): checked,
                // with the summary reporting all lines.
                SelectAllSurveyLines = true;
                SelectedLinesSummary = string.Format(Resources.Lupus_SelectedLinesFormat, numberOfSelectedLines,
                    SelectedSections.Sum(line => line.StationCount));
                return;
            }

            SelectedLinesSummary = string.Format(Resources.Lupus_SelectedLinesFormat, numberOfSelectedLines,
                SelectedSections.Sum(line => line.StationCount));
            SelectAllSurveyLines = null;
        }
        finally
        {
            _isUpdatingSelection = false;
        }
    }

    private void SurveyLinesOnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Ignore updates caused by the master checkbox toggling every row.
        if (_isUpdatingSelection) return;
        UpdateSelectAllState();
    }

    private void SelectedLinesOnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (_isUpdatingSelection) return;
        UpdateSelectAllState();
    }

    /// <summary>
    /// Closes the dialog without starting an inversion; attached to the Cancel button in XAML.
    /// </summary>
    [RelayCommand]
    public void Cancel()
    {
        RequestClose?.Invoke();
    }

    private async Task UpdateProjectAsync()
    {
        if (!_projectId.HasValue) return;

        try
        {
            long projectId = _projectId.Value;
            // The three loads are independent, so they run in parallel off the UI thread. If any
            // one fails, WhenAll rethrows and the catch block below handles it.
            var protocolTask = Task.Run(() => _getProtocolInfoUseCase.GetProtocolInfoAsync(projectId));
            var inversionNamesTask = Task.Run(() => _getInversionNamesUseCase.GetInversionNamesAsync());
            var sectionsTask = Task.Run(() => _getProjectSectionsUseCaseUseCase.GetProjectSectionsAsync(projectId));
            await Task.WhenAll(protocolTask, inversionNamesTask, sectionsTask);
            // These awaits only unwrap tasks that have already completed.
            var protocolInfo = await protocolTask;
            _existingInversionNames = await inversionNamesTask;
            var sections = await sectionsTask;

            // Everything below changes bound properties or settings shown in the view, so it is
            // posted to the UI thread.
            _dispatcher.Post(() =>
            {
                ShowInstrumentDefaults(protocolInfo.InstrumentType);
                _settings.GetSubSetting(nameof(LupusRunSettings.DataSpace), typeof(DataSpace)).Value =
                    InversionSettingsDefaultsHelperUseCase.CalculateLogDataDefault(
                        protocolInfo.InstrumentType,
                        IsOffsetLoopConfiguration(protocolInfo));

                // The current values are passed in as the starting point for the gate-time-based
                // defaults. Only the last layer boundary is written back.
                var firstLayerThicknessSetting = _settings.GetSubSetting(nameof(LupusRunSettings.FirstLayerThickness), typeof(double));
                var lastLayerBoundarySetting = _settings.GetSubSetting(nameof(LupusRunSettings.LastLayerBoundary), typeof(int));
                (double layerThickness, int layersLastLayerBoundary) = InversionSettingsDefaultsHelperUseCase.CalculateLayerBoundaryDefaults(
                    protocolInfo.HighMomentGateCenterTimes,
                    protocolInfo.LowMomentGateCenterTimes,
                    (double)firstLayerThicknessSetting.Value!,
                    (int)lastLayerBoundarySetting.Value!);
                lastLayerBoundarySetting.Value = layersLastLayerBoundary;

                // Assigning a new collection triggers OnSurveySectionsChanged, which clears the
                // previous selection and refreshes the summary.
                SurveySections = new ObservableCollection<PlotSection>(sections);
                var viewMode = (ConstraintMode)_settings
                    .GetSubSetting(nameof(LupusRunSettings.InversionConstraintMode), typeof(ConstraintMode)).Value!;
                // Falls back to the first option when the stored mode has no display item.
                SelectedConstraintMode = ConstraintModeOptions
                    .FirstOrDefault(m => Equals(m.Value, viewMode), ConstraintModeOptions[0]);
                // The name is built after the mode is restored, so the default prefix matches the
                // restored mode. It also depends on _existingInversionNames, which was loaded
                // above.
                SetInversionNameProgrammatically(BuildDefaultInversionName(ProjectName));
                OnPropertyChanged(nameof(SelectedSections));
                // This is cleared last, so the dialog only stops showing the loading state once it
                // is fully populated.
                IsLoadingProject = false;
            });
        }
        catch (Exception exception)
        {
                _logger.LogError(exception, "Failed to load project {ProjectId} into the inversion dialog", _projectId);
            // The loading state is cleared on failure too, and the error message is shown in the
            // dialog.
            _dispatcher.Post(() =>
            {
                IsLoadingProject = false;
                ValidationError = exception.Message;
            });
        }
    }

    private bool IsOffsetLoopConfiguration(Protocol protocol)
    {
        var transmitterCenter = protocol.TxCoilPosition;
        var receiverCenter = protocol.RxCoilPosition;
        var transmitDistance = UtmCalculations.Distance(transmitterCenter[0], transmitterCenter[1], receiverCenter[0], receiverCenter[1]);
        // The configuration counts as offset loop when the receiver lies outside half the larger
        // transmitter side. For example, a 40 x 40 loop gives a limit of 20, so a distance of 25
        // is offset.
        if (transmitDistance > Math.Max(protocol.TxXYLength[0], protocol.TxXYLength[1]) / 2) return true;

        return false;
    }

    /// <summary>
    /// Validates and starts the inversion process with the selected project, lines, and constraints.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasNoInversionNameError))]
    private async Task RunInversion(CancellationToken ct)
    {
        ValidationError = string.Empty;
        // The project id is set only by UpdateInfo.
        if (_projectId == null)
        {
            ValidationError = Resources.Lupus_ProjectIdNotSet;
            return;
        }

        // An empty selection in a project without any lines switches to the all-data mode;
        // otherwise at least one line must be picked.
        if (IsLineSelection && SelectedSections.Count == 0)
        {
            // A project without lines switches to all-data mode, so the sections sent below are
            // SurveySections, which are empty here.
            if (SurveySections.Count == 0)
                IsLineSelection = false;
            else
            {
                ValidationError = Resources.Lupus_SelectAtLeastOneLine;
                return;
            }
        }

        // RunInversion's CanExecute already blocks the button on name errors, but the
        // characters are checked again before starting.
        if (!AllowedInversionNameRegex.IsMatch(InversionName))
        {
            ValidationError = Resources.Lupus_InvalidNameCharsLong;
            return;
        }

        // Ensure the name does not exceed the maximum allowed length. We should actually be sure
        // to not be able to enter a longer string, but just to be safe think as if they can.
        if (InversionName.Length > InversionNameMaxLength)
        {
            // For example, a 70-character name is cut to its first 64 characters. The assignment
            // runs validation again.
            InversionName = InversionName.Substring(0, InversionNameMaxLength);
        }

        RunInversionButton = Resources.Lupus_Starting;
        // In all-data mode, every line in the project is sent regardless of the checkbox state.
        var sections = IsLineSelection ? SelectedSections : SurveySections;
        var runSettings = (ILupusRunSettings)_settings.Value!;
        try
        {
            // The dialog closes only after the job manager accepts the job. On any exception it
            // stays open and shows the error.
            await _jobManager.StartNewInversion(_projectId.Value, InversionName, sections, runSettings, ct);

            RequestClose?.Invoke();
        }
        catch (InversionInstrumentNotLicensedException exception)
        {
            // A licence refusal is an expected user-facing outcome, so it is shown without
            // logging.
            ValidationError = string.Format(Resources.ResourceManager.GetString("Lupus_InstrumentNotLicensedFormat")!,
                exception.InstrumentType);
        }
        catch (LupusEngineNotFoundException exception)
        {
            _logger.LogError("Failed to start inversion {InversionName} for project {ProjectId}: {ErrorMessage}", InversionName, _projectId, exception.Message);
            ValidationError = string.Format(Resources.Lupus_FailedToStart, exception.Message);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to start inversion {InversionName} for project {ProjectId}; selection {SelectionMode}, {SectionCount} sections, {LayerCount} layers, maximum iterations {MaximumIterations}", InversionName, _projectId, IsLineSelection ? "lines" : "area", sections.Count, runSettings.NumberOfLayers, runSettings.MaximumIterations);
            // A database unique-constraint failure on the inversion name, for example from a name
            // created after the dialog loaded, gets a dedicated message.
            ValidationError = IsInversionNameUniqueConstraint(exception)
                ? Resources.Lupus_ChooseUniqueName
                : string.Format(Resources.Lupus_FailedToStart, exception.Message);
        }
        finally
        {
            // The button text is restored whatever the outcome, including cancellation.
            RunInversionButton = Resources.Lupus_StartInversion;
        }
    }

    private static bool IsInversionNameUniqueConstraint(Exception exception)
    {
        // The constraint text can sit on any inner exception, so the whole chain is searched.
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            if (current.Message.Contains("constraint failed: Inversion", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Builds the default inversion name as <c>{MODE}_{PROJECT}</c> (e.g. <c>LCI_MyProject</c>).
    /// Characters outside the allowed set are removed.
    /// Appends <c>_2</c>, <c>_3</c>, ... when the name already exists.
    /// </summary>
    private string BuildDefaultInversionName(string projectName)
    {
        // LCI is used as the prefix when no mode is selected.
        string mode = SelectedConstraintMode?.Value.ToString() ?? "LCI";
        // Disallowed characters are stripped. For example, "Site #4 (A)" becomes "Site 4 A". A
        // name that is left empty falls back to the default name.
        string project = string.IsNullOrWhiteSpace(projectName) ? Resources.Lupus_DefaultName : Regex.Replace(projectName, @"[^a-zA-Z0-9 _-]", "").Trim();
        if (string.IsNullOrEmpty(project)) project = Resources.Lupus_DefaultName;
        string baseName = $"{mode}_{project}";
        // For example, a 70-character "{MODE}_{PROJECT}" is cut to 64 characters before the
        // uniqueness checks.
        if (baseName.Length > InversionNameMaxLength)
            baseName = baseName.Substring(0, InversionNameMaxLength);
        if (!_existingInversionNames.Contains(baseName)) return baseName;
        for (int i = 2; i < 1000; i++)
        {
            var suffix = $"_{i}";
            // The base is shortened so that base plus suffix stays within 64 characters. For
            // example, a 64-character base with "_2" keeps its first 62 characters.
            var maxBase = InversionNameMaxLength - suffix.Length;
            var candidateBase = baseName.Length > maxBase
                ? baseName[..maxBase]
                : baseName;
            var candidate = candidateBase + suffix;
            if (!_existingInversionNames.Contains(candidate)) return candidate;
        }

        // If suffixes 2 through 999 are all taken, the existing base name is returned, and
        // ValidateInversionName then reports it as already existing.
        return baseName;
    }

    /// <summary>Sets the inversion name while flagging it as programmatic, not manual.</summary>
    private void SetInversionNameProgrammatically(string name)
    {
        // OnInversionNameChanged runs synchronously inside the setter and reads this flag, so the
        // flag must be set before the assignment and reset right after it.
        _nameSetProgrammatically = true;
        InversionName = name;
        _nameSetProgrammatically = false;
        // Any programmatic default counts as not edited, so later mode changes rebuild the name
        // completely.
        _userEditedInversionName = false;
    }

    /// <summary>
    /// Event triggered when the dialog is requested to close.
    /// </summary>
    public event Action? RequestClose;

    /// <summary>
    /// Unsubscribes the model unit subscription so the UI thread can release the
    /// ViewModel after the dialog window closes.
    /// </summary>
    public void DetachFromSettings()
    {
        _modelUnitSubscription.Dispose();
    }

    /// <summary>
    /// Updates the project information and triggers background data loading.
    /// </summary>
    /// <param name="info">Must be an <see cref="InversionDialogInfo"/>; comes in as <see cref="object"/> by framework contract.</param>
    /// <exception cref="ArgumentException">Thrown when <paramref name="info"/> is not an <see cref="InversionDialogInfo"/>.</exception>
    public void UpdateInfo(object info)
    {
        if (info is InversionDialogInfo dialogInfo)
        {
            _projectId = dialogInfo.ProjectId;
            ProjectName = dialogInfo.ProjectName;
            IsLoadingProject = true;
            // This is not awaited, so UpdateInfo returns immediately. UpdateProjectAsync catches
            // its own exceptions and reports them in ValidationError.
            UpdateProjectAsync().ConfigureAwait(false);
        }
        else
            throw new ArgumentException("Invalid info type", nameof(info));
    }

    partial void OnSurveySectionsChanging(ObservableCollection<PlotSection> value)
    {
        // The handler is detached from the old collection so that it stops updating the summary
        // after being replaced.
        SurveySections.CollectionChanged -= SurveyLinesOnCollectionChanged;
    }

    partial void OnSurveySectionsChanged(ObservableCollection<PlotSection> value)
    {
        value.CollectionChanged += SurveyLinesOnCollectionChanged;
        // The old selection may refer to lines that are no longer in the project, so it is cleared
        // whenever the line collection is replaced.
        SelectedSections.Clear();
        UpdateSelectAllState();
    }

    partial void OnSelectedSectionsChanging(ObservableCollection<PlotSection> value)
    {
        SelectedSections.CollectionChanged -= SelectedLinesOnCollectionChanged;
    }

    partial void OnSelectedSectionsChanged(ObservableCollection<PlotSection> value)
    {
        value.CollectionChanged += SelectedLinesOnCollectionChanged;
        UpdateSelectAllState();
    }

    partial void OnSelectAllSurveyLinesChanged(bool? value)
    {
        // Re-entrancy from the collection handlers below (or UpdateSelectAllState) must not
        // loop back into bulk selection changes.
        if (_isUpdatingSelection) return;
        _isUpdatingSelection = true;
        try
        {
            // When every line is selected, including the case of zero lines, any toggle clears the
            // selection. Otherwise only a check selects all, and an uncheck leaves a partial
            // selection as it is.
            if (SelectedSections.Count == SurveySections.Count)
                // Every line was selected: any toggle deselects all.
                SelectedSections = [];
            else if (value == true)
                // Empty or mixed selection: a check selects all.
                SelectedSections = new ObservableCollection<PlotSection>(SurveySections);
        }
        finally
        {
            _isUpdatingSelection = false;
        }

        UpdateSelectAllState();
    }

    partial void OnInversionNameChanged(string value)
    {
        // Only track as manual when the name is set by the user,
        // not programmatically.
        if (!_nameSetProgrammatically)
            _userEditedInversionName = true;
        ValidateInversionName(value);
    }

    partial void OnSelectedConstraintModeChanged(ConstraintDisplayItem value)
    {
        // Keep the LupusRunSettings property in sync so the inversion uses the selected mode.
        var setting = _settings.GetSubSetting(nameof(LupusRunSettings.InversionConstraintMode), typeof(ConstraintMode));
        // Writing only on a real change avoids a redundant write to the setting.
        if (!Equals(setting.Value, value.Value))
            setting.Value = value.Value;

        // The effective value shown in both manual-value rows belongs to the newly
        // selected mode; re-resolve it like a freshly opened dialog.
        RefreshConstraintPresetValues();

        // Auto-update the default name when the user has not manually customized it.
        if (!string.IsNullOrEmpty(ProjectName))
        {
            if (!_userEditedInversionName)
            {
                SetInversionNameProgrammatically(BuildDefaultInversionName(ProjectName));
            }
            else
            {
                // A manually edited name still follows a mode change: a leading
                // mode prefix followed by "_" is swapped for the new mode.
                string newPrefix = value.Value.ToString();
                foreach (ConstraintMode mode in Enum.GetValues<ConstraintMode>())
                {
                    string oldPrefix = mode.ToString();
                    // For example, with a new mode M, a name such as "LCI_North" becomes
                    // "M_North". Names without a mode prefix followed by "_" stay as they are.
                    if (InversionName.StartsWith(oldPrefix + "_", StringComparison.Ordinal))
                    {
                        // The edit flag stays true, so the user's custom part is kept on later
                        // mode changes as well.
                        _nameSetProgrammatically = true;
                        InversionName = newPrefix + InversionName.Substring(oldPrefix.Length);
                        _nameSetProgrammatically = false;
                        break;
                    }
                }
            }
        }
    }
}
