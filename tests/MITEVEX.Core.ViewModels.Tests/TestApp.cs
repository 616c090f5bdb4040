using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(MITEVEX.Core.ViewModels.Tests.TestApp))]

namespace MITEVEX.Core.ViewModels.Tests;

/// <summary>
/// A headless application, so the view models post to a real UI dispatcher.
/// </summary>
public class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
