using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Core.Views.Behaviors;
using MITEVEX.Core.Views.Controls;

namespace MITEVEX.Core.Views.Services.Dialogs;

/// <summary>
/// Shows dialog content in a window of its own, owned by the application's active or main window.
/// The content is shown through the application's data templates and the window takes its title
/// from the content's Title. Without a size from the caller the window fits its content, or takes
/// the size the view recommends through <see cref="DialogSizeBehavior"/>.
/// </summary>
public class GlobalWindowDialogService : IWindowDialogService
{
    public (IDisposable, Task) Show(object content, DialogSize? initialWindowSize, DialogSize? minimumWindowSize = null,
        DialogSize? maximumInitialWindowSize = null, bool canResize = false) =>
        Open(content, false, initialWindowSize, minimumWindowSize, maximumInitialWindowSize, canResize);

    public (IDisposable, Task) ShowDialog(object content, DialogSize? initialWindowSize, DialogSize? minimumWindowSize = null,
        DialogSize? maximumInitialWindowSize = null, bool canResize = false) =>
        Open(content, true, initialWindowSize, minimumWindowSize, maximumInitialWindowSize, canResize);

    /// <summary>
    /// The window a new dialog belongs to: the active window, else the desktop's main window.
    /// </summary>
    protected virtual Window? FindOwner()
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            return null;
        }

        return desktop.Windows.FirstOrDefault(window => window.IsActive) ?? desktop.MainWindow;
    }

    private (IDisposable, Task) Open(object content, bool isModal, DialogSize? initialSize, DialogSize? minimumSize,
        DialogSize? maximumInitialSize, bool canResize)
    {
        ArgumentNullException.ThrowIfNull(content);
        var closed = new TaskCompletionSource();
        // A window that offers maximise must be resizable too: Avalonia never maximises one that is not.
        var canMaximise = content is GenericWindowDialogViewModel { CanMaximise: true };
        var window = new CustomWindow
        {
            DataContext = content,
            Content = content,
            CanResize = canResize || canMaximise,
            CanMinimize = false,
            CanMaximize = canMaximise,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Padding = new Thickness(0, 34, 0, 0),
        };
        window.Bind(Window.TitleProperty, new Binding("Title") { FallbackValue = string.Empty });

        if (minimumSize is { } minimum)
        {
            window.MinWidth = minimum.Width;
            window.MinHeight = minimum.Height;
        }

        if (initialSize is { } initial)
        {
            window.Width = initial.Width;
            window.Height = initial.Height;
        }
        else
        {
            window.SizeToContent = SizeToContent.WidthAndHeight;
            window.Opened += (_, _) => ApplyRecommendedSize(window);
        }

        if (maximumInitialSize is { } maximum)
        {
            window.Opened += (_, _) =>
            {
                window.Width = Math.Min(window.Bounds.Width, maximum.Width);
                window.Height = Math.Min(window.Bounds.Height, maximum.Height);
            };
        }

        window.Closed += (_, _) => closed.TrySetResult();

        var owner = FindOwner();
        if (isModal && owner is not null)
        {
            _ = window.ShowDialog(owner);
        }
        else if (owner is not null)
        {
            window.Show(owner);
        }
        else
        {
            window.Show();
        }

        return (new WindowCloser(window), closed.Task);
    }

    private static void ApplyRecommendedSize(Window window)
    {
        var view = window.GetVisualDescendants().OfType<Control>().FirstOrDefault(control =>
            !double.IsNaN(DialogSizeBehavior.GetRecommendedWidth(control)) ||
            !double.IsNaN(DialogSizeBehavior.GetRecommendedHeight(control)));
        if (view is null)
        {
            return;
        }

        var width = DialogSizeBehavior.GetRecommendedWidth(view);
        var height = DialogSizeBehavior.GetRecommendedHeight(view);
        window.SizeToContent = SizeToContent.Manual;
        if (!double.IsNaN(width))
        {
            window.Width = width;
        }

        if (!double.IsNaN(height))
        {
            window.Height = height + window.Padding.Top;
        }
    }

    private sealed class WindowCloser(Window window) : IDisposable
    {
        public void Dispose() => Dispatcher.UIThread.Post(window.Close);
    }
}
