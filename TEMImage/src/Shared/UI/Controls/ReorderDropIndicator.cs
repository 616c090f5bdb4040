/*
 * Draws a thin insertion line above or below a list item while reordering, using one shared Border
 * placed in that item's adorner layer. Show attaches the line to the container's layer, moving it
 * when the container sits in a different layer. Clear takes the line out again. The static fields
 * hold the single line and the layer it currently belongs to, so at most one indicator is visible
 * at a time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace TEMImage.Shared.UI.Controls;

/// <summary>
/// 用临时 adorner 绘制插入线。
/// 内部维护一个 Border，不需要调用方管理 UI 元素。
/// </summary>
public static class ReorderDropIndicator
{
    // ── 共享实例 ──────────────────────────────────────────────

    private static Border? _line;
    /// <summary>
    /// Non-null only while _line is a child of this layer. Clear resets it, so the next Show adds
    /// the line again.
    /// </summary>
    private static AdornerLayer? _layer;

    /// <summary>
    /// 在 itemContainer 上方或下方显示插入线。
    /// </summary>
    public static void Show(Control itemContainer, bool insertAbove)
    {
        if (itemContainer == null)
        {
            Clear();
            return;
        }

        AdornerLayer? layer = AdornerLayer.GetAdornerLayer(itemContainer);
        if (layer == null)
        {
            Clear();
            return;
        }

        if (_line == null)
            _line = CreateLine();

        // 切换到新的 visual tree 时先清理旧的
        if (_layer != layer)
        {
            // Detaches the line from its old layer before adding it to the new one, since a
            // control can have only one visual parent.
            Clear();
            _layer = layer;
            _layer.Children.Add(_line);
        }

        AdornerLayer.SetAdornedElement(_line, itemContainer);
        _line.VerticalAlignment = insertAbove
            ? VerticalAlignment.Top
            : VerticalAlignment.Bottom;
    }

    /// <summary>
    /// 隐藏插入线并清理状态。
    /// </summary>
    public static void Clear()
    {
        if (_line != null && _layer != null)
            _layer.Children.Remove(_line);

        _layer = null;
    }

    private static Border CreateLine()
    {
        // The -1 vertical margin centres the 2-pixel line on the item's edge. Disabling hit
        // testing keeps the line from catching drag pointer events.
        Border element = new()
        {
            Height = 2,
            Margin = new Thickness(0, -1, 0, -1),
            CornerRadius = new CornerRadius(1),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsHitTestVisible = false
        };

        // A dynamic resource binding lets the line's colour follow theme resource changes.
        element.Bind(Border.BackgroundProperty,
            new DynamicResourceExtension("Brush.Material.primary"));

        return element;
    }
}
