using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Lang;
using TEMImage.Shared.Contracts.Reprocessing;
using TEMImage.Shared.Processing;

namespace TEMImage.Features.LineIntervals.Presentation.Infrastructure;

/// <summary>
/// Executes a line-configuration change and its dependent stack regeneration under one transaction.
/// </summary>
/// <param name="transaction">Repository transaction used to group the change and suppress earlier notifications.</param>
/// <param name="reprocess">The reprocessing module responsible for regenerating dependent stacks.</param>
/// <param name="processingSettingsProvider">The settings provider used when rebuilding stacks.</param>
public sealed class LinePartitionChangeWorkflow(
    ILineDivisionTransaction transaction,
    IReprocessProjectContract reprocess,
    IProcessingSettingsProvider processingSettingsProvider) : ILinePartitionChangeWorkflow
{
    /// <inheritdoc />
    public async Task<bool> ExecuteAsync(
        long projectId,
        Func<CancellationToken, Task<bool>> change,
        IProgress<string> progress)
    {
        ArgumentNullException.ThrowIfNull(change);
        ArgumentNullException.ThrowIfNull(progress);

        ProcessingSettings settings = processingSettingsProvider.BuildFromApplicationSettings();
        // The flag is set inside the callback and read after the transaction returns.
        bool changed = false;

        // Blocking repository notifications while the change is still being saved
        // avoids rebuilding stacks from an intermediate database state.
        await transaction.RunSuppressingNotificationsAsync(
            async _ =>
            {
                // The change and the restack run with CancellationToken.None, so neither can be
                // cancelled partway once it has started.
                changed = await change(CancellationToken.None);
                // When nothing changed, no restack is run and the method returns false.
                if (!changed)
                {
                    return;
                }

                progress.Report(Resources.LineDivision_Restacking);
                // The restack runs inside the same transaction, so a restack failure leaves the
                // change uncommitted along with it.
                await reprocess.RestackAfterLineAssignmentAsync(
                    projectId,
                    settings,
                    CancellationToken.None);
            },
            CancellationToken.None);

        return changed;
    }
}
