namespace TEMImage.Features.LineIntervals.Presentation.Infrastructure;

/// <summary>
/// Shared workflow used by all operations that change the project's line-partition data
/// (line-file import, drawn-line creation, and the division tool): change the database, then
/// refresh the shared runtime line-geometry cache or restore the loaded project's geometry if the
/// change was not committed.
/// </summary>
public interface ILinePartitionChangeWorkflow
{
    /// <summary>
    /// change returns whether it committed; the result reports the outcome of the workflow.
    /// </summary>
    Task<bool> ExecuteAsync(
        long projectId,
        Func<CancellationToken, Task<bool>> change,
        IProgress<string> progress);
}
