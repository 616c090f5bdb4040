/*
 * Wraps an inversion process: start, kill, await exit, and check exit.
 */
namespace TEMImage.Features.LupusInversion.Domain.Interface;

public interface IInversionProcess
{
    bool Start();
    void Kill();
    Task WaitForExitAsync(CancellationToken ct = default);
    bool HasExited { get; }
}
