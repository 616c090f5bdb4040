/*
 * Exposes a single call that requests application shutdown.
 */
namespace MITEVEX.Core.ViewModels.Services.Platform;

public interface IApplicationLifetimeService
{
    void TryShutdown();
}
