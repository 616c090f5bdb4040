/*
 * Backs a plot export dialog with a checklist of plot lines or sections, resolution, format and
 * vertical exaggeration choices, a Y axis mode and free-text axis limits. Each row wraps a
 * PlotSection with an observable IsSelected flag. The dialog model subscribes to each row in its
 * constructor and re-raises change notices for every selection-derived property, so counts,
 * summary, toggle label and SelectedLines follow the checkboxes. Axis limits stay as raw text.
 * TryValidateAxisLimits checks that text and GetAxisLimits turns it into nullable doubles,
 * dropping the X limits in X time mode.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TEMImage.Lang;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Utilities.SavePlot.ViewModels;

public sealed partial class SavePlotLineSelectionItemViewModel(PlotSection section, bool isSelected) : ObservableObject
{
    public PlotSection Section { get; } = section;

    /// <summary>
    /// Sections show their From and To values and single lines show their line number, each through
    /// a localized format in the current culture.
    /// </summary>
    public string Display => this.Section.IsSection
        ? string.Format(CultureInfo.CurrentCulture, Resources.BulkProc_SectionRowFormat, this.Section.From, this.Section.To)
        : string.Format(CultureInfo.CurrentCulture, Resources.BulkProc_LineRowFormat, this.Section.LineNumber);

    /// <summary>
    /// Setting this raises PropertyChanged, which the dialog model listens to in order to refresh
    /// its selection totals.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected = isSelected;
}

public sealed partial class SavePlotLineSelectionViewModel : ObservableObject
{
    /// <summary>
    /// Formatted with the selected count and the total line count, in that order.
    /// </summary>
    private readonly string _selectionSummaryFormat;
    private readonly string _selectAllText;
    private readonly string _selectNoneText;

    public SavePlotLineSelectionViewModel(
        IReadOnlyList<PlotSection> lines,
        string dialogTitle,
        string selectionSummaryFormat,
        string selectAllText,
        string selectNoneText,
        string resolutionLabel,
        IReadOnlyList<string> resolutionOptions,
        string formatLabel,
        IReadOnlyList<string> formatOptions,
        string verticalExaggerationLabel,
        string axisLimitsLabel,
        string xAxisLabel,
        string yAxisLabel,
        string minimumWatermark,
        string maximumWatermark,
        bool useDepth,
        bool isXAxisTimeMode,
        string yAxisModeLabel,
        IReadOnlyList<string> yAxisModeOptions,
        string xAxisTimeUnavailableText,
        PlotSection? initiallySelectedSection = null)
    {
        this.DialogTitle = dialogTitle;
        this.ExportText = Resources.SavePlot_Export;
        this._selectionSummaryFormat = selectionSummaryFormat;
        this._selectAllText = selectAllText;
        this._selectNoneText = selectNoneText;
        this.ResolutionLabel = resolutionLabel;
        this.ResolutionOptions = resolutionOptions;
        this.FormatLabel = formatLabel;
        this.FormatOptions = formatOptions;
        this.VerticalExaggerationLabel = verticalExaggerationLabel;
        this.AxisLimitsLabel = axisLimitsLabel;
        this.XAxisLabel = xAxisLabel;
        this.YAxisLabel = yAxisLabel;
        this.MinimumWatermark = minimumWatermark;
        this.MaximumWatermark = maximumWatermark;
        // Index 1 of the Y axis mode options means depth, and UseDepth reads it back the same way.
        this.YAxisModeIndex = useDepth ? 1 : 0;
        this.IsXAxisTimeMode = isXAxisTimeMode;
        this.YAxisModeLabel = yAxisModeLabel;
        this.YAxisModeOptions = yAxisModeOptions;
        this.XAxisTimeUnavailableText = xAxisTimeUnavailableText;
        // With no initial section, rows equal to the first line start selected; otherwise rows
        // equal to initiallySelectedSection start selected. Every row equal to the chosen entry is
        // selected, and a section not in the list leaves none selected.
        this.Lines =
        [
            .. lines.Select(section => new SavePlotLineSelectionItemViewModel(
                section,
                initiallySelectedSection is null
                    ? section.Equals(lines.FirstOrDefault())
                    : section.Equals(initiallySelectedSection))),
        ];

        // IsSelected is a row's only notifying property, so any row notice means the selection
        // changed.
        foreach (var line in this.Lines)
            line.PropertyChanged += (_, _) => this.OnSelectionChanged();
    }

    public ObservableCollection<SavePlotLineSelectionItemViewModel> Lines { get; }

    public IReadOnlyList<string> ResolutionOptions { get; }

    public IReadOnlyList<string> FormatOptions { get; }

    public string ResolutionLabel { get; }

    public string FormatLabel { get; }

    public string VerticalExaggerationLabel { get; }

    public string DialogTitle { get; }

    public string ExportText { get; }

    public string AxisLimitsLabel { get; }

    public string XAxisLabel { get; }

    public string YAxisLabel { get; }

    public string MinimumWatermark { get; }

    public string MaximumWatermark { get; }

    public string YAxisModeLabel { get; }

    public string XAxisTimeUnavailableText { get; }

    public IReadOnlyList<string> YAxisModeOptions { get; }

    public bool IsXAxisTimeMode { get; }

    /// <summary>
    /// In time mode the X limit boxes are disabled, and validation and GetAxisLimits ignore them.
    /// </summary>
    public bool IsXAxisLimitEnabled => !this.IsXAxisTimeMode;

    public bool UseDepth => this.YAxisModeIndex == 1;

    [ObservableProperty]
    private int _yAxisModeIndex;

    [ObservableProperty]
    private string _xAxisMinimum = string.Empty;

    [ObservableProperty]
    private string _xAxisMaximum = string.Empty;

    [ObservableProperty]
    private string _yAxisMinimum = string.Empty;

    [ObservableProperty]
    private string _yAxisMaximum = string.Empty;

    /// <summary>
    /// Recomputed by scanning Lines on each read.
    /// </summary>
    public int SelectedCount => this.Lines.Count(line => line.IsSelected);

    public bool HasSelectedLines => this.SelectedCount > 0;

    public string SelectionSummary => string.Format(CultureInfo.CurrentCulture, this._selectionSummaryFormat, this.SelectedCount, this.Lines.Count);

    /// <summary>
    /// Names the action ToggleSelection will take: with any line selected it offers select none.
    /// </summary>
    public string ToggleSelectionText => this.HasSelectedLines ? this._selectNoneText : this._selectAllText;

    public bool CanSetVerticalExaggeration => this.HasSelectedLines;

    /// <summary>
    /// These indices raise no change notification.
    /// </summary>
    public int ResolutionIndex { get; set; }

    public int FormatIndex { get; set; }

    public int VerticalExaggerationIndex { get; set; }

    /// <summary>
    /// Builds a new list in Lines order on each read.
    /// </summary>
    public IReadOnlyList<PlotSection> SelectedLines =>
        [.. this.Lines.Where(line => line.IsSelected).Select(line => line.Section)];

    /// <summary>
    /// Blank boxes are valid and mean no limit. Filled boxes must parse to a finite number, and
    /// when both ends of an axis are filled the maximum must exceed the minimum. For example, 5 and
    /// 5 fails, while blank and 5 passes.
    /// </summary>
    public bool TryValidateAxisLimits(out string errorMessage)
    {
        var isValid =
            (this.IsXAxisTimeMode || IsValidLimit(this.XAxisMinimum)) &&
            (this.IsXAxisTimeMode || IsValidLimit(this.XAxisMaximum)) &&
            IsValidLimit(this.YAxisMinimum) && IsValidLimit(this.YAxisMaximum) &&
            (this.IsXAxisTimeMode || HasValidRange(this.XAxisMinimum, this.XAxisMaximum)) &&
            HasValidRange(this.YAxisMinimum, this.YAxisMaximum);

        // Looked up by key, with an empty string if the resource is missing.
        errorMessage = isValid ? string.Empty : Resources.ResourceManager.GetString("SavePlot_InvalidAxisLimits", Resources.Culture) ?? string.Empty;
        return isValid;
    }

    /// <summary>
    /// Invalid text also becomes null here, so only TryValidateAxisLimits tells it apart from a
    /// blank box.
    /// </summary>
    public SavePlotAxisLimits GetAxisLimits() => new(
        this.IsXAxisTimeMode ? null : ParseLimit(this.XAxisMinimum),
        this.IsXAxisTimeMode ? null : ParseLimit(this.XAxisMaximum),
        ParseLimit(this.YAxisMinimum),
        ParseLimit(this.YAxisMaximum));

    /// <summary>
    /// Uses the invariant culture, so "1,5" fails while "1e3" gives 1000. "Infinity" and "NaN"
    /// parse but then fail the finiteness check.
    /// </summary>
    private static double? ParseLimit(string value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && double.IsFinite(parsed)
            ? parsed
            : null;

    private static bool IsValidLimit(string value) => string.IsNullOrWhiteSpace(value) || ParseLimit(value) is not null;

    private static bool HasValidRange(string minimumText, string maximumText) =>
        ParseLimit(minimumText) is { } minimum && ParseLimit(maximumText) is { } maximum
            ? maximum > minimum
            : true;

    /// <summary>
    /// Generated as ToggleSelectionCommand. With any line selected it clears every row, otherwise
    /// it selects every row. Each row whose value changes fires its own refresh.
    /// </summary>
    [RelayCommand]
    private void ToggleSelection()
    {
        var selectAll = !this.HasSelectedLines;
        foreach (var line in this.Lines)
            line.IsSelected = selectAll;
    }

    /// <summary>
    /// These are computed getters with no backing fields, so nothing else announces their changes.
    /// </summary>
    private void OnSelectionChanged()
    {
        this.OnPropertyChanged(nameof(this.SelectedCount));
        this.OnPropertyChanged(nameof(this.HasSelectedLines));
        this.OnPropertyChanged(nameof(this.SelectionSummary));
        this.OnPropertyChanged(nameof(this.ToggleSelectionText));
        this.OnPropertyChanged(nameof(this.SelectedLines));
        this.OnPropertyChanged(nameof(this.CanSetVerticalExaggeration));
    }
}
