/*
 * Opens the reprocess dialog for a single project id.
 */
namespace TEMImage.Shared.Contracts.Reprocessing;

public interface IReprocessDialogContract
{
    Task ShowAsync(long projectId, CancellationToken ct = default);
}
