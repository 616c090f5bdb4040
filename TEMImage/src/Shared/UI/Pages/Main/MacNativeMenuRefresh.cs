using Avalonia.Controls.ApplicationLifetimes;

namespace TEMImage.Shared.UI.Pages.Main;

/// <summary>
/// macOS shows the native menu of the active window; when the main window becomes active again
/// its menu is installed anew. Elsewhere the main window's own menu bar stays and nothing happens.
/// </summary>
internal static class MacNativeMenuRefresh
{
    public static void AfterActivation()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: MainWindow mainWindow })
        {
            mainWindow.InstallMacNativeMenu();
        }
    }
}
