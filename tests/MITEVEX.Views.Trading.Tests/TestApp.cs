/*
 * Starts a headless Avalonia application for the trading view tests with the Fluent theme, the
 * TreeDataGrid's Fluent styles and the program's shared resources, so the views can resolve the
 * program's resource keys.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;
using VirtualGrid.Avalonia.Views.DataGrid;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(MITEVEX.Views.Trading.Tests.TestApp))]

namespace MITEVEX.Views.Trading.Tests;

/// <summary>
/// A headless application with the program's themes and resources, in place of its App.
/// </summary>
public class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // Both includes take this test assembly as their base URI, while their sources are
        // absolute avares paths into other assemblies.
        Styles.Add(new StyleInclude(new Uri("avares://MITEVEX.Views.Trading.Tests")) { Source = new Uri("avares://Avalonia.Controls.TreeDataGrid/Themes/Fluent.axaml") });
        Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://MITEVEX.Views.Trading.Tests")) { Source = new Uri("avares://BriveZa/src/AppResources.axaml") });
    }
}
