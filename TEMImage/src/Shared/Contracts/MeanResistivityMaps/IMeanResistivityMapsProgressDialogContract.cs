namespace TEMImage.Shared.Contracts.MeanResistivityMaps;

/// <summary>
/// Shows the Mean Resistivity Maps progress dialog and runs the export.
/// </summary>
public interface IMeanResistivityMapsProgressDialogContract
{
    /// <summary>
    /// A null gridSetId leaves the grid set unspecified; the bool carries the outcome of the
    /// dialog.
    /// </summary>
    Task<bool> ShowProgressDialogAsync(
        long inversionRunId,
        long? gridSetId = null,
        CancellationToken ct = default);
}
