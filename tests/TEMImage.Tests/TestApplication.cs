using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(TEMImage.Tests.TestApplication))]

namespace TEMImage.Tests;

/// <summary>A headless application with the program's theme, for the tests that need Avalonia.</summary>
public sealed class TestApplication : Application
{
    public override void RegisterServices()
    {
        // A desktop lifetime, as the program runs under, that ends only when asked to.
        ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        base.RegisterServices();
    }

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
