using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Themes.Fluent;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(MITEVEX.Views.Tests.TestApp))]
// One application and UI thread for all tests, as the program has: a test's background work then
// can't reach the dispatcher while the next test's application is being set up.
[assembly: Avalonia.Headless.AvaloniaTestIsolation(Avalonia.Headless.AvaloniaTestIsolationLevel.PerAssembly)]

namespace MITEVEX.Views.Tests;

/// <summary>
/// A headless application with the Fluent theme, in place of the program's App until its resources
/// are written.
/// </summary>
public class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // The program's own theme resources, as its App includes them.
        Resources.MergedDictionaries.Add(new ResourceInclude((Uri?)null) { Source = new Uri("avares://BriveZa/src/AppResources.axaml") });
        // The program's theme resources that the views under test read, in their plainest form.
        foreach (var brush in new[] { "swDebugBackgroundBrush", "swStateColorDebugBrush", "swErrorBackgroundBrush", "swStateColorErrorBrush", "swColorTextDefaultBrush" })
            Resources[brush] = Brushes.Gray;
        foreach (var icon in new[] { "valleNoLogo", "IxnorenLogo", "iconInformation" })
            Resources[icon] = Geometry.Parse("M0,0 L10,10");
    }
}
