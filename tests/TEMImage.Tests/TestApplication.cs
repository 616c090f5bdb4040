using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(TEMImage.Tests.TestApplication))]
// The headless session gives each UI test a new UI dispatcher. Work that reaches
// Dispatcher.UIThread from another thread (the map's tile fetches, the project explorer's reloads,
// the program's AvaloniaDispatcher) while that dispatcher is being replaced creates one with no
// platform, and the next UI test then fails at once with PlatformNotSupportedException in PushFrame:
// a test stops such work, or lets it end, before it ends. The start tests change process-wide state
// too (the program's host, folders, licence address): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TEMImage.Tests;

/// <summary>
/// The program's own App (its themes, styles and dock templates), headless, under the desktop
/// lifetime the program runs under.
/// </summary>
public sealed class TestApplication : App
{
    public override void RegisterServices()
    {
        // A desktop lifetime, as the program runs under, that ends only when asked to.
        ApplicationLifetime = new TestLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        base.RegisterServices();
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApplication>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// The desktop lifetime, except that a shutdown the program asks for is counted rather than
/// ending the test session's dispatcher.
/// </summary>
public sealed class TestLifetime : ClassicDesktopStyleApplicationLifetime, IClassicDesktopStyleApplicationLifetime, IControlledApplicationLifetime
{
    public int ShutdownRequests { get; private set; }

    public new void Shutdown(int exitCode = 0) => ShutdownRequests++;
}
