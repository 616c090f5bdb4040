/*
 * Outcome of a position close command: failed, succeeded or canceled.
 */
namespace MITEVEX.ViewModels.Services;

public enum PositionCloseCommandResult
{
    Failed,
    Succeeded,
    Canceled
}
