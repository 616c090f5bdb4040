/*
 * Runs a WPF dialog that gathers the settings for an inversion run: survey lines, model layering,
 * constraints, start model, thread count and run name. It reads them from and writes them to the
 * shared UserSettings.Instance.InverseSettings object. The constructor fills the controls from
 * those settings, and the Loaded handler then lists the project's lines. Each later change to the
 * line selection recomputes the first-layer and last-depth defaults from the RxTx gate times.
 * Three flags, for line selection, name validity and constraint inputs, are kept current by their
 * validators and together enable OK. On OK the inputs are checked again and saved, the chosen
 * lines, name and copy-folder flag are published through the public properties, and the dialog
 * closes with a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TEMImager.Services;
using TEMImager.Helper;

namespace TEMImager.Views
{
    public partial class InversionSetupForm : Window
    {
        /// <summary>
        /// Source of survey lines, station rows, RxTx specs and existing inversion models. It is
        /// required, so the constructor throws on null.
        /// </summary>
        private readonly TEMProjectService _temProjectService;
        /// <summary>
        /// True while at least one line is selected. UpdateSelectionSummary and the empty-project
        /// path set it, and UpdateOkButtonState reads it as one of its three gates.
        /// </summary>
        private bool _hasLineSelection;
        /// <summary>
        /// The three result properties are assigned only in OkButton_Click. A cancelled dialog
        /// therefore leaves them at these defaults: an empty line list, an empty name and false.
        /// </summary>
        public List<int> SelectedLineNumbers { get; private set; } = new List<int>();
        public string SelectedInversionName { get; private set; } = string.Empty;
        public bool CopyRunFolderSelected { get; private set; }

        /// <summary>
        /// Backing list for the line ListBox, rebuilt by LoadAvailableLines. When no line is
        /// selected it also supplies the line numbers used for the automatic layer defaults.
        /// </summary>
        private List<LineInfo> _availableLines = new List<LineInfo>();
        /// <summary>
        /// Both flags start true, so the OK button is not blocked before the first validation pass
        /// has run; the validators overwrite them.
        /// </summary>
        private bool _isNameInputValid = true;
        private bool _areConstraintInputsValid = true;
        /// <summary>
        /// Original brushes are captured lazily the first time each box is validated. A box painted
        /// red can then be restored to its own theme colour rather than a hard-coded one.
        /// </summary>
        private Brush? _defaultInversionNameBorderBrush;
        private Brush? _defaultHorizontalConstraintForeground;
        private Brush? _defaultVerticalConstraintForeground;
        private Brush? _defaultLcAutoScalePowerForeground;
        private Brush? _defaultLcRefDistanceForeground;
        private Brush? _defaultSciMaxDistanceForeground;
        /// <summary>
        /// Names of inversions already in the project, trimmed and compared case-insensitively, so
        /// a new 'Run_1' collides with an existing 'run_1'.
        /// </summary>
        private readonly HashSet<string> _existingInversionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Message from the last name validation, reused by OkButton_Click; it is null when the
        /// name is acceptable.
        /// </summary>
        private string? _inversionNameValidationError;
        /// <summary>
        /// Last name this form generated. A current name equal to it is treated as untouched, so it
        /// may be replaced when the constraint changes.
        /// </summary>
        private string? _lastSuggestedInversionName;

        public InversionSetupForm(TEMProjectService temProjectService)
        {
            InitializeComponent();

            _temProjectService = temProjectService ?? throw new ArgumentNullException(nameof(temProjectService));

            // Lines are loaded on Loaded rather than here. Until that handler runs,
            // _availableLines is empty and nothing can be selected.
            this.Loaded += InversionSetupForm_Loaded;
            LineNumbersListBox.SelectionChanged += LineNumbersListBox_SelectionChanged;
            InversionConstraintComboBox.SelectionChanged += InversionConstraintComboBox_SelectionChanged;
            // Existing names must be gathered before LoadInversionSettings, because that call ends
            // with ValidateInversionNameInput, and its duplicate check reads this set.
            RefreshExistingInversionNames();
            // Runs before any line is listed. Its automatic layer defaults therefore see no
            // selected or available lines and fall back to the project-level RxTx specs.
            LoadInversionSettings();
        }

        private async void InversionSetupForm_Loaded(object sender, RoutedEventArgs e)
        {
            // LoadAvailableLines contains no await, so it completes synchronously on the UI
            // thread. It catches its own exceptions, since one escaping an async void handler
            // could not be caught by any caller.
            await LoadAvailableLines();
        }

        /// <summary>
        /// Logs available lines from project data and populates the UI list.
        /// </summary>
        private async Task LoadAvailableLines()
        {
            try
            {
                // Prefer SurveyLines (project) to avoid missing headers from query joins
                var allLines = _temProjectService.SurveyLines?
                    .GroupBy(sl => sl.LineNumber)
                    .Select(g => g.First())
                    .OrderBy(sl => sl.LineNumber)
                    .ToList();

                if (allLines == null || !allLines.Any())
                {
                    SelectionSummaryTextBlock.Text = "No survey lines found in project";
                    _hasLineSelection = false;
                    UpdateOkButtonState();
                    return;
                }

                _availableLines.Clear();

                foreach (var surveyLine in allLines)
                {
                    try
                    {
                        // The station count is the number of station stack rows for the line; a
                        // null result counts as zero stations.
                        var stationData = _temProjectService.GetStationStackData(surveyLine.LineNumber)?.ToList();
                        if (stationData == null) stationData = new List<StationStackData>();

                        var lineInfo = new LineInfo
                        {
                            LineNumber = surveyLine.LineNumber,
                            StationCount = stationData.Count,
                        };

                        _availableLines.Add(lineInfo);

                        Console.WriteLine($"Added line {surveyLine.LineNumber} with {stationData.Count} stations");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error loading data for line {surveyLine.LineNumber}: {ex.Message}");
                        // A line whose station data fails to load is still listed with zero
                        // stations. One bad line therefore neither hides the others nor aborts the
                        // form.
                        _availableLines.Add(new LineInfo
                        {
                            LineNumber = surveyLine.LineNumber,
                            StationCount = 0
                        });
                    }
                }

                // Reset binding to ensure UI refresh under arbitrary layout styles
                LineNumbersListBox.ItemsSource = null;
                // ItemsSource is cleared first because assigning the same list instance again
                // would not register as a property change. List<T> raises no change notifications,
                // so without the reset the ListBox would keep its old items.
                LineNumbersListBox.ItemsSource = _availableLines;

                // Force a layout refresh to avoid off-cycle binding issues
                if (_availableLines.Count > 0)
                {
                    LineNumbersListBox.UpdateLayout();
                }

                // If any SurveyLine values are missing from _availableLines, surface them
                try
                {
                    // Compares the deduplicated survey line numbers with the listed ones and logs
                    // the difference. The empty catch keeps this diagnostic from ever aborting the
                    // load.
                    var allLineNumbers = allLines.Select(sl => sl.LineNumber).ToList();
                    var availableLineNumbers = _availableLines.Select(li => li.LineNumber).ToList();
                    var missing = allLineNumbers.Except(availableLineNumbers).OrderBy(x => x).ToList();
                    Console.WriteLine($"InversionSetup: SurveyLines={allLineNumbers.Count}, Available={availableLineNumbers.Count}, MissingCount={missing.Count}");
                    if (missing.Count > 0)
                    {
                        Console.WriteLine("InversionSetup: Missing line numbers → " + string.Join(", ", missing));
                    }
                }
                catch { }

                // Update selection summary in case items were pre-selected programmatically
                UpdateSelectionSummary();

                Console.WriteLine($"Loaded {_availableLines.Count} lines for inversion setup");

                if (!_availableLines.Any())
                {
                    SelectionSummaryTextBlock.Text = "No survey lines found in project";
                    _hasLineSelection = false;
                    UpdateOkButtonState();
                }
            }
            catch (Exception ex)
            {
                // Any failure outside the per-line handling is reported, and the window closes
                // without DialogResult being set, so ShowDialog reports false to the caller.
                Console.WriteLine($"Error in LoadAvailableLines: {ex.Message}");
                MessageBox.Show($"Error loading survey lines: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                this.Close();
            }
        }

        /// <summary>
        /// Copies the stored settings into the controls. Numbers are formatted with the invariant
        /// culture so that SaveInversionSettings can parse them back with the same culture.
        /// </summary>
        private void LoadInversionSettings()
        {
            var settings = UserSettings.Instance.InverseSettings;
            // Clear the last inversion name each time the setup form opens
            if (settings != null)
            {
                // The cleared name goes into the shared settings object at once. The same holds
                // for the moment reset and the normalised thread count below, so these changes
                // stand even if the dialog is cancelled.
                settings.LastInversionName = string.Empty;
            }
            NumberOfLayersTextBox.Text = settings.Nlayers.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Must follow the layer-count assignment: with mixed RxTx specs it reads that box and
            // may raise the count to 30.
            ApplyAutomaticLayerDefaults();
            var desiredStartModelMode = settings.StartModelMode ?? "Auto";
            StartModelModeComboBox.SelectedValue = desiredStartModelMode;
            ManualStartModelTextBox.Text = settings.ManualStartModelResistivity.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
            LcAutoScaleCheckBox.IsChecked = settings.LcAutoScale;
            // Any stored mode other than Manual, in any case, becomes Auto, so an unset or unknown
            // value selects Auto.
            LcAutoScalePowerModeComboBox.SelectedValue = NormalizeAutoManualMode(settings.LcAutoScalePowerMode);
            LcAutoScalePowerTextBox.Text = settings.LcAutoScalePower.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
            LcElevationRefCheckBox.IsChecked = settings.LcElevationRef;
            LcRefDistanceModeComboBox.SelectedValue = NormalizeAutoManualMode(settings.LcRefDistanceMode);
            LcRefDistanceTextBox.Text = settings.LcRefDistance.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
            SciMaxDistanceModeComboBox.SelectedValue = NormalizeAutoManualMode(settings.SciMaxDistanceMode);
            SciMaxDistanceTextBox.Text = settings.SciMaxDistance.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
            UpdateStartModelControls();
            // When a stored mode string is missing, the mode is inferred from the stored
            // smoothness; for example, a LateralSmoothness of 1.1 selects Tight.
            HorizontalConstraintComboBox.SelectedValue = NormalizeConstraintMode(settings.HorizontalConstraintMode, settings.LateralSmoothness, true);
            VerticalConstraintComboBox.SelectedValue = NormalizeConstraintMode(settings.VerticalConstraintMode, settings.VerticalSmoothness, false);
            HorizontalConstraintValueTextBox.Text = settings.LateralSmoothness.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
            VerticalConstraintValueTextBox.Text = settings.VerticalSmoothness.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
            // Norm types other than 1 are shown as 2. The combo values are strings, so the int is
            // formatted invariantly to match them.
            VerticalConstraintNormTypeComboBox.SelectedValue = NormalizeConstraintNormType(settings.VerticalConstraintNormType).ToString(System.Globalization.CultureInfo.InvariantCulture);
            LateralConstraintNormTypeComboBox.SelectedValue = NormalizeConstraintNormType(settings.LateralConstraintNormType).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Runs only after both constraint combos and value boxes are filled, so enablement and
            // validation see the final values.
            UpdateConstraintControls();
            // Constraint: default to LCI unless previously SCI
            string cCode = (settings.InversionConstraint ?? "LCI").ToUpperInvariant();
            // Because the form is not yet loaded, this selection does not trigger the name
            // refresh. The forced refresh below generates the name instead.
            InversionConstraintComboBox.SelectedValue = cCode == "SCI" ? "SCI" : "LCI";
            // Moment: the setup form always defaults to Both on open
            MomentComboBox.SelectedValue = "Both";
            settings.InversionMoment = "Both";
            InitializeCpuThreadOptions(settings);
            // The name box's original border brush is captured before the first validation can
            // paint it red.
            if (_defaultInversionNameBorderBrush == null && InversionNameTextBox != null)
            {
                _defaultInversionNameBorderBrush = InversionNameTextBox.BorderBrush;
            }
            // force ignores whatever the box holds, so each opening starts with a freshly
            // generated name for the selected constraint. That name is then checked against
            // existing names.
            RefreshSuggestedInversionName(force: true);
            ValidateInversionNameInput();
        }

        /// <summary>
        /// Overwrites the first-layer and last-depth boxes with values derived from the latest gate
        /// time of the relevant lines. Values typed there by hand are replaced on every change to
        /// the line selection.
        /// </summary>
        private void ApplyAutomaticLayerDefaults()
        {
            var settings = UserSettings.Instance.InverseSettings;
            if (settings == null)
            {
                return;
            }

            var recommendation = BuildAutomaticLayerDefaultsRecommendation(settings);
            if (recommendation == null)
            {
                FirstLayerTextBox.Text = settings.FirstLayer.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
                LastLayerTextBox.Text = settings.LastDepth.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
                return;
            }

            FirstLayerTextBox.Text = recommendation.FirstLayer.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
            LastLayerTextBox.Text = recommendation.LastDepth.ToString("G", System.Globalization.CultureInfo.InvariantCulture);

            // The layer count is only ever raised, never lowered: 20 or unparsable text becomes
            // 30, while 40 is left as is.
            if (recommendation.HasMixedRxTxIds)
            {
                // Recommend a denser model when multiple RxTx specs are present.
                if (!int.TryParse(NumberOfLayersTextBox.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var currentLayers) || currentLayers < 30)
                {
                    NumberOfLayersTextBox.Text = "30";
                }
            }
        }

        private LayerDefaultsRecommendation? BuildAutomaticLayerDefaultsRecommendation(InverseSettings settings)
        {
            var selectedLineNumbers = GetLineNumbersForAutomaticLayerDefaults();
            var resolvedRxTxIds = new HashSet<long>();
            double maxGateTimeSeconds = 0;
            var hasAnySpec = false;

            foreach (var lineNumber in selectedLineNumbers)
            {
                AddRxTxSpecSummary(_temProjectService.GetRxTxSpecs(lineNumber), resolvedRxTxIds, ref maxGateTimeSeconds, ref hasAnySpec);

                var stationRows = _temProjectService.GetStationStackData(lineNumber).ToList();
                foreach (var stationRow in stationRows)
                {
                    // Stations without a positive spec id are skipped, so only real per-station
                    // associations are looked up.
                    if (!stationRow.RxTxSpecsId.HasValue || stationRow.RxTxSpecsId.Value <= 0)
                    {
                        continue;
                    }

                    // Each station triggers a lookup even when its id repeats. The id set removes
                    // duplicates, so 50 stations on spec 5 still count as one id.
                    AddRxTxSpecSummary(_temProjectService.GetRxTxSpecsById(stationRow.RxTxSpecsId), resolvedRxTxIds, ref maxGateTimeSeconds, ref hasAnySpec);
                }
            }

            if (!hasAnySpec)
            {
                // Project-level fallback specs act as a catch-all for lines that do not have a per-line spec association.
                AddRxTxSpecSummary(_temProjectService.GetRxTxSpecs(null), resolvedRxTxIds, ref maxGateTimeSeconds, ref hasAnySpec);
            }

            // With no specs found anywhere, the stored depths are kept and the layer count is left
            // alone.
            if (!hasAnySpec)
            {
                return new LayerDefaultsRecommendation(settings.FirstLayer, settings.LastDepth, HasMixedRxTxIds: false);
            }

            var (firstLayer, lastDepth) = ResolveAutomaticLayerDepths(maxGateTimeSeconds, settings);
            // Mixed means more than one distinct id was seen, so the project-level fallback spec
            // on its own can never trigger the 30-layer minimum.
            return new LayerDefaultsRecommendation(firstLayer, lastDepth, HasMixedRxTxIds: resolvedRxTxIds.Count > 1);
        }

        /// <summary>
        /// Uses the selected lines when any are selected, otherwise every listed line. During
        /// construction both are empty, which sends the caller straight to the project-level specs.
        /// </summary>
        private List<int> GetLineNumbersForAutomaticLayerDefaults()
        {
            // SelectedItems is non-generic, hence the cast to IEnumerable. The ?. chain yields
            // null when the ListBox does not exist yet.
            var selectedLineNumbers = (LineNumbersListBox?.SelectedItems as System.Collections.IEnumerable)?
                .Cast<LineInfo>()
                .Select(line => line.LineNumber)
                .Distinct()
                .OrderBy(lineNumber => lineNumber)
                .ToList();

            if (selectedLineNumbers is { Count: > 0 })
            {
                return selectedLineNumbers;
            }

            return _availableLines
                .Select(line => line.LineNumber)
                .Distinct()
                .OrderBy(lineNumber => lineNumber)
                .ToList();
        }

        /// <summary>
        /// Folds one spec record into the running totals. Any non-null spec marks that specs were
        /// found, even one whose id is zero or less, but only positive ids count toward the
        /// mixed-spec test.
        /// </summary>
        private static void AddRxTxSpecSummary(RxTxSpecsInfo? rxTxSpecsInfo, ISet<long> resolvedRxTxIds, ref double maxGateTimeSeconds, ref bool hasAnySpec)
        {
            var specs = rxTxSpecsInfo?.RxTxSpecs;
            if (specs == null)
            {
                return;
            }

            hasAnySpec = true;
            // Math.Max keeps the latest gate across all records; a running 0.001 and a new 0.0004
            // stay at 0.001.
            maxGateTimeSeconds = Math.Max(maxGateTimeSeconds, GetMaxGateTimeSeconds(specs));
            if (rxTxSpecsInfo is not null && rxTxSpecsInfo.RxTxSpecsId > 0)
            {
                resolvedRxTxIds.Add(rxTxSpecsInfo.RxTxSpecsId);
            }
        }

        /// <summary>
        /// Latest gate centre time over the LM and HM gates. A missing array counts as empty, and
        /// two empty arrays give 0, which ResolveAutomaticLayerDepths treats as no information.
        /// </summary>
        private static double GetMaxGateTimeSeconds(RxTxSpecs specs)
        {
            var lmGateTimes = specs.LM_GateCentreTime ?? Array.Empty<double>();
            var hmGateTimes = specs.HM_GateCentreTime ?? Array.Empty<double>();
            var maxLmGateTime = lmGateTimes.Length > 0 ? lmGateTimes.Max() : 0;
            var maxHmGateTime = hmGateTimes.Length > 0 ? hmGateTimes.Max() : 0;
            return Math.Max(maxLmGateTime, maxHmGateTime);
        }

        /// <summary>
        /// Maps the latest gate time in seconds onto a first-layer thickness and last depth through
        /// fixed bands. Below 0.0005 gives (1, 100), below 0.001 gives (1, 150), below 0.005 gives
        /// (1, 200), and anything later gives (3, 600); 0.0008 s, for instance, yields a last depth
        /// of 150. Zero or negative times keep the stored settings.
        /// </summary>
        private static (double FirstLayer, double LastDepth) ResolveAutomaticLayerDepths(double maxGateTimeSeconds, InverseSettings settings)
        {
            if (maxGateTimeSeconds <= 0)
            {
                return (settings.FirstLayer, settings.LastDepth);
            }

            if (maxGateTimeSeconds < 0.0005)
            {
                return (1, 100);
            }

            if (maxGateTimeSeconds < 0.001)
            {
                return (1, 150);
            }

            if (maxGateTimeSeconds < 0.005)
            {
                return (1, 200);
            }

            return (3, 600);
        }

        /// <summary>
        /// Holds one recommendation; HasMixedRxTxIds is what triggers the minimum of 30 layers.
        /// </summary>
        private sealed record LayerDefaultsRecommendation(double FirstLayer, double LastDepth, bool HasMixedRxTxIds);

        /// <summary>
        /// Writes the form back into the shared settings object. Numbers that fail to parse, or
        /// fall outside their accepted range, leave the previous setting in place. Combo-based
        /// modes are always rewritten through their normalisers.
        /// </summary>
        private void SaveInversionSettings()
        {
            var settings = UserSettings.Instance.InverseSettings;
            
            // These three parses use the invariant culture, matching the invariant text the boxes
            // are filled with. Text that
            // fails to parse leaves the old value in place.
            if (int.TryParse(NumberOfLayersTextBox.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int nlayers))
                settings.Nlayers = nlayers;
            
            if (double.TryParse(FirstLayerTextBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double firstLayer))
                settings.FirstLayer = firstLayer;
            
            if (double.TryParse(LastLayerTextBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lastLayer))
                settings.LastDepth = lastLayer;

            // Modes are read before the smoothness values below are overwritten. A combo with no
            // selection is therefore inferred from the stored values, not the new ones.
            settings.HorizontalConstraintMode = GetSelectedConstraintMode(HorizontalConstraintComboBox, settings.LateralSmoothness, true);
            settings.VerticalConstraintMode = GetSelectedConstraintMode(VerticalConstraintComboBox, settings.VerticalSmoothness, false);

            // Tight stores the fixed tight value, Manual stores the typed value only if it is
            // above 1, and anything else stores the normal value. For example, Manual with 0.8
            // saves 1.3 laterally.
            settings.LateralSmoothness = GetConstraintValue(HorizontalConstraintComboBox, HorizontalConstraintValueTextBox, normalValue: 1.3, tightValue: 1.1);
            settings.VerticalSmoothness = GetConstraintValue(VerticalConstraintComboBox, VerticalConstraintValueTextBox, normalValue: 2.0, tightValue: 1.5);
            settings.LateralConstraintNormType = GetSelectedConstraintNormType(LateralConstraintNormTypeComboBox);
            settings.VerticalConstraintNormType = GetSelectedConstraintNormType(VerticalConstraintNormTypeComboBox);
            // Store the constraint type (LCI or SCI)
            var constraintSelection = InversionConstraintComboBox.SelectedValue as string;
            // Any selection other than SCI, in any case, is stored as LCI.
            settings.InversionConstraint = string.Equals(constraintSelection, "SCI", StringComparison.OrdinalIgnoreCase) ? "SCI" : "LCI";
            // Preserve Start Model Mode selection
            var startModelMode = (StartModelModeComboBox.SelectedValue as string) ?? "Auto";
            // Stored as selected, without normalisation; only a missing selection becomes Auto.
            settings.StartModelMode = startModelMode;
            // Store manual starting model value if provided (> 0)
            if (double.TryParse(ManualStartModelTextBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double manualStart) && manualStart > 0)
                settings.ManualStartModelResistivity = manualStart;

            // Store constraint settings
            settings.LcAutoScale = LcAutoScaleCheckBox.IsChecked ?? false;
            settings.LcAutoScalePowerMode = GetSelectedAutoManualMode(LcAutoScalePowerModeComboBox);
            // Each manual power or distance is stored only when it parses above zero. The modes
            // are saved regardless, so Manual with empty text keeps the previous number.
            if (double.TryParse(LcAutoScalePowerTextBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lcAutoScalePower) && lcAutoScalePower > 0)
                settings.LcAutoScalePower = lcAutoScalePower;
            settings.LcElevationRef = LcElevationRefCheckBox.IsChecked ?? false;
            settings.LcRefDistanceMode = GetSelectedAutoManualMode(LcRefDistanceModeComboBox);
            if (double.TryParse(LcRefDistanceTextBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lcRefDistance) && lcRefDistance > 0)
                settings.LcRefDistance = lcRefDistance;
            settings.SciMaxDistanceMode = GetSelectedAutoManualMode(SciMaxDistanceModeComboBox);
            if (double.TryParse(SciMaxDistanceTextBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var sciMaxDistance) && sciMaxDistance > 0)
                settings.SciMaxDistance = sciMaxDistance;

            // A chosen list item wins; failing that, typed text is parsed; failing both, the
            // stored count is kept. The result is clamped to the range 1 to the CPU count, so 12
            // typed on 8 CPUs saves 8.
            var cpuCount = GetCpuCount();
            var selectedCpuThreadCount = settings.InversionThreadCount;
            var cpuThreadSelection = CpuThreadCountComboBox?.SelectedItem;
            if (cpuThreadSelection is int cpuThreadCount)
            {
                selectedCpuThreadCount = cpuThreadCount;
            }
            else if (int.TryParse(CpuThreadCountComboBox?.Text, out var typedThreadCount))
            {
                selectedCpuThreadCount = typedThreadCount;
            }
            settings.InversionThreadCount = NormalizeThreadCount(selectedCpuThreadCount, cpuCount);
            // Inversion method can be LM, HM, or Both
            var momentSelection = (MomentComboBox.SelectedValue as string) ?? "Both";
            // Any selection other than LM or HM, including none, is saved as Both.
            if (momentSelection != "LM" && momentSelection != "HM")
                momentSelection = "Both";
            settings.InversionMoment = momentSelection;

            // Save the typed inversion name (trimmed)
            var inversionName = GetTrimmedInversionName();
            // Only a name the helper accepts is remembered; otherwise the stored name is cleared.
            settings.LastInversionName = InversionNameHelper.IsValidManualName(inversionName, true)
                ? inversionName
                : string.Empty;
        }

        private void StartModelModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateStartModelControls();
        }

        private void InversionConstraintComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes fired while the XAML loads, or while LoadInversionSettings sets
            // the stored value, are ignored. After load, switching between LCI and SCI regenerates
            // the suggested name unless the user typed their own.
            if (!IsLoaded)
            {
                return;
            }

            RefreshSuggestedInversionName();
        }

        private void UpdateStartModelControls()
        {
            // Selection handlers can fire during InitializeComponent, before both controls are
            // assigned.
            if (StartModelModeComboBox == null || ManualStartModelTextBox == null) return;
            // Falls back from the selected value to the selected item's Tag, so this works either
            // way the items are defined. No selection counts as Auto, and only Manual enables the
            // text box.
            var selected = (StartModelModeComboBox.SelectedValue as string) ?? (StartModelModeComboBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "Auto";
            var isManual = string.Equals(selected, "Manual", StringComparison.OrdinalIgnoreCase);
            ManualStartModelTextBox.IsEnabled = isManual;
        }

        private void HorizontalConstraintComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateConstraintControls();
        }

        private void VerticalConstraintComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateConstraintControls();
        }

        private void UpdateConstraintControls()
        {
            // Selection handlers for these combos can run while InitializeComponent is still
            // creating controls, so this returns until every control it touches exists.
            if (HorizontalConstraintComboBox == null ||
                VerticalConstraintComboBox == null ||
                HorizontalConstraintValueTextBox == null ||
                VerticalConstraintValueTextBox == null ||
                LcAutoScalePowerModeComboBox == null ||
                LcAutoScalePowerTextBox == null ||
                LcRefDistanceModeComboBox == null ||
                LcRefDistanceTextBox == null ||
                SciMaxDistanceModeComboBox == null ||
                SciMaxDistanceTextBox == null)
            {
                return;
            }

            // The normal values passed here matter only when a combo has no selection; the mode is
            // then inferred as Normal and the value box stays disabled.
            var isHorizontalManual = string.Equals(GetSelectedConstraintMode(HorizontalConstraintComboBox, 1.3, true), "Manual", StringComparison.OrdinalIgnoreCase);
            var isVerticalManual = string.Equals(GetSelectedConstraintMode(VerticalConstraintComboBox, 2.0, false), "Manual", StringComparison.OrdinalIgnoreCase);
            HorizontalConstraintValueTextBox.IsEnabled = isHorizontalManual;
            VerticalConstraintValueTextBox.IsEnabled = isVerticalManual;
            LcAutoScalePowerTextBox.IsEnabled = string.Equals(GetSelectedAutoManualMode(LcAutoScalePowerModeComboBox), "Manual", StringComparison.OrdinalIgnoreCase);
            LcRefDistanceTextBox.IsEnabled = string.Equals(GetSelectedAutoManualMode(LcRefDistanceModeComboBox), "Manual", StringComparison.OrdinalIgnoreCase);
            SciMaxDistanceTextBox.IsEnabled = string.Equals(GetSelectedAutoManualMode(SciMaxDistanceModeComboBox), "Manual", StringComparison.OrdinalIgnoreCase);
            // Revalidates, because enabling or disabling a box changes whether its text must hold
            // a valid number.
            ValidateConstraintInputs();
        }

        private static string GetSelectedConstraintMode(ComboBox comboBox, double currentValue, bool isHorizontal)
        {
            var selected = (comboBox?.SelectedValue as string) ?? (comboBox?.SelectedItem as ComboBoxItem)?.Tag as string;
            return NormalizeConstraintMode(selected, currentValue, isHorizontal);
        }

        /// <summary>
        /// An explicit mode wins regardless of case. Otherwise the mode is inferred from the
        /// numeric value, using 1.3 and 1.1 horizontally and 2.0 and 1.5 vertically. A null mode
        /// with a vertical value of 1.5 gives Tight, and 1.7 gives Manual.
        /// </summary>
        private static string NormalizeConstraintMode(string? mode, double currentValue, bool isHorizontal)
        {
            if (string.Equals(mode, "Normal", StringComparison.OrdinalIgnoreCase))
            {
                return "Normal";
            }

            if (string.Equals(mode, "Tight", StringComparison.OrdinalIgnoreCase))
            {
                return "Tight";
            }

            if (string.Equals(mode, "Manual", StringComparison.OrdinalIgnoreCase))
            {
                return "Manual";
            }

            if (Approximately(currentValue, isHorizontal ? 1.3 : 2.0))
            {
                return "Normal";
            }

            if (Approximately(currentValue, isHorizontal ? 1.1 : 1.5))
            {
                return "Tight";
            }

            return "Manual";
        }

        private static double GetConstraintValue(ComboBox comboBox, TextBox textBox, double normalValue, double tightValue)
        {
            // The horizontal flag is recovered from normalValue, which works because callers pass
            // 1.3 for lateral and 2.0 for vertical. Passing normalValue as the current value makes
            // a combo with no selection resolve to Normal.
            var mode = GetSelectedConstraintMode(comboBox, normalValue, Approximately(normalValue, 1.3));
            if (string.Equals(mode, "Tight", StringComparison.OrdinalIgnoreCase))
            {
                return tightValue;
            }

            // Manual values must exceed 1.0, the same rule ValidateConstraintInput applies. 1.0 or
            // unparsable text falls back to the normal value.
            if (string.Equals(mode, "Manual", StringComparison.OrdinalIgnoreCase) &&
                double.TryParse(textBox?.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var manualValue) &&
                manualValue > 1.0)
            {
                return manualValue;
            }

            return normalValue;
        }

        private static int GetSelectedConstraintNormType(ComboBox comboBox)
        {
            var selected = (comboBox?.SelectedValue as string) ?? (comboBox?.SelectedItem as ComboBoxItem)?.Tag as string;
            // Only the string 1 selects norm type 1; any other value, or no selection, gives 2.
            return string.Equals(selected, "1", StringComparison.Ordinal) ? 1 : 2;
        }

        private static int NormalizeConstraintNormType(int normType)
        {
            // Stored norm types are clamped the same way, so 0 or 3 becomes 2.
            return normType == 1 ? 1 : 2;
        }

        private static string GetSelectedAutoManualMode(ComboBox comboBox)
        {
            var selected = (comboBox?.SelectedValue as string) ?? (comboBox?.SelectedItem as ComboBoxItem)?.Tag as string;
            return NormalizeAutoManualMode(selected);
        }

        private static string NormalizeAutoManualMode(string? mode)
        {
            return string.Equals(mode, "Manual", StringComparison.OrdinalIgnoreCase) ? "Manual" : "Auto";
        }

        /// <summary>
        /// Offers thread counts from 1 to the logical CPU count and writes the clamped stored count
        /// back to the settings. On 8 CPUs a stored 0 becomes 4 and a stored 16 becomes 8.
        /// </summary>
        private void InitializeCpuThreadOptions(InverseSettings settings)
        {
            if (CpuThreadCountComboBox == null)
            {
                return;
            }

            var cpuCount = GetCpuCount();
            // The items are boxed ints, which is why SaveInversionSettings tests SelectedItem with
            // is int.
            CpuThreadCountComboBox.ItemsSource = Enumerable.Range(1, cpuCount).ToList();
            var normalizedThreadCount = NormalizeThreadCount(settings.InversionThreadCount, cpuCount);
            settings.InversionThreadCount = normalizedThreadCount;
            CpuThreadCountComboBox.SelectedItem = normalizedThreadCount;
        }

        private static int GetCpuCount()
        {
            int logicalCpuCount;
            try
            {
                logicalCpuCount = Environment.ProcessorCount;
            }
            catch
            {
                // Any failure reading the processor count falls back to 1, and Math.Max keeps the
                // result at least 1.
                logicalCpuCount = 1;
            }

            return Math.Max(1, logicalCpuCount);
        }

        private static int GetDefaultThreadCount(int cpuCount)
        {
            // Half the CPUs rounded down, but at least one: 8 gives 4, 3 gives 1, 1 gives 1.
            return Math.Max(1, cpuCount / 2);
        }

        /// <summary>
        /// Non-positive counts take the default; positive ones are clamped to the CPU count, so 3
        /// on 8 CPUs stays 3.
        /// </summary>
        private static int NormalizeThreadCount(int threadCount, int cpuCount)
        {
            if (threadCount <= 0)
            {
                return GetDefaultThreadCount(cpuCount);
            }

            return Math.Max(1, Math.Min(threadCount, cpuCount));
        }

        private void SelectAllCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            LineNumbersListBox.SelectAll();
        }

        private void SelectAllCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            LineNumbersListBox.UnselectAll();
        }

        private void LineNumbersListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Keeps the select-all box in step with the list: none selected unchecks it, all
            // selected checks it, and a partial selection shows the indeterminate state.
            UpdateSelectionSummary();

            // Update select all checkbox state
            if (LineNumbersListBox.SelectedItems.Count == 0)
            {
                SelectAllCheckBox.IsChecked = false;
            }
            else if (LineNumbersListBox.SelectedItems.Count == _availableLines.Count)
            {
                SelectAllCheckBox.IsChecked = true;
            }
            else
            {
                SelectAllCheckBox.IsChecked = null; // Indeterminate state
            }

            // Runs on every selection change, replacing the first-layer and last-depth text with
            // the recommendation for the new set of lines.
            ApplyAutomaticLayerDefaults();
        }

        private void UpdateSelectionSummary()
        {
            // Sets the selection flag and the summary text. Two lines with 12 and 8 stations give
            // 'Selected: 2 lines (20 total stations)'.
            var selectedCount = LineNumbersListBox.SelectedItems.Count;
            _hasLineSelection = selectedCount > 0;

            if (selectedCount == 0)
            {
                SelectionSummaryTextBlock.Text = "No lines selected";
            }
            else
            {
                var selectedLines = LineNumbersListBox.SelectedItems.Cast<LineInfo>().ToList();
                var totalStations = selectedLines.Sum(l => l.StationCount);

                if (selectedCount == 1)
                {
                    var line = selectedLines.First();
                    SelectionSummaryTextBlock.Text = $"Selected: Line {line.LineNumber} ({line.StationCount} stations)";
                }
                else
                {
                    SelectionSummaryTextBlock.Text = $"Selected: {selectedCount} lines ({totalStations} total stations)";
                }
            }

            // The OK state must be refreshed here because the selection flag has just changed.
            UpdateOkButtonState();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the checks that gate the OK button, in the order selection, name, constraint
            // inputs, and reports the first failure in a message box.
            if (LineNumbersListBox.SelectedItems.Count == 0)
            {
                MessageBox.Show("Please select at least one line to invert.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var inversionName = GetTrimmedInversionName();
            if (!ValidateInversionNameInput())
            {
                MessageBox.Show(_inversionNameValidationError ?? "Inversion name can only contain letters, numbers, or underscores.",
                    "Invalid Name",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            if (!_areConstraintInputsValid)
            {
                MessageBox.Show("Manual horizontal/vertical constraint values must be greater than 1, and manual auto-scale/reference-distance values must be greater than 0.",
                    "Invalid Constraint Value",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Settings are saved only after every check passes, so a rejected click leaves the
            // shared settings unchanged.
            SaveInversionSettings();
            if (CopyInversionFolderCheckBox != null)
            {
                // When the checkbox is absent, the property keeps its false default.
                CopyRunFolderSelected = CopyInversionFolderCheckBox.IsChecked == true;
            }

            SelectedInversionName = inversionName;
            // Line numbers are returned ascending, regardless of the order in which they were
            // selected.
            SelectedLineNumbers = LineNumbersListBox.SelectedItems
                .Cast<LineInfo>()
                .Select(li => li.LineNumber)
                .OrderBy(ln => ln)
                .ToList();

            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void InversionNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidateInversionNameInput();
        }

        private void HorizontalConstraintValueTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each edit revalidates all five manual inputs, not only the edited one.
            ValidateConstraintInputs();
        }

        private void VerticalConstraintValueTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidateConstraintInputs();
        }

        private void LcAutoScalePowerModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateConstraintControls();
        }

        private void LcRefDistanceModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateConstraintControls();
        }

        private void SciMaxDistanceModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateConstraintControls();
        }

        private void LcAutoScalePowerTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidateConstraintInputs();
        }

        private void LcRefDistanceTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidateConstraintInputs();
        }

        private void SciMaxDistanceTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidateConstraintInputs();
        }

        /// <summary>
        /// Replaces the name only when forced, when the box is empty, or when it still holds the
        /// last generated suggestion, so a name the user typed survives constraint changes. After a
        /// suggestion for LCI, switching to SCI replaces it, but a typed 'Test_A' stays.
        /// </summary>
        private void RefreshSuggestedInversionName(bool force = false)
        {
            if (InversionNameTextBox == null)
            {
                return;
            }

            var constraint = GetSelectedConstraintCode();
            var currentName = GetTrimmedInversionName();
            var shouldUpdate = force
                || string.IsNullOrEmpty(currentName)
                || string.Equals(currentName, _lastSuggestedInversionName, StringComparison.Ordinal);

            if (!shouldUpdate)
            {
                return;
            }

            var suggestedName = InversionNameHelper.GenerateDefaultName(constraint);
            _lastSuggestedInversionName = suggestedName;

            if (!string.Equals(InversionNameTextBox.Text, suggestedName, StringComparison.Ordinal))
            {
                InversionNameTextBox.Text = suggestedName;
            }
        }

        private string GetSelectedConstraintCode()
        {
            // Returns the raw selected value, or the Tag, with LCI when nothing is selected.
            // Unlike the save path, it does not map other codes to LCI.
            var selectedTag = (InversionConstraintComboBox?.SelectedValue as string)
                ?? (InversionConstraintComboBox?.SelectedItem as ComboBoxItem)?.Tag as string
                ?? "LCI";
            return selectedTag;
        }

        private string GetTrimmedInversionName()
        {
            // Trimmed text, or empty when the box or its text is missing. Every name check and the
            // saved name use this form.
            return InversionNameTextBox?.Text?.Trim() ?? string.Empty;
        }

        private bool ValidateInversionNameInput()
        {
            var currentName = GetTrimmedInversionName();
            string? validationError = null;

            // Names the helper rejects get the letters, numbers and underscores message. Only
            // accepted, non-blank names go on to the case-insensitive duplicate test, so an empty
            // name never counts as a duplicate.
            if (!InversionNameHelper.IsValidManualName(currentName, true))
            {
                validationError = "Only letters, numbers, and underscores are allowed.";
            }
            else if (!string.IsNullOrWhiteSpace(currentName) && _existingInversionNames.Contains(currentName))
            {
                validationError = "This inversion name already exists. Please enter a unique name.";
            }

            // The flag and the message are stored for UpdateOkButtonState and OkButton_Click, then
            // shown on the box and the error text below.
            _isNameInputValid = validationError == null;
            _inversionNameValidationError = validationError;

            if (InversionNameTextBox != null)
            {
                if (_defaultInversionNameBorderBrush == null)
                {
                    _defaultInversionNameBorderBrush = InversionNameTextBox.BorderBrush;
                }

                // Red marks an invalid name; a valid one restores the brush captured before the
                // first change.
                InversionNameTextBox.BorderBrush = _isNameInputValid ? _defaultInversionNameBorderBrush : Brushes.Red;
            }

            if (InversionNameErrorTextBlock != null)
            {
                InversionNameErrorTextBlock.Text = validationError ?? string.Empty;
                InversionNameErrorTextBlock.Visibility = _isNameInputValid
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }

            UpdateOkButtonState();

            return _isNameInputValid;
        }

        private void UpdateOkButtonState()
        {
            if (OkButton == null)
            {
                return;
            }

            // OK is enabled only when a line is selected, the name is valid and every constraint
            // input is valid. Each flag is set by a different method, and each of those calls this
            // afterwards.
            OkButton.IsEnabled = _hasLineSelection && _isNameInputValid && _areConstraintInputsValid;
        }

        private void ValidateConstraintInputs()
        {
            // All five manual inputs must pass: the two smoothness values above 1, and the
            // auto-scale power, reference distance and SCI maximum distance above 0.
            _areConstraintInputsValid =
                ValidateConstraintInput(HorizontalConstraintComboBox, HorizontalConstraintValueTextBox, isHorizontal: true) &&
                ValidateConstraintInput(VerticalConstraintComboBox, VerticalConstraintValueTextBox, isHorizontal: false) &&
                ValidatePositiveManualInput(LcAutoScalePowerModeComboBox, LcAutoScalePowerTextBox, ref _defaultLcAutoScalePowerForeground) &&
                ValidatePositiveManualInput(LcRefDistanceModeComboBox, LcRefDistanceTextBox, ref _defaultLcRefDistanceForeground) &&
                ValidatePositiveManualInput(SciMaxDistanceModeComboBox, SciMaxDistanceTextBox, ref _defaultSciMaxDistanceForeground);
            UpdateOkButtonState();
        }

        /// <summary>
        /// Valid when the axis is not Manual, or when its text parses invariantly to more than 1,
        /// so 1.0 fails and 1.05 passes. Invalid text is painted red; valid text gets the brush
        /// captured on the first call, or black if none was captured.
        /// </summary>
        private bool ValidateConstraintInput(ComboBox comboBox, TextBox textBox, bool isHorizontal)
        {
            if (textBox == null)
            {
                return true;
            }

            if (isHorizontal)
            {
                if (_defaultHorizontalConstraintForeground == null)
                {
                    _defaultHorizontalConstraintForeground = textBox.Foreground;
                }
            }
            else if (_defaultVerticalConstraintForeground == null)
            {
                _defaultVerticalConstraintForeground = textBox.Foreground;
            }

            var isManual = string.Equals(GetSelectedConstraintMode(comboBox, isHorizontal ? 1.3 : 2.0, isHorizontal), "Manual", StringComparison.OrdinalIgnoreCase);
            var isValid = !isManual ||
                          (double.TryParse(textBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var manualValue) && manualValue > 1.0);

            textBox.Foreground = isValid
                ? (isHorizontal ? _defaultHorizontalConstraintForeground : _defaultVerticalConstraintForeground) ?? Brushes.Black
                : Brushes.Red;

            return isValid;
        }

        /// <summary>
        /// Same pattern for the Auto/Manual inputs, but the threshold is above zero, so 0 fails and
        /// 0.5 passes. The default brush is cached in the field the caller passes by ref.
        /// </summary>
        private bool ValidatePositiveManualInput(ComboBox comboBox, TextBox textBox, ref Brush? defaultForeground)
        {
            if (textBox == null)
            {
                return true;
            }

            if (defaultForeground == null)
            {
                defaultForeground = textBox.Foreground;
            }

            var isManual = string.Equals(GetSelectedAutoManualMode(comboBox), "Manual", StringComparison.OrdinalIgnoreCase);
            var isValid = !isManual ||
                          (double.TryParse(textBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var manualValue) && manualValue > 0);

            textBox.Foreground = isValid
                ? defaultForeground ?? Brushes.Black
                : Brushes.Red;

            return isValid;
        }

        /// <summary>
        /// Called only from the constructor, so models added while the dialog is open are not in
        /// the set. Null models and blank names are skipped, and names are trimmed before
        /// insertion.
        /// </summary>
        private void RefreshExistingInversionNames()
        {
            _existingInversionNames.Clear();

            if (_temProjectService?.InversionModels == null)
            {
                return;
            }

            foreach (var name in _temProjectService.InversionModels
                .Select(m => m?.InversionName)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n!.Trim()))
            {
                _existingInversionNames.Add(name);
            }
        }

        private void LcAutoScaleCheckBox_Checked(object sender, RoutedEventArgs e)
        {

        }

        private static bool Approximately(double left, double right)
        {
            // Tolerance is 0.0001, so 1.30005 matches 1.3 but 1.3002 does not.
            return Math.Abs(left - right) < 0.0001;
        }

        /// <summary>
        /// UI model class for displaying lines in the ListBox
        /// </summary>
        private class LineInfo
        {
            /// <summary>
            /// StationCount comes from the station stack row count, or 0 when loading that line
            /// failed; the selection summary sums it.
            /// </summary>
            public int LineNumber { get; set; }
            public int StationCount { get; set; }
        }
    }
}
