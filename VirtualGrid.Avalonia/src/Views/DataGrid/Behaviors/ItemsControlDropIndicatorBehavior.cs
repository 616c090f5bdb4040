using System;
using System.Collections;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactions.DragAndDrop;
using Avalonia.Xaml.Interactivity;

namespace VirtualGrid.Avalonia.Views.DataGrid.Behaviors;

/// <summary>
/// Представляет поведение для отображения индикатора вставки при перетаскивании элементов в <see cref="ItemsControl"/>.
/// </summary>
public class ItemsControlDropIndicatorBehavior : StyledElementBehavior<ItemsControl>
{
    /// <summary>
    /// The adorner and its layer stay null until a layer is found. Every method that uses them must
    /// tolerate null.
    /// </summary>
    private DropIndicatorAdorner? _adorner;
    private AdornerLayer? _adornerLayer;

    /// <summary>
    /// Определяет <see cref="Orientation"/> свойство.
    /// </summary>
    public static readonly StyledProperty<Orientation> OrientationProperty =
        AvaloniaProperty.Register<ItemsControlDropIndicatorBehavior, Orientation>(nameof(Orientation));

    /// <summary>
    /// Определяет <see cref="AcceptDataFormat"/> свойство.
    /// </summary>
    public static readonly StyledProperty<string?> AcceptDataFormatProperty =
        AvaloniaProperty.Register<ItemsControlDropIndicatorBehavior, string?>(nameof(AcceptDataFormat), "Context");

    /// <summary>
    /// Определяет <see cref="IndicatorThickness"/> свойство.
    /// </summary>
    public static readonly StyledProperty<double> IndicatorThicknessProperty =
        AvaloniaProperty.Register<ItemsControlDropIndicatorBehavior, double>(nameof(IndicatorThickness), 2d);

    /// <summary>
    /// Определяет <see cref="Layer"/> свойство.
    /// </summary>
    public static readonly StyledProperty<AdornerLayer?> LayerProperty =
        AvaloniaProperty.Register<ItemsControlDropIndicatorBehavior, AdornerLayer?>(nameof(Layer));

    /// <summary>
    /// Определяет <see cref="IsEnabled"/> свойство.
    /// </summary>
    public static readonly StyledProperty<bool> IsEnabledProperty =
        AvaloniaProperty.Register<ItemsControlDropIndicatorBehavior, bool>(
            nameof(IsEnabled),
            defaultValue: true);

