/*
 * Replaces the control's template with a frame built in code: a 36-pixel title bar on top, holding
 * the bound title and three caption buttons, above a presenter bound to the control's content. The
 * caption buttons and the header look up the Window at the top of the control's tree only when
 * they are used, so they do nothing while the chrome is not inside a Window. Dragging the header
 * moves the window, and double-clicking it toggles maximize through WindowChrome. The background
 * and border brushes are bound to theme resources, so they follow theme changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TEMImage.Shared.UI.Windowing;

namespace TEMImage.Shared.UI.Components.CustomWindowChrome;

/// <summary>
/// The frame of a window drawn without system decorations: a title bar that moves the window,
/// with minimize, maximize and close buttons, above the window's content.
/// </summary>
public class CustomWindowChrome : ContentControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<CustomWindowChrome, string?>(nameof(Title));

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public CustomWindowChrome()
    {
        // The template is created per instance, and BuildFrame runs on the chrome that the
        // template is applied to.
        Template = new Avalonia.Controls.Templates.FuncControlTemplate<CustomWindowChrome>((chrome, _) => chrome.BuildFrame());
    }

    private Control BuildFrame()
    {
        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0), FontWeight = FontWeight.SemiBold };
        // This is a binding rather than a copy, so later changes to Title reach the text block.
        title[!TextBlock.TextProperty] = this[!TitleProperty];

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, [DockPanel.DockProperty] = Avalonia.Controls.Dock.Right };
        buttons.Children.Add(CaptionButton("—", WindowChrome.Minimize));
        buttons.Children.Add(CaptionButton("□", WindowChrome.ToggleMaximize));
        buttons.Children.Add(CaptionButton("✕", WindowChrome.Close));

        // Children are added as buttons then title; the buttons dock right and the title, as the
        // last child, fills the rest. The transparent background makes empty parts of the bar
        // hit-testable, so presses there still reach OnHeaderPointerPressed.
        var header = new DockPanel { Height = 36, Background = Brushes.Transparent, Children = { buttons, title } };
        header.PointerPressed += OnHeaderPointerPressed;

        // Each forwarded binding keeps the presenter in step with the chrome's Content,
        // ContentTemplate and alignment properties.
        var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
        presenter[!ContentPresenter.ContentProperty] = this[!ContentProperty];
        presenter[!ContentPresenter.ContentTemplateProperty] = this[!ContentTemplateProperty];
        presenter[!ContentPresenter.HorizontalContentAlignmentProperty] = this[!HorizontalContentAlignmentProperty];
        presenter[!ContentPresenter.VerticalContentAlignmentProperty] = this[!VerticalContentAlignmentProperty];

        var frame = new Border
        {
            BorderThickness = new Thickness(1),
            Child = new DockPanel { Children = { header, presenter } },
        };
        // With the header docked on top, the presenter, as the last child of the inner DockPanel,
        // fills the remaining space.
        DockPanel.SetDock(header, Avalonia.Controls.Dock.Top);
        frame[!Border.BackgroundProperty] = this.GetResourceObservable("Brush.Material.background").ToBinding();
        frame[!Border.BorderBrushProperty] = this.GetResourceObservable("Brush.Material.outlineVariant").ToBinding();
        return frame;
    }

    private Button CaptionButton(string glyph, System.Action<Window> action)
    {
        var button = new Button { Content = glyph, Width = 40, Background = Brushes.Transparent, HorizontalContentAlignment = HorizontalAlignment.Center };
        // The window is found at click time, so a chrome that is moved to another window acts on
        // that window.
        button.Click += (_, _) =>
        {
            if (TopLevel.GetTopLevel(this) is Window window)
            {
                action(window);
            }
        };
        return button;
    }

    private void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses made with any button other than the left one, or made outside a Window, are
        // ignored.
        if (TopLevel.GetTopLevel(this) is not Window window || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // A press with ClickCount 2 toggles maximize instead of starting a move drag.
        if (e.ClickCount == 2)
        {
            WindowChrome.ToggleMaximize(window);
        }
        else
        {
            window.BeginMoveDrag(e);
        }
    }
}
