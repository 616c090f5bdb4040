/*
 * Keeps an ordered list of opened DEM files and samples them in the background over the project's
 * positions, so the coverage can be shown and applied to the images. Adding, removing or changing
 * the coordinate system of a file, and new targets, each cancel the sampling under way and start a
 * new one through RecomputeCoverageAsync, which stores its result in _coverage. _sampling,
 * _running and _busyCount are shared by these paths, so a stale sampling is cancelled, DEMs are
 * not disposed while still being read, and IsBusy stays set until every overlapping operation has
 * ended. ApplyAsync needs SetTargetsAsync to have run and a sampling to have finished for the same
 * project.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TEMImage.Features.DigitalElevationModel.Domain.Entities;
using TEMImage.Features.DigitalElevationModel.Domain.Exceptions;
using TEMImage.Features.DigitalElevationModel.Domain.Interfaces;
using TEMImage.Features.DigitalElevationModel.Domain.UseCases.Interfaces;
using TEMImage.Lang;
using TEMImage.Shared.Services.Interfaces;

namespace TEMImage.Features.DigitalElevationModel.Presentation.Components.DemFiles;

/// <summary>
/// The project's DEM files: opening them, the coordinate system they lack, the positions
/// they cover, and applying that coverage to the images.
/// </summary>
public sealed partial class DemFilesViewModel : ObservableObject, IDisposable
{
  private readonly IOpenDemFileUseCase _openDemFile;
  private readonly ISampleDemCoverageUseCase _sampleCoverage;
  private readonly IApplyDemElevationsUseCase _applyElevations;
  private readonly IFilePickerService _filePicker;
  private readonly IMessageDialog _messageDialog;
  private readonly Microsoft.Extensions.Logging.ILogger _logger;
  /// <summary>
  /// Cancelled only by Dispose; every sampling token is linked to it, and file opening uses its
  /// token directly.
  /// </summary>
  private readonly CancellationTokenSource _closing = new();

  /// <summary>
  /// The current sampling's source, cleared by that sampling when it ends, unless a newer sampling
  /// has replaced it.
  /// </summary>
  private CancellationTokenSource? _sampling;
  /// <summary>
  /// The last sampling task; it starts completed, so DisposeWhenIdle and StopSamplingAsync need not
  /// wait when nothing has been sampled.
  /// </summary>
  private Task _running = Task.CompletedTask;

  private ProjectElevationTargets? _targets;
  private DemSampleResult? _coverage;
  /// <summary>
  /// Set when the last sampling threw, so Refresh adds a warning about it.
  /// </summary>
  private bool _coverageFailed;
  /// <summary>
  /// Counts overlapping busy operations; for example, one sampling still finishing while a newer
  /// one starts gives 2, and IsBusy only clears once both have ended.
  /// </summary>
  private int _busyCount;
  private bool _disposed;

  public DemFilesViewModel(
    IOpenDemFileUseCase openDemFile,
    ISampleDemCoverageUseCase sampleCoverage,
    IApplyDemElevationsUseCase applyElevations,
    IFilePickerService filePicker,
    IMessageDialog messageDialog,
    Microsoft.Extensions.Logging.ILogger logger)
  {
    _openDemFile = openDemFile;
    _sampleCoverage = sampleCoverage;
    _applyElevations = applyElevations;
    _filePicker = filePicker;
    _messageDialog = messageDialog;
    _logger = logger;

    // Each CanExecute reads IsBusy, so OnIsBusyChanged re-queries all three commands.
    AddFilesCommand = new AsyncRelayCommand(AddFilesAsync, () => !IsBusy);
    RemoveFileCommand = new RelayCommand(RemoveSelected, () => !IsBusy && SelectedDem is not null);
    SetCrsCommand = new AsyncRelayCommand(SetCrsAsync, () => !IsBusy && CanSetCrs);
  }

  public IAsyncRelayCommand AddFilesCommand { get; }
  public IRelayCommand RemoveFileCommand { get; }
  public IAsyncRelayCommand SetCrsCommand { get; }

  /// <summary>A human readable list of the formats DEM files can use.</summary>
  public string SupportedFormats => DemDescriptions.SupportedFormats(_openDemFile.Formats);

  public bool HasSelectedDem => SelectedDem is not null;

  /// <summary>True while the selected DEM has no coordinate system of its own and one must be entered for it.</summary>
  public bool CanSetCrs => SelectedDem?.Dem?.Info is { HasFileCrs: false };

  public bool HasWarnings => Warnings.Count > 0;

  /// <summary>True when a coverage exists to apply and nothing is busy.</summary>
  public bool CanApply => !IsBusy && _coverage is { SampledCount: > 0 };

  public int SampledCount => _coverage?.SampledCount ?? 0;
  /// <summary>
  /// Positions not given an elevation, for example 3 outside every DEM plus 2 on no-data cells
  /// gives 5.
  /// </summary>
  public int KeptCount => (_coverage?.OutsideCount ?? 0) + (_coverage?.NoDataCount ?? 0);

  /// <summary>The project's DEM files, in preference order.</summary>
  public ObservableCollection<DemFileItemViewModel> Dems { get; } = new();

  /// <summary>Warnings about the DEMs or the coverage, re-built every time that changes.</summary>
  public ObservableCollection<string> Warnings { get; } = new();

  [ObservableProperty]
  private DemFileItemViewModel? _selectedDem;

  /// <summary>
  /// The coordinate system entered for the selected DEM, to be assumed for it.
  /// </summary>
  [ObservableProperty]
  public partial string CrsDefinition { get; set; } = string.Empty;

  [ObservableProperty]
  public partial bool IsBusy { get; set; }

  /// <summary>What is going on right now, while <see cref="IsBusy"/> is set; otherwise empty.</summary>
  [ObservableProperty]
  public partial string StatusMessage { get; set; } = string.Empty;

  /// <summary>How much of the project's positions the project's DEM files cover altogether.</summary>
  [ObservableProperty]
  public partial string CoverageSummary { get; set; } = Lang.Resources.DEM_CoverageNoFiles;

  /// <summary>The selected DEM's details.</summary>
  [ObservableProperty]
  public partial string SelectedDemDetails { get; set; } = string.Empty;

  /// <summary>Records where the project's positions lie. Starts, or re-samples, the coverage.</summary>
  public async Task SetTargetsAsync(ProjectElevationTargets? targets)
  {
    // Recorded before any await, so a later call can see that this one has been superseded.
    _targets = targets;

    if (targets is not null && Dems.Count > 0)
    {
      // Waits for the running sampling to stop reading the DEMs before their coordinate systems
      // may be changed below.
      await StopSamplingAsync();
      // Another call replaced the targets, or the view model was disposed, during the wait; the
      // newer call does the work.
      if (!ReferenceEquals(_targets, targets) || _disposed)
        return;

      var assumed = false;
      // The non-short-circuiting |= makes sure every DEM is offered the project's EPSG, even after
      // one has already reported a change.
      foreach (var item in Dems)
        assumed |= _openDemFile.AssumeProjectCoordinateSystem(item.Dem, targets.Epsg);

      if (assumed)
      {
        Prioritise();
        // Prioritise sets the selection back to the same item, which raises no change, so the
        // selected DEM's possibly new definition is copied here.
        CrsDefinition = SelectedDem?.Dem.Info.CrsDefinition ?? string.Empty;
      }
    }

    // Also runs for null targets or no DEMs, where it only clears the coverage and refreshes the
    // view.
    await RecomputeCoverageAsync();
  }

  /// <summary>
  /// Makes sure the coverage is of the project's current positions, re-sampling when it is not.
  /// </summary>
  public Task RefreshTargetsAsync(ProjectElevationTargets current)
  {
    // Resamples when nothing is recorded, when the last sampling failed or was cancelled and left
    // no coverage, or when HasSameRowsAs says the rows differ.
    if (_targets is null || _coverage is null || !current.HasSameRowsAs(_targets))
      return SetTargetsAsync(current);
    return Task.CompletedTask;
  }

  /// <summary>Applies the coverage to the project's images.</summary>
  public Task<DemApplySummary> ApplyAsync(long projectId, CancellationToken ct = default)
  {
    if (_targets is null || _coverage is null)
      throw new InvalidOperationException("There is no DEM coverage to apply.");
    // Guards against applying one project's coverage to another project.
    if (_targets.ProjectId != projectId)
      throw new InvalidOperationException($"The DEM coverage is of project {_targets.ProjectId}, not of project {projectId}.");

    return _applyElevations.ApplyAsync(_targets, _coverage, ct);
  }

  /// <summary>
  /// Stops sampling the DEMs, and disposes them, once any sampling already under way has
  /// finished.
  /// </summary>
  public void Dispose()
  {
    if (_disposed)
      return;
    _disposed = true;

    // Stops any sampling or file opening under way through their linked or shared token.
    _closing.Cancel();
    // The DEM list is copied, so disposal does not depend on the collection afterwards.
    DisposeWhenIdle(Dems.Select(item => item.Dem).ToList());
    _targets = null;
    _coverage = null;
  }

  private async Task AddFilesAsync()
  {
    IReadOnlyList<FilePickResult>? files;
    try
    {
      files = await _filePicker.PickFilesAsync(new FilePickOptions
      {
        Title = Lang.Resources.DEM_SelectDemFiles,
        Patterns = _openDemFile.Formats.SelectMany(format => format.Patterns).ToList(),
        AllowMultiple = true,
      });
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Failed to pick DEM files");
      await _messageDialog.ShowAsync(Lang.Resources.Dialog_ErrorTitle, Lang.Resources.DEM_FailedToSelectFile);
      return;
    }

    // A null or empty result is treated as nothing picked, with no message.
    if (files is null || files.Count == 0)
      return;

    var failures = new List<string>();
    DemFileItemViewModel? added = null;

    BeginBusy();
    try
    {
      foreach (var file in files)
      {
        // Compared case-insensitively against files already listed, including those added earlier
        // in this same loop, so a path is opened only once.
        if (Dems.Any(item => string.Equals(item.FilePath, file.Path, StringComparison.OrdinalIgnoreCase)))
          continue;

        var fileName = System.IO.Path.GetFileName(file.Path);
        StatusMessage = DemDescriptions.Format(Lang.Resources.DEM_StatusOpeningFormat, fileName);

        try
        {
          // Captured before the await, so a change of targets during the open can be detected
          // afterwards.
          var targets = _targets;
          var dem = await _openDemFile.OpenAsync(file.Path, targets?.Epsg ?? 0, _closing.Token);
          // Disposed during the open: the new DEM is disposed here, and the finally block still
          // clears the status and ends the busy state.
          if (_disposed)
          {
            dem.Dispose();
            return;
          }

          // The targets changed while the file was opening: assume the current project's coordinate system.
          if (!ReferenceEquals(targets, _targets))
            _openDemFile.AssumeProjectCoordinateSystem(dem, _targets?.Epsg ?? 0);

          added = new DemFileItemViewModel(dem);
          Dems.Add(added);
        }
        catch (DemFileException ex)
        {
          _logger.LogWarning("Could not open DEM {FilePath}: {ErrorMessage}", file.Path, ex.Message);
          failures.Add(DemDescriptions.Format(Lang.Resources.DEM_OpenFailedLineFormat, fileName, DemDescriptions.FailureReason(ex.Failure)));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
          _logger.LogError(ex, "Unexpected failure opening DEM {FilePath}", file.Path);
          failures.Add(DemDescriptions.Format(Lang.Resources.DEM_OpenFailedLineFormat, fileName, Lang.Resources.DEM_FileFailureUnreadable));
        }
      }
    }
    catch (OperationCanceledException) when (_closing.IsCancellationRequested)
    {
      // A cancellation caused by closing ends quietly; one from any other source leaves this
      // method.
      return;
    }
    finally
    {
      StatusMessage = string.Empty;
      EndBusy();
    }

    // added is the last file opened successfully, so that one becomes selected.
    if (added is not null)
    {
      Prioritise();
      // Set after Prioritise, because the order may move the new item.
      SelectedDem = added;
      await RecomputeCoverageAsync();
    }

    if (failures.Count > 0 && !_disposed)
    {
      await _messageDialog.ShowAsync(
        Lang.Resources.Dialog_ErrorTitle,
        DemDescriptions.Format(Lang.Resources.DEM_OpenFailedFormat, string.Join(Environment.NewLine, failures)));
    }
  }

  private void RemoveSelected()
  {
    var item = SelectedDem;
    if (item is null)
      return;

    // Cancelled first, so the running sampling stops reading the list this item is leaving.
    CancelSampling();

    var index = Dems.IndexOf(item);
    Dems.Remove(item);
    // Keeps the selection at the same position, or on the last item; for example, removing index 2
    // of 3 leaves 2 items and selects Math.Min(2, 1) = 1.
    SelectedDem = Dems.Count == 0 ? null : Dems[Math.Min(index, Dems.Count - 1)];

    // The cancelled sampling may still be reading this DEM, so disposal waits for it.
    DisposeWhenIdle([item.Dem]);
    // Starts the new sampling without waiting for it.
    RecomputeCoverageAsync();
  }

  /// <summary>Disposes DEMs once no sampling is still using them.</summary>
  private void DisposeWhenIdle(IReadOnlyList<IDemRaster> dems)
  {
    // No sampling is running, so the DEMs are disposed at once.
    if (_running.IsCompleted)
    {
      foreach (var dem in dems)
        dem.Dispose();
      return;
    }

    // Runs on the thread pool once the sampling ends, however it ends, so a fault or cancellation
    // still disposes the DEMs.
    _running.ContinueWith(
      _ =>
      {
        foreach (var dem in dems)
          dem.Dispose();
      },
      TaskScheduler.Default);
  }

  private async Task SetCrsAsync()
  {
    if (!CanSetCrs || SelectedDem is not { } item)
      return;

    // The text is read before the await, so edits made during the wait are not used.
    var definition = CrsDefinition.Trim();
    // The coordinate system must not change while a sampling is reading this DEM.
    await StopSamplingAsync();

    // The item may have been removed during the wait.
    if (!Dems.Contains(item))
      return;

    try
    {
      item.Dem.SetCoordinateSystem(definition, false);
    }
    catch (DemFileException ex)
    {
      _logger.LogWarning("Coordinate system entered for DEM {FilePath} not recognised: {ErrorMessage}", item.FilePath, ex.Message);
      await _messageDialog.ShowAsync(
        Lang.Resources.Dialog_ErrorTitle,
        DemDescriptions.Format(Lang.Resources.DEM_CrsNotRecognisedFormat, definition));
      // Sampling was stopped above, so it is restarted even though the definition was rejected.
      await RecomputeCoverageAsync();
      return;
    }

    // A new coordinate system can change which DEM the sampler prefers.
    Prioritise();
    await RecomputeCoverageAsync();
  }

  /// <summary>
  /// Sample the DEMs over the targets, in the background, and show the result only when the
  /// sampling was not superseded.
  /// </summary>
  private async Task RecomputeCoverageAsync()
  {
    // Any earlier sampling is superseded, and its result is discarded when it finishes.
    CancelSampling();

    // Cleared and shown at once, so figures from the old DEMs or targets are not shown while the
    // new sampling runs.
    _coverage = null;
    _coverageFailed = false;
    Refresh();

    if (_disposed || _targets is null || _targets.Positions.Count == 0 || Dems.Count == 0)
      return;

    // Linked so that closing the view model stops it too.
    var sampling = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
    _sampling = sampling;

    // Snapshots taken here keep each progress DemIndex and each PerDem entry aligned with the list
    // the sampler was given, even if Dems changes meanwhile.
    var dems = Dems.Select(item => item.Dem).ToList();
    var fileNames = dems.Select(dem => dem.Info.FileName).ToList();
    // Progress reports are posted to the context captured when it was created; reports from a
    // cancelled sampling, or with an index past the list, are ignored.
    var progress = new Progress<DemSampleProgress>(p =>
    {
      if (!sampling.IsCancellationRequested && p.DemIndex < fileNames.Count)
        StatusMessage = DemDescriptions.Format(Lang.Resources.DEM_StatusSamplingFormat, fileNames[p.DemIndex]);
    });

    // Dems is known to be non-empty here, so index 0 exists.
    StatusMessage = DemDescriptions.Format(Lang.Resources.DEM_StatusSamplingFormat, fileNames[0]);
    BeginBusy();
    try
    {
      var sampled = _sampleCoverage.SampleAsync(dems, _targets.Positions, progress, sampling.Token);
      // Published so that StopSamplingAsync and DisposeWhenIdle can wait for this sampling.
      _running = sampled;

      var result = await sampled;
      // A sampling that finishes after being superseded must not overwrite the newer one's state.
      if (sampling.IsCancellationRequested)
        return;

      _coverage = result;
    }
    catch (OperationCanceledException) when (sampling.IsCancellationRequested)
    {
      // Only cancellations of this sampling are quiet; the superseding call has already refreshed
      // the view.
      return;
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Sampling the DEMs at the positions of project {ProjectId} failed", _targets?.ProjectId);
      // Any other failure, including a cancellation not requested here, leaves _coverage null and
      // shows a warning.
      _coverageFailed = true;
    }
    finally
    {
      // A newer call may already have set _sampling to its own source, which must not be lost.
      if (ReferenceEquals(_sampling, sampling))
        _sampling = null;
      sampling.Dispose();
      EndBusy();
    }

    StatusMessage = string.Empty;
    Refresh();
  }

  private void CancelSampling() => _sampling?.Cancel();

  /// <summary>Cancels any sampling, and waits for it to stop using the DEMs.</summary>
  private async Task StopSamplingAsync()
  {
    CancelSampling();
    // WhenAny completes once the sampling ends, without rethrowing its fault or cancellation.
    await Task.WhenAny(_running);
  }

  /// <summary>
  /// Reorders the DEMs into the order the sampler prefers, keeping the selection.
  /// </summary>
  private void Prioritise()
  {
    var selected = SelectedDem;
    // The sampler decides the order; the items are then moved in place to match it.
    var order = _sampleCoverage.Prioritise(Dems.Select(item => item.Dem).ToList());

    var target = 0;
    while (target < order.Count)
    {
      // For example, [A, B, C] with order [C, A, B] moves C from 2 to 0, giving [C, A, B], after
      // which A and B are already in place.
      var current = Dems.ToList().FindIndex(item => ReferenceEquals(item.Dem, order[target]));
      if (current != target)
        Dems.Move(current, target);
      target++;
    }

    // Set back to the item held before the moves.
    SelectedDem = selected;
  }

  /// <summary>Re-derives all the view's figures from the DEMs and the last sampling.</summary>
  private void Refresh()
  {
    for (var index = 0; index < Dems.Count; index++)
    {
      // PerDem is indexed in the order of the sampled list; an index past its end gets no
      // coverage.
      var coverage = _coverage is not null && index < _coverage.PerDem.Length ? _coverage.PerDem[index] : null;
      // Items are numbered from 1 in their preference order.
      Dems[index].Refresh(index + 1, coverage);
    }

    SelectedDemDetails = SelectedDem is null ? string.Empty : DemDescriptions.Details(SelectedDem.Dem.Info, SelectedDem.Coverage);
    // Empty while the coverage is being sampled or after it failed, and the no-files text when the
    // list is empty.
    CoverageSummary = Dems.Count == 0
      ? Lang.Resources.DEM_CoverageNoFiles
      : _coverage is not null && _targets is not null
        ? DemDescriptions.CoverageSummary(_coverage, _targets)
        : string.Empty;

    // Rebuilt from scratch, so warnings no longer applying disappear.
    Warnings.Clear();
    if (_coverageFailed)
      Warnings.Add(Lang.Resources.DEM_CoverageFailed);
    foreach (var warning in DemDescriptions.Warnings(Dems.Select(item => item.Dem.Info).ToList(), _coverage, _targets))
      Warnings.Add(warning);

    // These properties are computed, so their changes are raised by hand.
    OnPropertyChanged(nameof(HasWarnings));
    OnPropertyChanged(nameof(CanApply));
    OnPropertyChanged(nameof(SampledCount));
    OnPropertyChanged(nameof(KeptCount));
  }

  private void BeginBusy()
  {
    _busyCount++;
    IsBusy = true;
  }

  private void EndBusy()
  {
    // Clamped, so an extra EndBusy cannot make the count negative.
    _busyCount = Math.Max(0, _busyCount - 1);
    IsBusy = _busyCount > 0;
  }

  /// <summary>
  /// Called by the generated property only when the selection actually changes.
  /// </summary>
  partial void OnSelectedDemChanged(DemFileItemViewModel? value)
  {
    CrsDefinition = value?.Dem.Info.CrsDefinition ?? string.Empty;
    SelectedDemDetails = value is null ? string.Empty : DemDescriptions.Details(value.Dem.Info, value.Coverage);
    OnPropertyChanged(nameof(HasSelectedDem));
    OnPropertyChanged(nameof(CanSetCrs));
    RemoveFileCommand.NotifyCanExecuteChanged();
    SetCrsCommand.NotifyCanExecuteChanged();
  }

  /// <summary>
  /// CanApply and every command depend on IsBusy, so each is re-evaluated here.
  /// </summary>
  partial void OnIsBusyChanged(bool value)
  {
    OnPropertyChanged(nameof(CanApply));
    AddFilesCommand.NotifyCanExecuteChanged();
    RemoveFileCommand.NotifyCanExecuteChanged();
    SetCrsCommand.NotifyCanExecuteChanged();
  }
}
