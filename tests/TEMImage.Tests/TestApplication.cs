using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(TEMImage.Tests.TestApplication))]

namespace TEMImage.Tests;

/// <summary>A headless application with the program's theme, for the tests that need Avalonia.</summary>
public sealed class TestApplication : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://FluentThemeAvalonia/"))
        {
            Source = new Uri("avares://FluentThemeAvalonia/Theme.axaml"),
        });
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApplication>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
