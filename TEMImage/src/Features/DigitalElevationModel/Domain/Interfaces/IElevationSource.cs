namespace TEMImage.Features.DigitalElevationModel.Domain.Interfaces;

/// <summary>
///     A source of terrain heights for the project. The ViewModel only decides <i>when</i>
///     elevation is applied; the source looks up every coordinate and writes the result
///     to the database before the returned task completes.
/// </summary>
public interface IElevationSource : IDisposable
{
    /// <summary>Applies the project's elevation to its stations and nodes of the active run.</summary>
    Task ApplyDigitalElevationModelToProjectAsync(long projectId, CancellationToken cancellationToken);

    /// <summary>
    ///     Applies the terrain height to the stations <i>and</i> the model nodes of a specific
    ///     inversion run. <paramref name="inversionId" /> may name a run other than the active one.
    /// </summary>
    Task ApplyDigitalElevationModelToModelAsync(long inversionId, CancellationToken cancellationToken);
}
