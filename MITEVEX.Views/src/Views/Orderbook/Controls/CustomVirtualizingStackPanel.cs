using Avalonia;
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Orderbook.Controls;

/// <summary>
/// Items panel of an order book side that fills from the bottom: the first item (the best price)
/// sits at the bottom edge and later items stack upwards.
/// </summary>
public class CustomVirtualizingStackPanel : StackPanel
{
    protected override Size ArrangeOverride(Size finalSize)
    {
        var bottom = finalSize.Height;
        foreach (var child in Children)
        {
            if (!child.IsVisible)
                continue;

            var height = child.DesiredSize.Height;
            bottom -= height;
            child.Arrange(new Rect(0, bottom, finalSize.Width, height));
            bottom -= Spacing;
        }

        return finalSize;
    }
}
