using CommunityToolkit.Mvvm.ComponentModel;
using TEMImage.Lang;
using TEMImage.Shared.Types;

namespace TEMImage.Features.BulkProcessing.Presentation.ViewModels;

/// <summary>
/// A selectable line or section row in the Bulk Processing dialog.
/// </summary>
public sealed partial class LineSelectionItemViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// The counts are stored as passed; nothing here checks their range.
    /// </summary>
    public LineSelectionItemViewModel(PlotSection section, int lowCount, int highCount)
    {
        Section = section;
        LowCount = lowCount;
        HighCount = highCount;
    }

    /// <summary>
    /// The underlying line or section, used when wiring the highlights.
    /// </summary>
    public PlotSection Section { get; }

    /// <summary>
    /// The line number of the underlying line or section.
    /// </summary>
    public int LineNumber => Section.LineNumber;

    public int LowCount { get; }

    public int HighCount { get; }

    /// <summary>
    /// Display text for the line or section.
    /// </summary>
    public string Display => Section.IsSection
        ? string.Format(Resources.BulkProc_SectionRowFormat, Section.From, Section.To)
        : string.Format(Resources.BulkProc_LineRowFormat, Section.LineNumber);
}
