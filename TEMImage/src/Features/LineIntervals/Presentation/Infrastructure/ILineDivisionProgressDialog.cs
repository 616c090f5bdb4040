/*
 * Runs an async operation under a titled dialog and hands the operation a string progress
 * reporter.
 */
namespace TEMImage.Features.LineIntervals.Presentation.Infrastructure;

public interface ILineDivisionProgressDialog
{
    Task RunAsync(
        string title,
        string initialStatus,
        Func<IProgress<string>, Task> operation);
}
