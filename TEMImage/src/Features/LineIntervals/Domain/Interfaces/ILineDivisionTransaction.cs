namespace TEMImage.Features.LineIntervals.Domain.Interfaces;

public interface ILineDivisionTransaction
{
    /// <summary>
    /// Runs work inside a unit of work so success commits once and any failure/cancellation rolls back.
    /// </summary>
    Task RunAsync(Func<CancellationToken, Task> work, CancellationToken ct = default);

    /// <summary>
    /// Runs work without the normal error notifications.
    /// </summary>
    Task RunSuppressingNotificationsAsync(Func<CancellationToken, Task> work, CancellationToken ct = default);
}
