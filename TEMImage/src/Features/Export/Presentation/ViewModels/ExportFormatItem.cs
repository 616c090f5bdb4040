using CommunityToolkit.Mvvm.ComponentModel;
using TEMImage.Features.Export.Domain.Entities;
using TEMImage.Features.Export.Domain.Interfaces;
using TEMImage.Shared.Localization.Interfaces;

namespace TEMImage.Features.Export.Presentation.ViewModels;

/// <summary>
/// One row of the export-format checkbox list. Owns its own IsSelected state and forwards
/// toggles back to the parent's SelectExportFormat.
/// </summary>
public partial class ExportFormatItem : ObservableObject
{
    private readonly ModelExportViewModel _parent;
    private readonly ILocalizationService _localization;
    private readonly string _description;

    /// <summary>The underlying exporter the row toggles.</summary>
    public IModelExporter Exporter { get; }

    /// <summary>Format name of the exporter.</summary>
    public string DisplayName => Exporter.FormatName;

    /// <summary>
    /// Localized description, captured once at construction. When the row is grayed out (IsAvailable
    /// false), the PDF row's text swaps to the "PdfUnavailableForInstrument" hint so users see
    /// why the option is unavailable.
    /// </summary>
    public string Description
    {
        get
        {
            // Only the PDF row swaps its text; any other exporter keeps its captured description
            // even while unavailable.
            if (!IsAvailable && Exporter is IPdfReportExporter)
            {
                return _localization["Export_PdfUnavailableForInstrument"];
            }

            return _description;
        }
    }

    /// <summary>
    /// ShowVtkOptions depends on IsSelected, so the panel must be notified whenever the selection
    /// flips.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowVtkOptions))]
    private bool _isSelected;

    // Non-PDF exporters default to available; the PDF exporter starts unavailable.
    [ObservableProperty]
    private bool _isAvailable;

    /// <summary>True when this row is selected and its exporter writes VTK, so the VTK options panel is shown.</summary>
    public bool ShowVtkOptions => IsSelected && Exporter is IVtkExporter;

    /// <summary>Localized marching-cubes interpolation label for the VTK options panel.</summary>
    public string InterpolateLabel => _localization["Export_VtkInterpolate"];

    /// <summary>Tooltip explaining what interpolation does to the exported model.</summary>
    public string InterpolateToolTip => _localization["Export_VtkInterpolateToolTip"];

    /// <summary>Localized "clip to interpretation" toggle label.</summary>
    public string MaskBelowDoiLabel => _localization["Export_VtkMaskBelowDoi"];

    /// <summary>Tooltip explaining what masking does to the exported model and its limitation (nested DOIs).</summary>
    public string MaskBelowDoiToolTip => _localization["Export_VtkMaskBelowDoiToolTip"];

    // Defaults come from the VTK export options defaults.
    [ObservableProperty]
    private bool _interpolate = VtkExportOptions.Default.Interpolate;

    [ObservableProperty]
    private bool _maskBelowDoi = VtkExportOptions.Default.MaskBelowDoi;

    /// <summary>
    /// Capture the localized description once.
    /// </summary>
    public ExportFormatItem(ModelExportViewModel parent, IModelExporter exporter, ILocalizationService l)
    {
        _parent = parent;
        Exporter = exporter;
        _localization = l;
        // The description is looked up once here, so a later language change does not update it.
        _description = l[exporter.DescriptionKey];
        // The PDF exporter starts unavailable until something sets IsAvailable to true; every
        // other exporter starts available.
        IsAvailable = exporter is not IPdfReportExporter;
    }

    /// <summary>
    /// Bridges the per-row IsSelected toggle to the parent.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
        => _parent.SelectExportFormat(this, value);

    /// <summary>
    /// Re-fires Description so bound UI refreshes when availability flips.
    /// </summary>
    partial void OnIsAvailableChanged(bool value)
        => OnPropertyChanged(nameof(Description));
}
