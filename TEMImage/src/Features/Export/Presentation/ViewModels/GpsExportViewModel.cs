/*
 * View model for a GPS export dialog. It loads the project list, wraps each injected exporter for
 * display, and lets the user pick a project, a data type and an exporter. It then asks for a save
 * path and runs the chosen export in the background. ExportCommand is enabled only while CanExport
 * holds, and the three properties CanExport depends on re-raise it when they change. Cancel shares
 * the per-run CancellationTokenSource with ExecuteExport: during an export it stops the run,
 * otherwise it raises RequestClose to close the dialog.
 */
using System;
using System.Collections.Generic;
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
using TEMImage.Shared.Localization.Interfaces;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Utilities;

namespace TEMImage.Features.Export.Presentation.ViewModels;

public partial class GpsExportViewModel : ObservableObject, IUpdateWithInfo
{
    public class ProjectItem
    {
        public long Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    public class ExporterItem
    {
        public required IGpsExporter Exporter { get; set; }
        public required string DisplayName { get; set; }
        public required string Description { get; set; }
    }

    private readonly ICollection<IGpsExporter> _gpsExporters;
    private readonly IGetProjectsUseCase _projectInfoGetter;
    private readonly IMessageDialog _messageDialog;
    private readonly IDispatcher _dispatcher;
    private readonly ILogger<GpsExportViewModel> _logger;
    private readonly ILocalizationService _l;
    private readonly IFilePickerService _filePicker;

