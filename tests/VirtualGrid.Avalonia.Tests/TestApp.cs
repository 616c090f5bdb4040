/*
 * Supplies the application that the headless Avalonia test runner starts. The assembly attributes
 * name TestApp and share it per test assembly, and BuildAvaloniaApp puts it on the headless
 * platform. Initialize then loads the Fluent and TreeDataGrid styles, fills the icon resources and
 * sends ReactiveUI's main-thread work to the Avalonia dispatcher.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using ReactiveUI;
using VirtualGrid.Avalonia.Threading;

[assembly: AvaloniaTestApplication(typeof(VirtualGrid.Avalonia.Tests.TestApp))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace VirtualGrid.Avalonia.Tests;

/// <summary>
/// The grid's views take their icons from the hosting program's resources; the test program
/// supplies a plain shape under each key they name.
/// </summary>
public class TestApp : Application
{
    /// <summary>
    /// The resource keys that Initialize fills, with one geometry per key.
    /// </summary>
    private static readonly string[] Icons =
    [
        "iconGear", "iconClose", "iconAdd", "iconRemove", "iconForbidden", "iconHamburger", "iconFilterOutline",
        "iconChooseColumns", "iconExport", "iconSettings", "iconNoFiltersAvailable", "iconKebabMenu",
    ];

    /// <summary>
    /// The headless runner builds the application from this method, using default headless options.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // Adds the TreeDataGrid control theme on top of Fluent. The base URI names this test
        // assembly, and Source points into the TreeDataGrid assembly's themes.
        Styles.Add(new StyleInclude(new Uri("avares://VirtualGrid.Avalonia.Tests/"))
        {
            Source = new Uri("avares://Avalonia.Controls.TreeDataGrid/Themes/Fluent.axaml"),
        });
        // Every key gets the same small path, so a lookup of any listed key finds a Geometry.
        foreach (var key in Icons)
            Resources[key] = Geometry.Parse("M0,0 L8,8");
        // Work that ReactiveUI schedules for its main thread then runs on the headless platform's
        // Avalonia dispatcher.
        RxApp.MainThreadScheduler = AvaloniaDispatcherScheduler.Instance;
    }
}
