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

    public static readonly StyledProperty<AdornerFlyoutPlacement> PlacementProperty =
        AvaloniaProperty.Register<AdornerFlyout, AdornerFlyoutPlacement>(nameof(Placement));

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
            popup.Bind(Popup.PlacementProperty, flyout.GetObservable(PlacementProperty, ToPlacementMode));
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

    public AdornerFlyoutPlacement Placement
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

    private static PlacementMode ToPlacementMode(AdornerFlyoutPlacement placement) => placement switch
    {
        AdornerFlyoutPlacement.BottomLeft => PlacementMode.BottomEdgeAlignedLeft,
        AdornerFlyoutPlacement.BottomRight => PlacementMode.BottomEdgeAlignedRight,
        AdornerFlyoutPlacement.Top => PlacementMode.Top,
        AdornerFlyoutPlacement.TopLeft => PlacementMode.TopEdgeAlignedLeft,
        AdornerFlyoutPlacement.TopRight => PlacementMode.TopEdgeAlignedRight,
        AdornerFlyoutPlacement.Left => PlacementMode.Left,
        AdornerFlyoutPlacement.Right => PlacementMode.Right,
        _ => PlacementMode.Bottom,
    };
}

/// <summary>
/// Where an <see cref="AdornerFlyout"/> opens: on which side of its content, and which edges line
/// up.
/// </summary>
public enum AdornerFlyoutPlacement
{
    Bottom,
    BottomLeft,
    BottomRight,
    Top,
    TopLeft,
    TopRight,
    Left,
    Right,
}