    [ObservableProperty] private List<ProjectItem> _projects = new();
    /// <summary>
    /// Changing the selection re-raises CanExport and the command's CanExecute, so the export
    /// button enables or disables itself.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanExport))] [NotifyCanExecuteChangedFor(nameof(ExportCommand))] private ProjectItem? _selectedProject;
    [ObservableProperty] private ExportDataType _selectedDataType;
    [ObservableProperty] private List<ExporterItem> _exporters = new();
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanExport))] [NotifyCanExecuteChangedFor(nameof(ExportCommand))] private ExporterItem? _selectedExporter;
    /// <summary>
    /// True from the moment a path is chosen until the export finishes; Cancel also reads it to
    /// decide between stopping the export and closing.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanExport))] [NotifyCanExecuteChangedFor(nameof(ExportCommand))] private bool _isExporting;
    [ObservableProperty] private string _exportButtonText = string.Empty;

    /// <summary>
    /// Created fresh for each export run and disposed and nulled in ExecuteExport's finally block,
    /// so it is non-null only while an export runs.
    /// </summary>
    private CancellationTokenSource? _exportCts;

    /// <summary>
    /// A choice is offered only with two or more exporters; with exactly one, the constructor
    /// preselects it.
    /// </summary>
    public bool ShowExporterSelection => _gpsExporters.Count > 1;
    public bool CanExport => SelectedProject != null && SelectedExporter != null && !IsExporting;
    public List<ExportDataType> AvailableDataTypes { get; } =
        new() { ExportDataType.RawStack, ExportDataType.StationStack };

    public IAsyncRelayCommand<Window> ExportCommand { get; }

    public IAsyncRelayCommand CancelCommand { get; }

    public GpsExportViewModel(
        IEnumerable<IGpsExporter> gpsExporters,
        IGetProjectsUseCase projectInfoRepo,
        IFilePickerService filePicker,
        IMessageDialog messageDialog,
        IDispatcher dispatcher,
        ILogger<GpsExportViewModel> logger,
        ILocalizationService localization)
    {
        _projectInfoGetter = projectInfoRepo;
        _messageDialog = messageDialog;
        _dispatcher = dispatcher;
        _logger = logger;
        _l = localization;
        _filePicker = filePicker;

        // Materialized once so that Count and later enumerations all see the same exporter
        // instances.
        _gpsExporters = gpsExporters.ToList();
        // Assigns the backing field directly, which sets the initial caption without raising a
        // change notification.
        _exportButtonText = _l["Menu_Export"];

        ExportCommand = new AsyncRelayCommand<Window>(
            ExecuteExport,
            _ => CanExport);
        CancelCommand = new AsyncRelayCommand(Cancel);

        Exporters = _gpsExporters.Select(e => new ExporterItem
        {
            Exporter = e,
            DisplayName = e.FormatName,
            Description = GetLocalizedDescription(e)
        }).ToList();

        // A single exporter is selected automatically, so CanExport then depends only on a project
        // being chosen.
        if (Exporters.Count == 1)
        {
            SelectedExporter = Exporters[0];
        }

        // Not awaited, so the constructor returns before Projects is filled; until then Projects
        // is the empty initial list.
        LoadProjects();
    }

    /// <summary>
    /// Being async void, any failure must be caught here because no caller can observe it; errors
    /// are logged and shown in a dialog.
    /// </summary>
    private async void LoadProjects()
    {
        try
        {
            var projects = await _projectInfoGetter.Execute();

            Projects = projects.Select(p => new ProjectItem
            {
                Id = p.Id,
                Name = p.Name
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load projects");
            await _messageDialog.ShowAsync(_l["Dialog_ErrorTitle"], _l["Export_FailedToLoadProjects"]);
        }
    }

    private async Task<string?> PickExportPath(Window owner)
    {
        if (SelectedExporter == null)
            return null;

        // For example, an exporter extension of "csv" becomes ".csv", which gives the
        // DefaultExtension "csv", the filter "*.csv" and a file name ending in ".csv".
        var extension = NormalizeExtension(SelectedExporter.Exporter.FileExtension);
        var exporterName = SelectedExporter.Exporter.FormatName;

        return await _filePicker.SaveFileAsync(
            new FileSaveOptions
            {
                Title = _l.GetString("Export_ExportFileTitle", exporterName),
                DefaultExtension = extension.TrimStart('.'),
                DefaultFileName = FileNameSanitizer.Sanitize(SelectedProject?.Name, "export") + extension,
                OverwritePrompt = true,
                Patterns = ["*" + extension]
            },
            owner);
    }


    private async Task ExecuteExport(Window? owner)
    {
        if (SelectedProject == null || SelectedExporter == null)
            return;

        var exportPath = await PickExportPath(owner);
        // A null or blank path means the picker was dismissed, and no state has been changed yet
        // at this point.
        if (string.IsNullOrWhiteSpace(exportPath))
            return;

        IsExporting = true;
        ExportButtonText = _l["Export_ButtonExporting"];
        _exportCts = new CancellationTokenSource();

        try
        {
            _logger.LogInformation("Exporting project {ProjectName} to {Path} using {Exporter}",
                SelectedProject.Name, exportPath, SelectedExporter.DisplayName);

            var exporter = SelectedExporter.Exporter;
            var ct = _exportCts.Token;

            switch (SelectedDataType)
            {
                case ExportDataType.RawStack:
                    // The same token goes to both the exporter and RunInBackground, so a cancel
                    // can stop the export whether or not it has started.
                    await _dispatcher.RunInBackground(() =>
                        exporter.ExportRawDataAsync(SelectedProject.Id, exportPath, ct), ct);
                    break;

                case ExportDataType.StationStack:
                    await _dispatcher.RunInBackground(() =>
                        exporter.ExportStationDataAsync(SelectedProject.Id, exportPath, ct), ct);
                    break;
            }

            await _messageDialog.ShowAsync(_l["Dialog_SuccessTitle"], _l["Export_GpsExportedSuccess"]);
            // The dialog closes only after a successful export. The catch blocks below leave it
            // open.
            RequestClose?.Invoke();
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Export was cancelled by user");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export data");
            await _messageDialog.ShowAsync(_l["Dialog_ErrorTitle"], _l.GetString("Export_FailedMessage", ex.Message));
        }
        finally
        {
            // Runs on every path, including success, cancel and error, so the button text and the
            // command state are always restored.
            IsExporting = false;
            ExportButtonText = _l["Menu_Export"];
            _exportCts.Dispose();
            _exportCts = null;
        }
    }

    public event Action? RequestClose;

    /// <summary>
    /// During an export, the cancel signal is sent only if the user confirms. Without a running
    /// export, the dialog simply closes.
    /// </summary>
    private async Task Cancel()
    {
        if (IsExporting)
        {
            var confirm = await _messageDialog.ShowConfirmCancelAsync(_l["Export_CancelExportConfirm"]);

            if (confirm)
            {
                // The null check matters because the export may finish and clear _exportCts while
                // the confirmation dialog is still open.
                _exportCts?.Cancel();
            }
        }
        else
        {
            RequestClose?.Invoke();
        }
    }

    private string? GetLocalizedDescription(IGpsExporter exporter)
    {
        // An exporter without a description key gets a null description instead of a lookup.
        if (exporter.DescriptionKey == null)
            return null;

        return _l[exporter.DescriptionKey];
    }

    private static string NormalizeExtension(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
            return string.Empty;

        // For example, "csv" becomes ".csv", ".csv" is returned unchanged, and a blank extension
        // yields an empty string.
        return extension.StartsWith('.') ? extension : "." + extension;
    }

    /// <summary>
    /// Presets the data type and, if a ProjectId is given, the project with that id. If no loaded
    /// project matches, or the list has not loaded yet, the selection becomes null. Any other info
    /// type is logged and rejected with an ArgumentException.
    /// </summary>
    public void UpdateInfo(object info)
    {
        if (info is ExportDataDialogInfo dialogInfo)
        {
            SelectedDataType = dialogInfo.DataType;
            if (dialogInfo.ProjectId.HasValue)
            {
                SelectedProject = Projects.FirstOrDefault(p => p.Id == dialogInfo.ProjectId.Value);
            }
        }
        else
        {
            _logger.LogError("Invalid info type: {Type}", info.GetType().Name);
            throw new ArgumentException("Invalid info type", nameof(info));
        }
    }
}
