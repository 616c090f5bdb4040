using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Core.Views.Views.Dialogs;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(MITEVEX.Core.Views.Tests.TestApp))]

namespace MITEVEX.Core.Views.Tests;

/// <summary>
/// A headless application with the Fluent theme and, in place of the program's view locator, the
/// views of the dialog view models the tests show.
/// </summary>
public class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        DataTemplates.Add(new FuncDataTemplate<GenericWindowDialogViewModel>((_, _) => new GenericWindowDialogView()));
        DataTemplates.Add(new FuncDataTemplate<GenericDialogViewModel>((_, _) => new GenericDialogView()));
        DataTemplates.Add(new FuncDataTemplate<TextMessageViewModel>((_, _) => new TextMessageView()));
    }
}
