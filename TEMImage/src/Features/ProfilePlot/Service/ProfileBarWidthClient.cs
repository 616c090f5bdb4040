/*
 * Wraps the shared bar-width contract for the profile feature. Reads and saves pass straight
 * through. The constructor subscribes to the contract's change event, so each change is re-raised
 * as ProfileBarWidthChangeEventArgs with this object as sender until Dispose removes the
 * subscription.
 */
using TEMImage.Features.ProfilePlot.Domain.Entities;
using TEMImage.Features.ProfilePlot.Domain.Interfaces;
using TEMImage.Shared.Contracts.BarWidth;

namespace TEMImage.Features.ProfilePlot.Service;

/// <summary>
/// Implements IProfileBarWidth by routing through the host IBarWidthContract.
/// Re-raises cross-module bar-width events as the feature's own ProfileBarWidthChangeEventArgs
/// so feature presenters don't reference the shared contracts type directly.
/// </summary>
public class ProfileBarWidthClient : IProfileBarWidth, IDisposable
{
    private readonly IBarWidthContract _barWidthContract;

    public ProfileBarWidthClient(IBarWidthContract barWidthContract)
    {
        _barWidthContract = barWidthContract;
        _barWidthContract.BarWidthChanged += OnContractBarWidthChanged;
    }

    public event EventHandler<ProfileBarWidthChangeEventArgs>? BarWidthChanged;

    public async Task<double?> GetBarWidthAsync(int projectId, CancellationToken ct = default)
        => await _barWidthContract.GetBarWidthAsync(projectId, ct);

    /// <summary>
    /// The contract takes source before the project id, so the arguments are reordered here, and a
    /// null source is passed on as is.
    /// </summary>
    public async Task SaveBarWidthAsync(int projectId, double barWidth, object? source = null, CancellationToken ct = default)
        => await _barWidthContract.SaveBarWidthAsync(source, projectId, barWidth, ct);

    private void OnContractBarWidthChanged(object? sender, TEMImage.Shared.Contracts.BarWidth.BarWidthChangedEventArgs e)
    {
        BarWidthChanged?.Invoke(this, new ProfileBarWidthChangeEventArgs(e.ProjectId, e.BarWidth, e.Source));
    }

    /// <summary>
    /// Detaches the handler from the contract's event; until this runs, the contract keeps a
    /// reference to this client through that handler.
    /// </summary>
    public void Dispose()
    {
        _barWidthContract.BarWidthChanged -= OnContractBarWidthChanged;
    }
}
