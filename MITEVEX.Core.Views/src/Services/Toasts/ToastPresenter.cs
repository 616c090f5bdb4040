using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MITEVEX.Core.ViewModels.Services.Toasts;

namespace MITEVEX.Core.Views.Services.Toasts;

/// <summary>
/// Shows toasts as cards stacked in a small borderless window that stays on top, in the screen
/// corner or edge that <see cref="ToastOptions.Placement"/> names. A card shows the toast's kind,
/// its message or content (through the application's data templates) and a close button; clicking
/// the card, hovering it (which pauses the timeouts) and closing it are reported to the service.
/// Under the cards a line counts the toasts still waiting, with "Dismiss all" and settings.
/// </summary>
public sealed class ToastPresenter : IToastPresenter
{
    private readonly ToastOptions _options;
    private readonly Dictionary<Guid, Border> _cards = new();
    private Window? _window;
    private StackPanel? _stack;
    private DockPanel? _footer;
    private TextBlock? _queueText;

    public ToastPresenter(ToastOptions options)
    {
        _options = options;
    }

    public event EventHandler<bool>? PointerPauseChanged;
    public event EventHandler<Guid>? ToastDismissed;
    public event EventHandler<Guid>? ToastClicked;
    public event EventHandler? DismissAllRequested;
    public event EventHandler<Guid>? DismissRequested;
    public event EventHandler? SettingsRequested;

    /// <summary>
    /// The toast window, once the first toast has been shown.
    /// </summary>
    public Window? Window => _window;

    public void Add(ToastNotification notification)
    {
        EnsureWindow();
        var card = BuildCard(notification, false);
        _cards[notification.Id] = card;
        if (IsTopPlacement)
        {
            _stack!.Children.Insert(0, card);
        }
        else
        {
            _stack!.Children.Add(card);
        }

        if (!_window!.IsVisible)
        {
            _window.Show();
        }

        Reposition();
    }

    public void Update(ToastNotification notification, bool animateGlow)
    {
        if (_cards.TryGetValue(notification.Id, out var old) && _stack is not null)
        {
            var card = BuildCard(notification, animateGlow);
            _stack.Children[_stack.Children.IndexOf(old)] = card;
            _cards[notification.Id] = card;
        }
    }

    public void UpdateQueueStatus(int visibleCount, int totalCount)
    {
        if (_queueText is null || _footer is null)
        {
            return;
        }

        var waiting = totalCount - visibleCount;
        _queueText.Text = waiting > 0 ? $"+{waiting} more" : string.Empty;
        _footer.IsVisible = visibleCount > 1 || waiting > 0;
    }

    public void Dismiss(Guid id, bool preserveSlot)
    {
        if (_cards.Remove(id, out var card))
        {
            _stack?.Children.Remove(card);
        }

        // The service finishes its bookkeeping on ToastDismissed, which may show the next toast,
        // so it is raised after this call returns, as after a closing animation.
        Dispatcher.UIThread.Post(() =>
        {
            ToastDismissed?.Invoke(this, id);
            HideWhenEmpty();
        });
    }

    public void DismissAll()
    {
        _cards.Clear();
        _stack?.Children.Clear();
        HideWhenEmpty();
    }

    public void ResetPlacement()
    {
        _options.ResetSavedPlacement();
        Reposition();
    }

    private bool IsTopPlacement => _options.Placement is ToastPlacement.TopCenter or ToastPlacement.TopRight;

    private void EnsureWindow()
    {
        if (_window is not null)
        {
            return;
        }

        _stack = new StackPanel { Spacing = _options.StackSpacing };
        _queueText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Opacity = 0.8 };
        var dismissAll = new Button { Content = "Dismiss all", Padding = new Thickness(8, 2) };
        dismissAll.Click += (_, _) => DismissAllRequested?.Invoke(this, EventArgs.Empty);
        var settings = new Button { Content = "⚙", Padding = new Thickness(8, 2) };
        settings.Click += (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty);
        DockPanel.SetDock(settings, Avalonia.Controls.Dock.Right);
        DockPanel.SetDock(dismissAll, Avalonia.Controls.Dock.Right);
        _footer = new DockPanel { IsVisible = false, Margin = new Thickness(0, _options.StackSpacing, 0, 0), Children = { settings, dismissAll, _queueText } };
        var layout = new DockPanel();
        DockPanel.SetDock(_footer, IsTopPlacement ? Avalonia.Controls.Dock.Bottom : Avalonia.Controls.Dock.Top);
        layout.Children.Add(_footer);
        layout.Children.Add(_stack);

