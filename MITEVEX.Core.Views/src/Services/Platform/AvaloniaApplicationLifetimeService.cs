using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using MITEVEX.Core.ViewModels.Services.Platform;

namespace MITEVEX.Core.Views.Services.Platform;

public sealed class AvaloniaApplicationLifetimeService : IApplicationLifetimeService
{
    /// <summary>
    /// Asks a desktop application to shut down; under any other lifetime nothing happens.
    /// </summary>
    public void TryShutdown()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.TryShutdown();
        }
    }
}
