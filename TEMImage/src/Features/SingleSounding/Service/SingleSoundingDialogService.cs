/*
 * Implements the cross-feature contract for opening the Single Sounding window in three ways: by
 * project alone, by inversion run, or at a specific station. Each method builds a
 * SingleSoundingDialogRequest and hands it to the window host; the inversion path first looks up
 * the run's project and first line through the location port. Each method catches and logs every
 * exception, so awaiting these methods never surfaces an error to the caller.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.SingleSounding.Domain.Interfaces;
using TEMImage.Features.SingleSounding.Presentation;
using TEMImage.Shared.Contracts.SingleSounding;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Features.SingleSounding.Service;

public sealed class SingleSoundingDialogService : ISingleSoundingDialogContract
{
    private readonly IWindowHost <SingleSoundingDialogRequest>
        _windows;

    private readonly IInversionLocationPort
        _inversionLocation;

    private readonly ILogger <SingleSoundingDialogService>
        _log;

    public SingleSoundingDialogService(IWindowHost <SingleSoundingDialogRequest> windows,
                                       IInversionLocationPort                    inversionLocation,
                                       ILogger <SingleSoundingDialogService>     log)
    {
        _windows           = windows;
        _inversionLocation = inversionLocation;
        _log               = log;
    }

    public async Task ShowForProjectAsync(int projectId, CancellationToken ct = default)
    {
        try
        {
            // Only the project is set here, so the initial line, run and station all stay null.
            await _windows.ShowAsync(new SingleSoundingDialogRequest(ProjectId: projectId));
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to open Single Sounding View for project {ProjectId}", projectId);
        }
    }

    public async Task ShowForInversionAsync(long inversionRunId, CancellationToken ct = default)
    {
        try
        {
            TEMImage.Features.SingleSounding.Domain.Entities.InversionLocation? location =
                await _inversionLocation.GetInversionLocationAsync(inversionRunId, ct)
                                       .ConfigureAwait(false);

            // An unknown run ID is logged as a warning, and no window opens.
            if (location is null)
            {
                _log.LogWarning("Cannot open Single Sounding View: inversion run {InversionId} was not found", inversionRunId);
                return;
            }

            // No station is given here, so the view starts on the run's lowest line as found by
            // the adapter; that line is null when the run has no coordinates.
            await _windows.ShowAsync(new SingleSoundingDialogRequest(ProjectId: location.ProjectId,
                                                                     InitialLineNumber: location.FirstLineNumber,
                                                                     InitialInversionRunId: inversionRunId));
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to open Single Sounding View for inversion run {InversionId}", inversionRunId);
        }
    }

    public async Task ShowForStationAsync(int projectId, long inversionRunId, int lineNumber, int stationNumber, CancellationToken ct = default)
    {
        try
        {
            // All four positions come straight from the caller and are not checked against stored
            // data before the window opens.
            await _windows.ShowAsync(new SingleSoundingDialogRequest(ProjectId: projectId,
                                                                     InitialLineNumber: lineNumber,
                                                                     InitialInversionRunId: inversionRunId,
                                                                     InitialStationNumber: stationNumber));
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to open Single Sounding View for station {StationNumber} on line {LineNumber} of project {ProjectId}",
                          stationNumber, lineNumber, projectId);
        }
    }
}