        _window = new Window
        {
            Title = "Notifications",
            SystemDecorations = SystemDecorations.None,
            Topmost = true,
            ShowActivated = false,
            ShowInTaskbar = false,
            CanResize = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            Background = Brushes.Transparent,
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
            Content = layout,
        };
        _window.SizeChanged += (_, _) => Reposition();
    }

    private Border BuildCard(ToastNotification notification, bool glow)
    {
        var request = notification.Request;
        var accent = SeverityBrush(request.Severity);
        var close = new Button { Content = "✕", Padding = new Thickness(6, 0), Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Top };
        close.Click += (_, e) =>
        {
            e.Handled = true;
            DismissRequested?.Invoke(this, notification.Id);
        };
        DockPanel.SetDock(close, Avalonia.Controls.Dock.Right);
        var title = new TextBlock { Text = request.Title, FontWeight = FontWeight.SemiBold, Foreground = accent };
        DockPanel.SetDock(title, Avalonia.Controls.Dock.Top);
        var body = new DockPanel { Children = { close, title } };
        if (request.ActionText is { } actionText)
        {
            var action = new TextBlock { Text = actionText, Foreground = accent, Margin = new Thickness(0, 4, 0, 0), Cursor = new Cursor(StandardCursorType.Hand) };
            DockPanel.SetDock(action, Avalonia.Controls.Dock.Bottom);
            body.Children.Add(action);
        }

        body.Children.Add(new ContentControl
        {
            Content = request.Content ?? new TextBlock { Text = request.Message, TextWrapping = TextWrapping.Wrap },
            Margin = new Thickness(0, 4, 0, 0),
        });

        var card = new Border
        {
            Width = _options.ToastWidth,
            MinHeight = _options.ToastMinHeight,
            Padding = new Thickness(12, 8),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(4, 1, 1, 1),
            BorderBrush = accent,
            Background = new SolidColorBrush(Color.FromRgb(0x24, 0x26, 0x2b)),
            BoxShadow = glow || _options.DebugGlowEnabled ? BoxShadows.Parse($"0 0 12 2 {((ISolidColorBrush)accent).Color}") : default,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = body,
            Tag = notification.Id,
        };
        card.PointerEntered += (_, _) => PointerPauseChanged?.Invoke(this, true);
        card.PointerExited += (_, _) => PointerPauseChanged?.Invoke(this, false);
        card.PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton == MouseButton.Left)
            {
                ToastClicked?.Invoke(this, notification.Id);
            }
        };
        return card;
    }

    private static IBrush SeverityBrush(ToastSeverity? severity) => severity switch
    {
        ToastSeverity.Success => Brushes.MediumSeaGreen,
        ToastSeverity.Warning => Brushes.Orange,
        ToastSeverity.Error => Brushes.IndianRed,
        ToastSeverity.Barney => Brushes.MediumPurple,
        _ => Brushes.DodgerBlue,
    };

    private void HideWhenEmpty()
    {
        if (_window is { IsVisible: true } && _cards.Count == 0)
        {
            _window.Hide();
        }
    }

    private void Reposition()
    {
        if (_window?.Screens.Primary is not { } screen)
        {
            return;
        }

        var scale = screen.Scaling;
        var area = screen.WorkingArea;
        var margin = _options.ScreenMargin;
        var width = (int)(_window.Bounds.Width * scale);
        var height = (int)(_window.Bounds.Height * scale);
        var x = _options.Placement is ToastPlacement.TopCenter or ToastPlacement.BottomCenter
            ? area.X + (area.Width - width) / 2
            : area.Right - width - (int)(margin.Right * scale);
        var y = IsTopPlacement
            ? area.Y + (int)(margin.Top * scale)
            : area.Bottom - height - (int)(margin.Bottom * scale);
        _window.Position = new PixelPoint(x, y);
    }
}
