using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.ViewModels;
using MITEVEX.Views.Views;
using MITEVEX.Views.Views.Docking;

namespace MITEVEX.Views.Behaviors;

/// <summary>
/// Makes the button open a new DMA in the shell it sits in: the main view, or a floating host
/// window.
/// </summary>
public class ButtonAddNewDMACommandBehavior : Behavior<Button>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        if (AssociatedObject is not null)
            AssociatedObject.Click += OnClick;
    }

    protected override void OnDetaching()
    {
        if (AssociatedObject is not null)
            AssociatedObject.Click -= OnClick;
        base.OnDetaching();
    }

    /// <summary>
    /// This is async void because it is an event handler. Nothing awaits it, so failures must be
    /// caught and logged here.
    /// </summary>
    private async void OnClick(object? sender, RoutedEventArgs e)
    {
        if (AssociatedObject is null)
            return;

        try
        {
            // The main view is checked first. A button inside neither a main view nor a host
            // window does nothing.
            if (AssociatedObject.FindAncestorOfType<MainView>()?.DataContext is MainViewModel mainViewModel)
            {
                await mainViewModel.Commands.AddNewDma(mainViewModel);
            }
            else if (AssociatedObject.FindAncestorOfType<SwHostWindow>() is { ShellContext: ShellViewModel shell } window)
            {
                await shell.Commands.AddNewDma(window.DataContext);
            }
        }
        catch (System.Exception exception)
        {
            await GlobalServices.Logger.Error_UI(exception, nameof(OnClick));
        }
    }
}
