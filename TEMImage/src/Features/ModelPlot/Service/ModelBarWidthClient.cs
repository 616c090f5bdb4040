/*
 * Adapts the shared bar-width contract for the model-plot feature. Reads and saves pass straight
 * through to the contract. Every change event the contract raises is re-raised as the feature's
 * own event args, carrying the same project id, width and source.
 */
using TEMImage.Features.ModelPlot.Domain.Entities;
using TEMImage.Features.ModelPlot.Domain.Interfaces;
using TEMImage.Shared.Contracts.BarWidth;
using ModelBarWidthChangedEventArgs = TEMImage.Features.ModelPlot.Domain.Entities.ModelBarWidthChangeEventArgs;

namespace TEMImage.Features.ModelPlot.Service;

/// <summary>
/// Feature-facing client over the shared <see cref="IBarWidthContract"/>.
/// Extends <see cref="IModelBarWidth"/> with change-event forwarding so the
/// ModelPlot domain can subscribe to feature-internal <see cref="ModelBarWidthChangedEventArgs"/>
/// while the underlying shared context carries <c>BarWidthChangedEventArgs</c>.
/// </summary>
public class ModelBarWidthClient : IModelBarWidth, IDisposable
{
    private readonly IBarWidthContract _barWidthContract;

    public event EventHandler<ModelBarWidthChangedEventArgs>? BarWidthChanged;

    public ModelBarWidthClient(IBarWidthContract barWidthContract)
    {
        _barWidthContract = barWidthContract;
        // The subscription made here lives until Dispose. Until then the contract holds a
        // reference to this client.
        _barWidthContract.BarWidthChanged += OnContractBarWidthChanged;
    }

    public async Task<double?> GetBarWidthAsync(int projectId, CancellationToken ct = default)
    {
        return await _barWidthContract.GetBarWidthAsync(projectId, ct);
    }

    public async Task SaveBarWidthAsync(int projectId, double barWidth, object? source = null, CancellationToken ct = default)
    {
        // The contract takes the source as its first argument, so the parameters are reordered
        // here.
        await _barWidthContract.SaveBarWidthAsync(source, projectId, barWidth, ct);
    }

    private void OnContractBarWidthChanged(object? sender, Shared.Contracts.BarWidth.BarWidthChangedEventArgs e)
    {
        // The sender becomes this client and the contract's sender is dropped. If no one has
        // subscribed, nothing is raised.
        BarWidthChanged?.Invoke(this, new ModelBarWidthChangedEventArgs(e.ProjectId, e.BarWidth, e.Source));
    }

    public void Dispose()
    {
        // Detaches the handler attached in the constructor, so that later contract events no
        // longer reach this client.
        _barWidthContract.BarWidthChanged -= OnContractBarWidthChanged;
    }
}
