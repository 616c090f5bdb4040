using System;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using VirtualGrid.Avalonia.Behaviors;

namespace MITEVEX.Views.Views.Orderbook.Behaviors;

/// <summary>
/// Tells the view model how many order book rows of ItemSize fit in the list's height, so only
/// that many levels are published.
/// </summary>
public class DisplayDepthBehavior : LegacyAttachedToVisualTreeBehavior<Control>
{
    public static readonly StyledProperty<double> ItemSizeProperty =
        AvaloniaProperty.Register<DisplayDepthBehavior, double>(nameof(ItemSize));

    public static readonly StyledProperty<int> PotentialDisplayDepthProperty =
        AvaloniaProperty.Register<DisplayDepthBehavior, int>(nameof(PotentialDisplayDepth), defaultBindingMode: BindingMode.OneWayToSource);

    public double ItemSize
    {
        get => GetValue(ItemSizeProperty);
        set => SetValue(ItemSizeProperty, value);
    }

    public int PotentialDisplayDepth
    {
        get => GetValue(PotentialDisplayDepthProperty);
        set => SetValue(PotentialDisplayDepthProperty, value);
    }

    protected override void OnAttachedToVisualTree(CompositeDisposable disposable)
    {
        if (AssociatedObject is null)
            return;

        AssociatedObject.GetObservable(Visual.BoundsProperty)
            .Subscribe(bounds => PotentialDisplayDepth = Depth(bounds.Height, ItemSize))
            .DisposeWith(disposable);
    }

    /// <summary>
    /// Whole rows that fit; none when the row size is unknown.
    /// </summary>
    internal static int Depth(double height, double itemSize) =>
        itemSize > 0 && height > 0 ? (int)Math.Floor(height / itemSize) : 0;
}
