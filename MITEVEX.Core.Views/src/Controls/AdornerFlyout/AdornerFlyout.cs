using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace MITEVEX.Core.Views.Controls.AdornerFlyout;

/// <summary>
/// Content with a flyout attached to it that opens while <see cref="IsFlyoutOpen"/>, placed by
/// <see cref="Placement"/> and the offsets. Clicking outside the flyout closes it.
/// </summary>
public class AdornerFlyout : ContentControl
{
    public static readonly StyledProperty<object?> FlyoutContentProperty =
        AvaloniaProperty.Register<AdornerFlyout, object?>(nameof(FlyoutContent));

    public static readonly StyledProperty<bool> IsFlyoutOpenProperty =
        AvaloniaProperty.Register<AdornerFlyout, bool>(nameof(IsFlyoutOpen), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<PlacementMode> PlacementProperty =
        Popup.PlacementProperty.AddOwner<AdornerFlyout>();

    public static readonly StyledProperty<double> HorizontalOffsetProperty =
        Popup.HorizontalOffsetProperty.AddOwner<AdornerFlyout>();

    public static readonly StyledProperty<double> VerticalOffsetProperty =
        Popup.VerticalOffsetProperty.AddOwner<AdornerFlyout>();

    static AdornerFlyout()
    {
        TemplateProperty.OverrideDefaultValue<AdornerFlyout>(new FuncControlTemplate<AdornerFlyout>((flyout, scope) =>
        {
            var content = new ContentPresenter { Name = "PART_ContentPresenter" };
            content[!ContentPresenter.ContentProperty] = flyout[!ContentProperty];
            content[!ContentPresenter.ContentTemplateProperty] = flyout[!ContentTemplateProperty];
            var popup = new Popup
            {
                Name = "PART_Popup",
                PlacementTarget = flyout,
                IsLightDismissEnabled = true,
                Child = new ContentPresenter { [!ContentPresenter.ContentProperty] = flyout[!FlyoutContentProperty] },
            };
            popup[!!Popup.IsOpenProperty] = flyout[!!IsFlyoutOpenProperty];
            popup[!Popup.PlacementProperty] = flyout[!PlacementProperty];
            popup[!Popup.HorizontalOffsetProperty] = flyout[!HorizontalOffsetProperty];
            popup[!Popup.VerticalOffsetProperty] = flyout[!VerticalOffsetProperty];
            popup.RegisterInNameScope(scope);
            return new Panel { Children = { content, popup } };
        }));
    }

    public object? FlyoutContent
    {
        get => GetValue(FlyoutContentProperty);
        set => SetValue(FlyoutContentProperty, value);
    }

    public bool IsFlyoutOpen
    {
        get => GetValue(IsFlyoutOpenProperty);
        set => SetValue(IsFlyoutOpenProperty, value);
    }

    public PlacementMode Placement
    {
        get => GetValue(PlacementProperty);
        set => SetValue(PlacementProperty, value);
    }

    public double HorizontalOffset
    {
        get => GetValue(HorizontalOffsetProperty);
        set => SetValue(HorizontalOffsetProperty, value);
    }

    public double VerticalOffset
    {
        get => GetValue(VerticalOffsetProperty);
        set => SetValue(VerticalOffsetProperty, value);
    }
}
