/*
 * Drives a dialog that exports the models of one chosen inversion through one of several injected
 * exporters. The constructor wraps each exporter in a format item and starts loading the inversion
 * list without waiting for it. The format items report their selection back through
 * SelectExportFormat, which keeps at most one selected. ExecuteExport checks manual PDF axis
 * limits, asks for a target file or folder, confirms overwriting, and then runs the exporter in
 * the background. Cancel stops a running export or closes the dialog. Every change to the
 * selection or the exporting state refreshes CanExport and the export command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TEMImage.Features.Export.Domain.Entities;
using TEMImage.Features.Export.Domain.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Localization;
using TEMImage.Shared.Localization.Interfaces;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Types;
using TEMImage.Shared.Utilities;

namespace TEMImage.Features.Export.Presentation.ViewModels;

public partial class ModelExportViewModel : ObservableObject, IUpdateWithInfo
{
    private readonly IGetInversionsUseCase _inversionGetter;
    private readonly IMessageDialog _messageDialog;
    private readonly Shared.Localization.Interfaces.ILocalizationService _l;
    private readonly IDispatcher _dispatcher;
    private readonly IFilePickerService _filePicker;
    private readonly Shared.Types.ModelUnit _modelUnit;
    private readonly ILogger<ModelExportViewModel> _logger;
    /// <summary>
    /// Set only while an export runs: ExecuteExport creates it and its finally block disposes it
    /// and sets it back to null, so Cancel's null-conditional call does nothing when no export is
    /// running.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;

    [ObservableProperty] private List<InversionItem> _inversions = [];
    [ObservableProperty] private InversionItem? _selectedInversion;
    [ObservableProperty] private List<ExportFormatItem> _exportFormats = [];

    [ObservableProperty] private string _exportButtonText = string.Empty;

    [ObservableProperty] private bool _isExporting;
    [ObservableProperty] private bool _isPdfAxisManual;
    [ObservableProperty] private string _pdfModelValueMinimum = string.Empty;
    [ObservableProperty] private string _pdfModelValueMaximum = string.Empty;
    [ObservableProperty] private string _pdfDepthMinimum = "0";
    [ObservableProperty] private string _pdfDepthMaximum = string.Empty;
    /// <summary>
    /// Reentrancy guard: while SelectExportFormat clears the other items, any nested call to it
    /// returns at once.
    /// </summary>
    private bool _updatingFormatSelection;

    /// <summary>
    /// Computed property, so bindings and the command learn of changes only through
    /// NotifyExportStateChanged.
    /// </summary>
    public bool CanExport => SelectedInversion != null && SelectedInversion.ModelCount > 0 && SelectedExportFormat != null && !IsExporting;
    /// <summary>
    /// Set only for a selected inversion with zero models; null hides the warning.
    /// </summary>
    public string? ExportWarning => SelectedInversion is { ModelCount: 0 } ? _l["Export_NoModelsWarning"] : null;
    /// <summary>
    /// Derived from the items' IsSelected flags rather than stored, so it changes only when an
    /// item's flag changes.
    /// </summary>
    public ExportFormatItem? SelectedExportFormat => ExportFormats.FirstOrDefault(f => f.IsSelected);
    public bool IsPdfSelected => SelectedExportFormat?.Exporter is IPdfReportExporter;

    public string PdfAxisOptionsTitle => _l["Export_PdfAxisOptionsTitle"];
    public string PdfAxisAutoLabel => _l["Export_PdfAxisAuto"];
    public string PdfAxisManualLabel => _l["Export_PdfAxisManual"];
    /// <summary>
    /// Picks the conductivity or resistivity wording from the display unit fixed at construction,
    /// then appends the unit symbol.
    /// </summary>
    public string PdfAxisModelValueMinimumLabel => WithUnitSymbol(_modelUnit == Shared.Types.ModelUnit.Conductivity
        ? _l["Export_PdfAxisConductivityMinimum"]
        : _l["Export_PdfAxisResistivityMinimum"]);
    public string PdfAxisModelValueMaximumLabel => WithUnitSymbol(_modelUnit == Shared.Types.ModelUnit.Conductivity
        ? _l["Export_PdfAxisConductivityMaximum"]
        : _l["Export_PdfAxisResistivityMaximum"]);
    public string PdfAxisDepthMinimumLabel => _l["Export_PdfAxisDepthMinimum"];
    public string PdfAxisDepthMaximumLabel => _l["Export_PdfAxisDepthMaximum"];

    public IAsyncRelayCommand<Window> ExportCommand { get; }
    public IAsyncRelayCommand CancelCommand { get; }
    public event Action? RequestClose;

    public ModelExportViewModel(
        IGetInversionsUseCase inversionGetter,
        IEnumerable<IModelExporter> modelExporters,
        IFilePickerService filePicker,
        IMessageDialog messageDialog,
        IDispatcher dispatcher,
        ILocalizationService localization,
        IModelDisplayUnit modelDisplayUnit,
        ILogger<ModelExportViewModel> logger)
    {
        _inversionGetter = inversionGetter;
        _messageDialog = messageDialog;
        _dispatcher = dispatcher;
        _l = localization;
        _filePicker = filePicker;
        _modelUnit = modelDisplayUnit.DisplayUnit;
        _logger = logger;
        _exportButtonText = _l["Menu_Export"];
        // One item per injected exporter, each given this view model so it can report its
        // selection back.
        ExportFormats = [.. modelExporters.Select(e => new ExportFormatItem(this, e, _l))];

        // The predicate is not observed automatically; NotifyExportStateChanged must call
        // NotifyCanExecuteChanged after every relevant change.
        ExportCommand = new AsyncRelayCommand<Window>(ExecuteExport, _ => CanExport);
        CancelCommand = new AsyncRelayCommand(Cancel);

        // Not awaited, so Inversions stays empty until the load finishes.
        LoadInversions();
    }

    private async Task Cancel()
    {
        // During an export the cancel button asks for confirmation and then cancels; when idle it
        // closes the dialog.
        if (IsExporting)
        {
            bool confirmed = await _messageDialog.ShowConfirmCancelAsync(_l["Export_CancelExportConfirm"]);
            // Only signals the token; the export's catch and finally blocks reset the state.
            if (confirmed)
                _cancellationTokenSource?.Cancel();
        }
        else
        {
            RequestClose?.Invoke();
        }
    }

    private async Task<string?> PickExportPath(Window owner, IModelExporter exporter)
    {
        if (SelectedInversion == null)
            return null;

        // Folder exporters get only a folder, so no file name or extension is proposed.
        if (exporter.RequiresFolderSelection)
        {
            return await _filePicker.PickFolderAsync(owner);
        }

        string defaultFileName = FileNameSanitizer.Sanitize(SelectedInversion.Name, "Export", true);
        // For example "vtk" becomes ".vtk", which gives DefaultExtension "vtk" and the pattern
        // "*.vtk".
        string extension = NormalizeExtension(exporter.FileExtension);
        // The picker's own overwrite prompt is off because ExecuteExport asks about existing files
        // with its localized dialog.
        return await _filePicker.SaveFileAsync(new FileSaveOptions
        {
            Title = _l["Export_SaveFileTitle"],
            DefaultFileName = defaultFileName + extension,
            DefaultExtension = extension.TrimStart('.'),
            OverwritePrompt = false,
            Patterns = ["*" + extension]
        }, owner);
    }

    private async Task ExecuteExport(Window? owner)
    {
        var selectedExporter = SelectedExportFormat?.Exporter;
        if (SelectedInversion == null || selectedExporter == null)
            return;

        PdfAxisLimits? pdfAxisLimits = null;
        // Runs before the file picker, so invalid manual limits stop the export without asking for
        // a path; in automatic mode pdfAxisLimits stays null.
        if (selectedExporter is IPdfReportExporter && !TryGetPdfAxisLimits(out pdfAxisLimits))
        {
            await _messageDialog.ShowAsync(
                _l["Export_ErrorTitle"],
                _modelUnit == Shared.Types.ModelUnit.Conductivity
                    ? _l["Export_PdfAxisInvalidConductivity"]
                    : _l["Export_PdfAxisInvalid"]);
            return;
        }

        var exportPath = await PickExportPath(owner!, selectedExporter);
        // An empty or null path from the picker ends the export silently.
        if (string.IsNullOrWhiteSpace(exportPath))
            return;
        // Overwrite check applies only to single-file targets; answering No returns before any
        // state changes.
        if (!selectedExporter.RequiresFolderSelection && File.Exists(exportPath) && 
            !await _messageDialog.ShowConfirmAsync(_l["Workspace_FileExistsTitle"], _l.GetString("Workspace_FileExistsMessage", exportPath), _l["Button_Yes"], _l["Button_No"]))
            return;

        // Through OnIsExportingChanged this disables the export command and turns Cancel into a
        // confirmed cancel.
        IsExporting = true;
        ExportButtonText = _l["Export_ButtonExporting"];
        _cancellationTokenSource = new CancellationTokenSource();

        try
        {
            // Interpolation and masking below DOI come from the selected format item and reach
            // only the VTK exporter.
            var vtkOptions = SelectedExportFormat != null
                ? new VtkExportOptions(SelectedExportFormat.Interpolate, SelectedExportFormat.MaskBelowDoi)
                : VtkExportOptions.Default;

            // The PDF interface is tested first, then VTK, then the general exporter; the same
            // token goes to both the exporter and RunInBackground.
            Result<ICollection<string>> result = await _dispatcher.RunInBackground(() =>
                selectedExporter is IPdfReportExporter pdfExporter
                    ? pdfExporter.ExportPdfAsync(exportPath, SelectedInversion!.Id, pdfAxisLimits, _cancellationTokenSource.Token)
                    : selectedExporter is IVtkExporter vtkExporter
                        ? vtkExporter.ExportVtkAsync(exportPath, SelectedInversion!.Id, vtkOptions, _cancellationTokenSource.Token)
                        : selectedExporter.ExportModelAsync(exportPath, SelectedInversion!.Id, _cancellationTokenSource.Token), _cancellationTokenSource.Token);

            var successes = new List<string>();
            var errors = new List<string>();
            var warnings = new List<string>();

            // A success adds every exported path, while a warning or an error adds one message
            // with fallback text.
            if (result.IsSuccess)
                successes.AddRange(result.Value!);
            else if (result.IsWarning)
                warnings.Add(result.Message ?? "Unknown warning");
            else
                errors.Add(result.Message ?? "Unknown error");

            // Only one list is filled from the single result, so at most one of the three dialogs
            // appears.
            if (errors.Count > 0)
            {
                string errorMessage = string.Join("\n", errors);
                await _messageDialog.ShowAsync(_l["Export_ErrorTitle"], _l.GetString("Export_Errors", errorMessage));
            }

            if (warnings.Count > 0)
            {
                string warningMessage = string.Join("\n", warnings);
                await _messageDialog.ShowAsync(_l["Export_ErrorTitle"], warningMessage);
            }

            if (successes.Count > 0)
            {
                // For two files, the count 2 is formatted with both paths, one per line.
                string successMessage = _l.GetString("Export_SuccessfullyExportedDetailed", successes.Count, string.Join("\n", successes));
                await _messageDialog.ShowAsync(_l["Dialog_SuccessTitle"], successMessage);
            }

            // Reached after any result that did not throw, errors and warnings included.
            RequestClose?.Invoke();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is only logged; no dialog is shown and the dialog stays open.
            _logger.LogInformation("{FormatName} export of inversion {InversionId} was cancelled", selectedExporter.FormatName, SelectedInversion?.Id);
        }
        catch (Exception ex)
        {
            // Other failures are logged and shown, and the dialog stays open so the user can
            // retry.
            _logger.LogError(ex, "Failed to export inversion {InversionId} as {FormatName}", SelectedInversion?.Id, selectedExporter.FormatName);
            await _messageDialog.ShowAsync(_l["Export_ErrorTitle"], ex.Message);
        }
        finally
        {
            // Runs on every path, restoring the idle button text and clearing the token source so
            // Cancel closes again.
            IsExporting = false;
            ExportButtonText = _l["Menu_Export"];
            _cancellationTokenSource.Dispose();
            _cancellationTokenSource = null;
        }
    }

    /// <summary>
    /// async void, so exceptions are caught here and not left to escape to the caller's context; on
    /// failure the list stays empty.
    /// </summary>
    private async void LoadInversions()
    {
        try
        {
            var inversions = await _inversionGetter.Execute();
            Inversions = inversions.Select(i => new InversionItem(i.Id, i.Name, i.ModelCount, i.CreatedAt, i.InstrumentType)).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load inversions for model export");
        }
    }

    partial void OnSelectedInversionChanged(InversionItem? value)
    {
        // PDF formats are available only when the inversion has an instrument type for which
        // Is_sTEM is true; a null inversion or a null type disables them.
        bool available = value is { InstrumentType: { } i } && i.Is_sTEM();
        foreach (ExportFormatItem format in ExportFormats.Where(format => format.Exporter is IPdfReportExporter))
        {
            format.IsAvailable = available;
            // Clearing the flag keeps SelectedExportFormat from pointing at a PDF format that is
            // now unavailable.
            if (!available)
                format.IsSelected = false;
        }
        OnPropertyChanged(nameof(ExportWarning));
        OnPropertyChanged(nameof(IsPdfSelected));
        NotifyExportStateChanged();
    }

    partial void OnIsExportingChanged(bool value)
    {
        NotifyExportStateChanged();
    }

    /// <summary>
    /// Public entry point the format items use to refresh the export state.
    /// </summary>
    public void NotifyExportSelectionChanged()
    {
        NotifyExportStateChanged();
    }

    /// <summary>
    /// Radio-like behaviour: selecting one item clears all others, while deselecting leaves
    /// possibly none selected.
    /// </summary>
    public void SelectExportFormat(ExportFormatItem item, bool isSelected)
    {
        if (_updatingFormatSelection)
            return;

        try
        {
            _updatingFormatSelection = true;
            // Setting other items' IsSelected may call back into this method; the guard turns
            // those calls into no-ops.
            if (isSelected)
            {
                foreach (var other in ExportFormats.Where(f => !ReferenceEquals(f, item)))
                    other.IsSelected = false;
            }
        }
        finally
        {
            _updatingFormatSelection = false;
        }

        // Raised after the guard is reset, so observers see the final selection.
        OnPropertyChanged(nameof(SelectedExportFormat));
        OnPropertyChanged(nameof(IsPdfSelected));
        NotifyExportSelectionChanged();
    }

    partial void OnIsPdfAxisManualChanged(bool value)
    {
        OnPropertyChanged(nameof(CanExport));
    }

    private bool TryGetPdfAxisLimits(out PdfAxisLimits? axisLimits)
    {
        // In automatic mode the result is true with null limits.
        axisLimits = null;
        if (!IsPdfAxisManual)
            return true;

        // All four fields must parse and be finite; the model range needs 0 < min < max and the
        // depth range needs 0 <= top < bottom. For example "10", "1000", "0", "500" passes, while
        // a minimum of "0" or depths "100" and "100" fail; the empty default maximum fields fail
        // to parse.
        if (!double.TryParse(PdfModelValueMinimum, out double displayedMinimum) ||
            !double.TryParse(PdfModelValueMaximum, out double displayedMaximum) ||
            !double.TryParse(PdfDepthMinimum, out double topDepth) ||
            !double.TryParse(PdfDepthMaximum, out double bottomDepth) ||
            !double.IsFinite(displayedMinimum) || !double.IsFinite(displayedMaximum) ||
            !double.IsFinite(topDepth) || !double.IsFinite(bottomDepth) ||
            (displayedMinimum <= 0 || displayedMaximum <= displayedMinimum) ||
            (topDepth < 0 || bottomDepth <= topDepth))
        {
            return false;
        }

        // Converts the displayed range to the model unit and checks its order again afterwards,
        // using the converted values.
        var (minimum, maximum) = Shared.Calculations.ModelUnitConversion.FromDisplayRange(displayedMinimum, displayedMaximum, _modelUnit);
        if (!double.IsFinite(minimum) || !double.IsFinite(maximum) || minimum <= 0 || maximum <= minimum)
            return false;

        axisLimits = new PdfAxisLimits(minimum, maximum, topDepth, bottomDepth);
        return true;
    }

    private string WithUnitSymbol(string label) => ModelUnitLabels.WithSymbol(label, _modelUnit);

    /// <summary>
    /// Both are needed: the property event updates bindings, and the command event re-evaluates
    /// CanExecute.
    /// </summary>
    private void NotifyExportStateChanged()
    {
        OnPropertyChanged(nameof(CanExport));
        ExportCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Null or whitespace gives ""; "pdf" becomes ".pdf"; ".pdf" is returned unchanged.
    /// </summary>
    private static string NormalizeExtension(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
            return string.Empty;
        return extension.StartsWith('.') ? extension : "." + extension;
    }

    /// <summary>
    /// Accepts only ExportModelDialogInfo and throws for anything else. A null InversionId keeps
    /// the current selection, while an ID that is not in the list, or a list not loaded yet, clears
    /// it.
    /// </summary>
    public void UpdateInfo(object info)
    {
        if (info is ExportModelDialogInfo dialogInfo)
        {
            if (dialogInfo.InversionId != null)
                SelectedInversion = Inversions.FirstOrDefault(p => p.Id == dialogInfo.InversionId);
        }
        else
            throw new ArgumentException("Invalid info type", nameof(info));
    }
}
