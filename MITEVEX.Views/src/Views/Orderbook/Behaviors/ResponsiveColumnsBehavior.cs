using System;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using Avalonia;
using Avalonia.Controls;
using VirtualGrid.Avalonia.Behaviors;

namespace MITEVEX.Views.Views.Orderbook.Behaviors;

/// <summary>
/// Gives the order book the class "medium" (the total column is dropped) or "small" (the
/// quantity column too) when a side gets too narrow for all its columns. In the dual layout each
/// side has half the width.
/// </summary>
public class ResponsiveColumnsBehavior : LegacyAttachedToVisualTreeBehavior<Control>
{
    public const double SmallSideWidth = 160;
    public const double MediumSideWidth = 240;

    protected override void OnAttachedToVisualTree(CompositeDisposable disposable)
    {
        if (AssociatedObject is not { } control)
            return;

        control.GetObservable(Visual.BoundsProperty)
            .Subscribe(bounds =>
            {
                var sideWidth = control.Classes.Contains("isDual") ? bounds.Width / 2 : bounds.Width;
                control.Classes.Set("small", sideWidth < SmallSideWidth);
                control.Classes.Set("medium", sideWidth >= SmallSideWidth && sideWidth < MediumSideWidth);
            })
            .DisposeWith(disposable);
    }
}
