using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using System.Reactive.Linq;
using DockSide = Avalonia.Controls.Dock;

namespace MITEVEX.Core.Views.Controls;

/// <summary>
/// A button with an icon beside its content. The icon is docked on the <see cref="IconDock"/>
/// side, <see cref="IconToTextSpacing"/> away from the content; a button without content shows
/// the icon alone.
/// </summary>
public class IconButton : Button
{
    public static readonly StyledProperty<Geometry?> IconProperty =
        AvaloniaProperty.Register<IconButton, Geometry?>(nameof(Icon));

    public static readonly StyledProperty<DockSide> IconDockProperty =
        AvaloniaProperty.Register<IconButton, DockSide>(nameof(IconDock), DockSide.Left);

    public static readonly StyledProperty<double> IconToTextSpacingProperty =
        AvaloniaProperty.Register<IconButton, double>(nameof(IconToTextSpacing), 4);

    public static readonly StyledProperty<double> IconWidthProperty =
        AvaloniaProperty.Register<IconButton, double>(nameof(IconWidth), 16);

    public static readonly StyledProperty<double> IconHeightProperty =
        AvaloniaProperty.Register<IconButton, double>(nameof(IconHeight), 16);

    static IconButton()
    {
        TemplateProperty.OverrideDefaultValue<IconButton>(new FuncControlTemplate<IconButton>(BuildTemplate));
        BackgroundProperty.OverrideDefaultValue<IconButton>(Brushes.Transparent);
        PaddingProperty.OverrideDefaultValue<IconButton>(new Thickness(4));
    }

    protected override Type StyleKeyOverride => typeof(IconButton);

    public Geometry? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public DockSide IconDock
    {
        get => GetValue(IconDockProperty);
        set => SetValue(IconDockProperty, value);
    }

    public double IconToTextSpacing
    {
        get => GetValue(IconToTextSpacingProperty);
        set => SetValue(IconToTextSpacingProperty, value);
    }

    public double IconWidth
    {
        get => GetValue(IconWidthProperty);
        set => SetValue(IconWidthProperty, value);
    }

    public double IconHeight
    {
        get => GetValue(IconHeightProperty);
        set => SetValue(IconHeightProperty, value);
    }

    private static Control BuildTemplate(IconButton button, INameScope scope)
    {
        var icon = new PathIcon { Name = "PART_Icon", VerticalAlignment = VerticalAlignment.Center };
        icon.Bind(PathIcon.DataProperty, button.GetObservable(IconProperty));
        icon.Bind(WidthProperty, button.GetObservable(IconWidthProperty));
        icon.Bind(HeightProperty, button.GetObservable(IconHeightProperty));
        icon.Bind(IsVisibleProperty, button.GetObservable(IconProperty).Select(geometry => geometry is not null));
        icon.Bind(DockPanel.DockProperty, button.GetObservable(IconDockProperty));

        var content = new ContentPresenter { Name = "PART_Content" };
        content.Bind(ContentPresenter.ContentProperty, button.GetObservable(ContentProperty));
        content.Bind(ContentPresenter.ContentTemplateProperty, button.GetObservable(ContentTemplateProperty));
        content.Bind(HorizontalAlignmentProperty, button.GetObservable(HorizontalContentAlignmentProperty));
        content.Bind(VerticalAlignmentProperty, button.GetObservable(VerticalContentAlignmentProperty));
        content.Bind(IsVisibleProperty, button.GetObservable(ContentProperty).Select(value => value is not null and not ""));

        var panel = new DockPanel { Children = { icon, content } };
        panel.Bind(DockPanel.HorizontalSpacingProperty, button.GetObservable(IconToTextSpacingProperty));
        panel.Bind(DockPanel.VerticalSpacingProperty, button.GetObservable(IconToTextSpacingProperty));

        var presenter = new ContentPresenter { Name = "PART_ContentPresenter", Content = panel };
        presenter.Bind(ContentPresenter.BackgroundProperty, button.GetObservable(BackgroundProperty));
        presenter.Bind(ContentPresenter.BorderBrushProperty, button.GetObservable(BorderBrushProperty));
        presenter.Bind(ContentPresenter.BorderThicknessProperty, button.GetObservable(BorderThicknessProperty));
        presenter.Bind(ContentPresenter.CornerRadiusProperty, button.GetObservable(CornerRadiusProperty));
        presenter.Bind(ContentPresenter.PaddingProperty, button.GetObservable(PaddingProperty));
        presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, button.GetObservable(HorizontalContentAlignmentProperty));
        presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, button.GetObservable(VerticalContentAlignmentProperty));
        presenter.RegisterInNameScope(scope);
        return presenter;
    }
}