    /// <summary>
    /// Получает или задает <see cref="Orientation"/> элементов и направление индикатора.
    /// </summary>
    public Orientation Orientation
    {
        get => GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    /// <summary>
    /// Получает или задает формат данных перетаскивания, на который реагирует поведение.
    /// </summary>
    public string? AcceptDataFormat
    {
        get => GetValue(AcceptDataFormatProperty);
        set => SetValue(AcceptDataFormatProperty, value);
    }

    /// <summary>
    /// Получает или задает толщину линии индикатора.
    /// </summary>
    public double IndicatorThickness
    {
        get => GetValue(IndicatorThicknessProperty);
        set => SetValue(IndicatorThicknessProperty, value);
    }

    /// <summary>
    /// Получает или задает слой адорнера, в котором отображается индикатор.
    /// </summary>
    public AdornerLayer? Layer
    {
        get => GetValue(LayerProperty);
        set => SetValue(LayerProperty, value);
    }

    /// <summary>
    /// Получает или задает значение, указывающее, обрабатывает ли поведение события перетаскивания.
    /// </summary>
    public bool IsEnabled
    {
        get => GetValue(IsEnabledProperty);
        set => SetValue(IsEnabledProperty, value);
    }

    /// <summary>
    /// Вызывается при добавлении поведения в визуальное дерево и подключает обработчики событий перетаскивания.
    /// </summary>
    protected override void OnAttachedToVisualTree()
    {
        /* Подключает обработчики событий перетаскивания и создает адорнер индикатора. */
        base.OnAttachedToVisualTree();

        // The drag service is one shared instance, so these handlers fire for drags anywhere in
        // the app. OnDragMoved filters them by format, visibility and bounds.
        ManagedDragDropService.Instance.DragMoved += OnDragMoved;
        ManagedDragDropService.Instance.DragEnded += OnDragEnded;
        EnsureAdorner();
    }

    /// <summary>
    /// Вызывается при удалении поведения из визуального дерева и отключает обработчики событий перетаскивания.
    /// </summary>
    protected override void OnDetachedFromVisualTree()
    {
        /* Отключает обработчики событий перетаскивания и очищает адорнер индикатора. */
        base.OnDetachedFromVisualTree();

        // Unsubscribing is required because the shared service would otherwise keep this behavior
        // alive after detach.
        ManagedDragDropService.Instance.DragMoved -= OnDragMoved;
        ManagedDragDropService.Instance.DragEnded -= OnDragEnded;
        ClearAdorner();
    }

    private void OnDragMoved()
    {
        /* Проверяет текущую операцию перетаскивания и обновляет линию индикатора при перемещении курсора. */
        var itemsControl = AssociatedObject;
        var dragDropService = ManagedDragDropService.Instance;
        // A move reported while no drag is active is ignored and leaves the indicator as it is.
        if (itemsControl == null || !dragDropService.IsDragging)
        {
            return;
        }

        if (!IsEnabled)
        {
            HideIndicator();
            return;
        }

        // The match is ordinal and case-sensitive. A null AcceptDataFormat matches only a null
        // drag format.
        if (!string.Equals(dragDropService.DataFormat, AcceptDataFormat, StringComparison.Ordinal))
        {
            HideIndicator();
            return;
        }

        if (!itemsControl.IsEffectivelyVisible)
        {
            HideIndicator();
            return;
        }

        // This is retried on every move because the adorner layer may not have existed when the
        // behavior attached.
        EnsureAdorner();
        if (_adorner == null)
        {
            return;
        }

        // The service reports screen coordinates. Converting them to the control's space lets the
        // bounds check use a rect anchored at 0,0.
        var position = itemsControl.PointToClient(dragDropService.ScreenPosition);
        var itemsControlBounds = new Rect(itemsControl.Bounds.Size);
        if (!itemsControlBounds.Contains(position))
        {
            HideIndicator();
            return;
        }

        UpdateIndicator(itemsControl, position);
    }

    private void OnDragEnded()
    {
        /* Скрывает линию индикатора после завершения перетаскивания. */
        HideIndicator();
    }

    private void UpdateIndicator(
        ItemsControl itemsControl,
        Point position)
    {
        /* Показывает линию индикатора по границе элемента, рядом с которым можно выполнить вставку. */
        var itemCount = GetItemCount(itemsControl);
        // With no items there is no container to anchor the line to, so nothing is shown.
        if (itemCount == 0)
        {
            HideIndicator();
            return;
        }

        var index = CalculateIndex(
            position,
            itemsControl,
            Orientation == Orientation.Horizontal);

        // The index runs from 0 to itemCount, where itemCount means after the last item. With 3
        // items, an index of 3 is drawn at the trailing edge of container 2.
        index = Math.Clamp(index, 0, itemCount);
        var containerIndex = index == itemCount
            ? itemCount - 1
            : index;

        // A virtualized item with no realized container gives null, and the line is hidden rather
        // than placed at a guessed position.
        var targetContainer = itemsControl.ItemContainerGenerator.ContainerFromIndex(containerIndex);
        if (targetContainer == null)
        {
            HideIndicator();
            return;
        }

        var targetControl = ResolveTargetControl(targetContainer);
        if (targetControl == null)
        {
            HideIndicator();
            return;
        }

        if (_adornerLayer == null)
        {
            HideIndicator();
            return;
        }

        // If there is no common visual root, the position falls back to 0,0.
        var containerPosition = targetControl.TranslatePoint(
            new Point(0, 0),
            itemsControl) ?? default;

        // Inserting before an item draws at its leading edge, and inserting at the end draws at
        // the last item's trailing edge. For example, a last item at Y=40 with height 20 gives 60.
        var offset = Orientation == Orientation.Horizontal
            ? index == itemCount
                ? containerPosition.X + targetControl.Bounds.Width
                : containerPosition.X
            : index == itemCount
                ? containerPosition.Y + targetControl.Bounds.Height
                : containerPosition.Y;

        _adorner.Orientation = Orientation;
        _adorner.Offset = offset;
        _adorner.StrokeThickness = IndicatorThickness;
        _adorner.IsVisible = true;
        _adorner.InvalidateVisual();
    }

    private void HideIndicator()
    {
        /* Скрывает адорнер индикатора без удаления дочернего элемента из адорнер-слоя. */
        if (_adorner != null)
        {
            _adorner.IsVisible = false;
        }
    }

    private void EnsureAdorner()
    {
        /* Получает слой адорнера и создает или обновляет визуальный элемент индикатора. */
        var brush = TryGetBrush("swColumnDragIndicator") ?? Brushes.LimeGreen;

        // The brush is reapplied on every call, so a theme change shows on the next move.
        // LimeGreen is used when the resource is missing.
        _adorner?.Stroke = brush;

        if (_adorner != null || AssociatedObject == null)
        {
            return;
        }

        // An explicit Layer takes precedence over the layer found in the visual tree.
        _adornerLayer = Layer ?? AdornerLayer.GetAdornerLayer(AssociatedObject);
        if (_adornerLayer == null)
        {
            return;
        }

        // The adorner is not hit-test visible, so it never captures the pointer during the drag.
        // It starts hidden until the first valid position.
        _adorner = new DropIndicatorAdorner
        {
            IsHitTestVisible = false,
            Orientation = Orientation,
            StrokeThickness = IndicatorThickness,
            Stroke = brush,
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };

        if (AdornerLayer.GetAdorner(AssociatedObject) != _adorner)
        {
            // A control holds one adorner, so this replaces any other adorner set on the items
            // control.
            AdornerLayer.SetAdorner(AssociatedObject, _adorner);
        }
    }

    private void ClearAdorner()
    {
        /* Удаляет адорнер индикатора из слоя и очищает ссылки на элементы отображения. */
        if (AssociatedObject != null)
        {
            AdornerLayer.SetAdorner(AssociatedObject, null);
        }

        // Clearing the references makes EnsureAdorner build a new adorner after reattach.
        _adorner = null;
        _adornerLayer = null;
    }

    private static Control? ResolveTargetControl(Control container)
    {
        /* Возвращает содержимое контейнера для графического позиционирования индикатора. */
        if (container is ContentPresenter contentPresenter &&
            contentPresenter.Child != null)
        {
            // The offset is measured on the presenter's child when there is one. Otherwise the
            // first visual child is used, or the container itself.
            return contentPresenter.Child;
        }

        return container
            .GetVisualChildren()
            .OfType<Control>()
            .FirstOrDefault() ?? container;
    }

    private static int CalculateIndex(
        Point position,
        ItemsControl itemsControl,
        bool isHorizontal)
    {
        /* Определяет логическую точку вставки в зависимости от относительной позиции курсора внутри элемента. */
        var itemCount = GetItemCount(itemsControl);
        var index = 0;

        // The loop stops at the first item whose midpoint lies beyond the pointer, and runs to
        // itemCount when the pointer is past every midpoint. Unrealized containers are skipped.
        // With items 20 high at Y 0, 20 and 40, a pointer at Y=25 gives index 1.
        for (index = 0; index < itemCount; index++)
        {
            var container = itemsControl.ItemContainerGenerator.ContainerFromIndex(index);
            if (container == null)
            {
                continue;
            }

            var containerPosition = container.TranslatePoint(new Point(0, 0), itemsControl) ?? default;
            var point = position - containerPosition;
            if (isHorizontal)
            {
                if (point.X < container.Bounds.Width / 2)
                {
                    break;
                }
            }
            else if (point.Y < container.Bounds.Height / 2)
            {
                break;
            }
        }

        return index;
    }

    /// <summary>
    /// An IList gives its Count without enumeration, other sequences are enumerated, and null Items
    /// counts as 0.
    /// </summary>
    private static int GetItemCount(ItemsControl itemsControl)
    {
        /* Возвращает текущее количество элементов в коллекции Items. */
        if (itemsControl.Items is IList list)
        {
            return list.Count;
        }

        return itemsControl
            .Items?
            .Cast<object?>()
            .Count() ?? 0;
    }

    /// <summary>
    /// Пытается получить кисть из ресурсов приложения для текущего варианта темы.
    /// </summary>
    public static IBrush? TryGetBrush(
        string resourceName)
    {
        // The lookup uses the actual theme variant so that theme dictionaries resolve. A resource
        // that exists but is not a brush counts as missing.
        if (Application.Current?.Resources is {} resources)
        {
            var themeVariant = Application.Current.ActualThemeVariant;
            if (resources.TryGetResource(
                    resourceName,
                    themeVariant,
                    out var resource))
            {
                if (resource is IBrush brush)
                {
                    return brush;
                }
            }
        }

        return null;
    }
}
