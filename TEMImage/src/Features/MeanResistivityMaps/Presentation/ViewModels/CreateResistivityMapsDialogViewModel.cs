/*
 * View model for a dialog that gathers the options for building mean resistivity maps from one
 * inversion run. Initialize fills the run list and proposes a free grid name, and ApplyDefaults
 * copies saved settings into text fields. Those fields stay strings and are parsed with the
 * invariant culture only when CreateMaps runs; bad input falls back to fixed defaults. CreateMaps
 * stores a MeanResistivityMapRequest in Result and raises RequestClose with it, while Cancel
 * clears Result and raises it with null. Changing the selected run or grid name raises change
 * notifications for CanCreateMaps, and the grid name also refreshes the validation message.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TEMImage.Features.MeanResistivityMaps.Domain.Entities;
using TEMImage.Features.MeanResistivityMaps.Settings;
using TEMImage.Lang;
using TEMImage.Shared.Types;

namespace TEMImage.Features.MeanResistivityMaps.Presentation.ViewModels;

public partial class CreateResistivityMapsDialogViewModel : ObservableObject
{
    private const double DefaultGridResolution = 10d;
    /// <summary>
    /// Whole-string match, so only ASCII letters, digits, underscore and hyphen are allowed.
    /// </summary>
    private static readonly Regex ValidGridNamePattern = new("^[a-zA-Z0-9_-]+$", RegexOptions.Compiled);

    [ObservableProperty] private ObservableCollection<InversionRunOption> _inversionRuns = new();
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanCreateMaps))]
    private InversionRunOption? _selectedInversionRun;
    [ObservableProperty] private bool _isIdwSelected = true;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanCreateMaps))][NotifyPropertyChangedFor(nameof(GridNameValidationMessage))]
    private string _gridName = string.Empty;
    /// <summary>
    /// Numeric inputs are kept as text for binding, so "2.0" must use a period to parse.
    /// </summary>
    [ObservableProperty] private string _gridResolution = "10";
    [ObservableProperty] private string _searchRadius = "50";
    [ObservableProperty] private bool _useLogTransform = true;
    [ObservableProperty] private string _idwPower = "2.0";
    [ObservableProperty] private string _idwRadius = "50";
    [ObservableProperty] private string _idwMinNeighbors = "1";
    [ObservableProperty] private string _idwMaxNeighbors = "16";
    [ObservableProperty] private string _krigingRadius = "50";
    [ObservableProperty] private string _krigingMaxNeighbors = "48";
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(DialogTitle))][NotifyPropertyChangedFor(nameof(DialogSubtitle))]
    private ModelUnit _displayUnit;

    /// <summary>Dialog title suited to the display unit.</summary>
    public string DialogTitle => DisplayUnit == ModelUnit.Conductivity ? Resources.MeanRes_CreateTitleConductivity : Resources.MeanRes_CreateTitle;
    /// <summary>Dialog subtitle suited to the display unit.</summary>
    public string DialogSubtitle => DisplayUnit == ModelUnit.Conductivity ? Resources.MeanRes_CreateSubtitleConductivity : Resources.MeanRes_CreateSubtitle;

    public bool IsGridNameValid
    {
        get
        {
            // Length is measured after trimming, so " ab " is valid but a nine-character name is
            // not.
            var trimmed = GridName?.Trim() ?? string.Empty;
            return trimmed.Length > 0 && trimmed.Length <= 8 && ValidGridNamePattern.IsMatch(trimmed);
        }
    }

    public string GridNameValidationMessage
    {
        get
        {
            // Runs the same checks as IsGridNameValid in the same order and returns the first
            // failure's message; an empty result means the name is valid.
            var trimmed = GridName?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(trimmed))
                return Resources.MeanRes_NameRequired;
            if (trimmed.Length > 8)
                return Resources.MeanRes_MaxChars;
            if (!ValidGridNamePattern.IsMatch(trimmed))
                return Resources.MeanRes_InvalidChars;
            return string.Empty;
        }
    }

    public bool CanCreateMaps => SelectedInversionRun != null && IsGridNameValid;

    /// <summary>
    /// Set by CreateMaps on success and cleared by Cancel, so the owner can read it after
    /// RequestClose fires.
    /// </summary>
    public MeanResistivityMapRequest? Result { get; private set; }

    public event Action<object?>? RequestClose;

    public void Initialize(IReadOnlyList<InversionRunOption> runs, IReadOnlyList<string> existingGridSetNames, long? preferredInversionId = null)
    {
        InversionRuns = new ObservableCollection<InversionRunOption>(runs);
        if (runs.Count > 0)
        {
            // A preferred id that is not in the list leaves no run selected, so the user must pick
            // one.
            var preferred = preferredInversionId.HasValue
                ? runs.FirstOrDefault(r => r.InversionRunId == preferredInversionId.Value)
                : null;
            SelectedInversionRun = preferred;
        }
        else
        {
            SelectedInversionRun = null;
            return;
        }

        // Reached only when runs exist; with an empty list GridName keeps its previous value.
        GridName = GenerateDefaultName(existingGridSetNames);
    }

    public void ApplyDefaults(MeanResistivityMapsSettings settings)
    {
        if (settings == null)
            return;

        GridResolution = settings.DefaultGridResolutionMeters.ToString(CultureInfo.InvariantCulture);
        UseLogTransform = settings.DefaultUseLogTransform;
        IsIdwSelected = settings.LastUseIdw;

        // A missing defaults block is replaced by a freshly constructed one.
        var idw = settings.IdwDefaults ?? new MeanResistivityIdwDefaults();
        IdwPower = idw.Power.ToString(CultureInfo.InvariantCulture);
        IdwRadius = idw.SearchRadiusMeters.ToString(CultureInfo.InvariantCulture);
        IdwMinNeighbors = idw.MinNeighbors.ToString(CultureInfo.InvariantCulture);
        IdwMaxNeighbors = idw.MaxNeighbors.ToString(CultureInfo.InvariantCulture);

        var kriging = settings.KrigingDefaults ?? new MeanResistivityKrigingDefaults();
        KrigingRadius = kriging.SearchRadiusMeters.ToString(CultureInfo.InvariantCulture);
        KrigingMaxNeighbors = kriging.MaxNeighbors.ToString(CultureInfo.InvariantCulture);

        // SearchRadius is the field CreateMaps reads for both methods, so it is seeded from the
        // active method's radius.
        SearchRadius = IsIdwSelected ? IdwRadius : KrigingRadius;
    }

    private static string GenerateDefaultName(IReadOnlyList<string> existingNames)
    {
        // Case-insensitive, so an existing "MAP1" blocks "map1"; with {"map1","map2"} the result
        // is "map3". If map1 to map999 are all taken, the empty result fails validation as a
        // missing name.
        var existing = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
        for (var i = 1; i <= 999; i++)
        {
            var candidate = $"map{i}";
            if (!existing.Contains(candidate))
                return candidate;
        }

        return string.Empty;
    }

    [RelayCommand]
    private void CreateMaps()
    {
        ErrorMessage = string.Empty;

        if (SelectedInversionRun == null)
        {
            ErrorMessage = Resources.MeanRes_SelectInversionRun;
            return;
        }

        // Here only a blank name is rejected; the length and character rules live in
        // IsGridNameValid and CanCreateMaps.
        var gridName = GridName.Trim();
        if (string.IsNullOrWhiteSpace(gridName))
        {
            ErrorMessage = Resources.MeanRes_EnterName;
            return;
        }

        var method = IsIdwSelected ? InterpolationMethod.Idw : InterpolationMethod.Kriging;
        // Unparsable text gives 10 and a non-positive value becomes 0, so "abc" gives 10 and "-5"
        // gives 0.
        var gridResolution = ParseDouble(GridResolution, DefaultGridResolution);
        if (gridResolution <= 0)
            gridResolution = 0;

        // The IDW radius comes from SearchRadius, not IdwRadius; neighbor counts are raised to at
        // least 1, so "0" becomes 1, while the power is not clamped.
        var idw = new IdwSettings(
            ParseDouble(IdwPower, 2.0),
            Math.Max(0, ParseDouble(SearchRadius, 50.0)),
            Math.Max(1, ParseInt(IdwMinNeighbors, 1)),
            Math.Max(1, ParseInt(IdwMaxNeighbors, 16)));

        var searchRadius = Math.Max(0, ParseDouble(SearchRadius, 50.0));
        // The first argument is the radius raised to at least 1, so a radius of "0.5" passes 1 and
        // then 0.5.
        var kriging = new KrigingSettings(
            Math.Max(1.0, searchRadius),
            searchRadius,
            1.0,
            0.0,
            Math.Max(1, ParseInt(KrigingMaxNeighbors, 48)),
            VariogramFunction.Exponential);

        // The radius check applies only to kriging; IDW goes on even with a radius of 0.
        if (method == InterpolationMethod.Kriging && kriging.SearchRadiusMeters <= 0)
        {
            ErrorMessage = Resources.MeanRes_EnterSearchRadius;
            return;
        }

        Result = new MeanResistivityMapRequest(
            SelectedInversionRun.InversionRunId,
            gridName,
            method,
            UseLogTransform,
            gridResolution,
            idw,
            kriging);

        // Raised only on success; every error path returns with ErrorMessage set and no close
        // request.
        RequestClose?.Invoke(Result);
    }

    [RelayCommand]
    private void Cancel()
    {
        Result = null;
        RequestClose?.Invoke(null);
    }

    private static double ParseDouble(string? text, double fallback)
    {
        // Float style accepts surrounding whitespace, a sign, a decimal point and an exponent but
        // no thousands separator, so "1,5" or null yields the fallback.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;
    }

    private static int ParseInt(string? text, int fallback)
    {
        // Integer style rejects a decimal point, so "16.0" yields the fallback.
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;
    }
}
