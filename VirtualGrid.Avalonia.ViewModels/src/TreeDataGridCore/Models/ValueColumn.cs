/*
 * ValueColumn reads a cell value through a required getter delegate and keeps an optional setter,
 * property name, id, options and a width that raises PropertyChanged when it changes.
 * HierarchicalExpanderColumn forwards its header, width, presentation key and PropertyChanged
 * subscriptions to an inner column. Both Accept methods call the Visit overload that matches their
 * own type, so a visitor gets TValue statically.
 */
using System.ComponentModel;

namespace TreeDataGridCore.Models;

/// <summary>
/// A column that reads one value from each row through a delegate.
/// </summary>
public class ValueColumn<TModel, TValue> : IColumn<TModel>
{
    private GridLength _width;

    public ValueColumn(
        object? header,
        Func<TModel, TValue> getter,
        string? propertyName,
        Action<TModel, TValue>? setter,
        GridLength? width,
        ColumnOptions<TModel>? options,
        string? id)
    {
        Header = header;
        // The getter is required; the setter may be null.
        Getter = getter ?? throw new ArgumentNullException(nameof(getter));
        PropertyName = propertyName;
        Setter = setter;
        // When no width is given, the column starts at GridLength.Auto, which is Value 1 with the
        // Auto unit.
        _width = width ?? GridLength.Auto;
        // A fresh ColumnOptions has a MinWidth of 0 pixels and leaves the other options null.
        Options = options ?? new ColumnOptions<TModel>();
        Id = id;
    }

    public static ValueColumn<TModel, TValue> FromDelegate(
        object? header,
        Func<TModel, TValue> getter,
        string? propertyName = null,
        Action<TModel, TValue>? setter = null,
        GridLength? width = null,
        ColumnOptions<TModel>? options = null,
        string? id = null) =>
        new(header, getter, propertyName, setter, width, options, id);

    public object? Header { get; }

    public Func<TModel, TValue> Getter { get; }

    public Action<TModel, TValue>? Setter { get; }

    public string? PropertyName { get; }

    public string? Id { get; }

    public ColumnOptions<TModel> Options { get; }

    public string? PresentationKey { get; set; }

    /// <summary>
    /// Raises PropertyChanged only when the width really changes.
    /// </summary>
    public GridLength Width
    {
        get => _width;
        set
        {
            // Record-struct equality compares both Value and GridUnitType. Setting (100, Pixel)
            // again raises nothing, while (100, Star) raises an event.
            if (_width == value)
                return;
            _width = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Width)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Overload resolution picks Visit&lt;TValue&gt; with this column's TValue.
    /// </summary>
    public TResult Accept<TResult>(IColumnVisitor<TModel, TResult> visitor) => visitor.Visit(this);
}

/// <summary>
/// Wraps the column that shows the expander of a hierarchical source.
/// </summary>
public class HierarchicalExpanderColumn<TModel>(IColumn<TModel> inner) : IColumn<TModel>
{
    public IColumn<TModel> Inner { get; } = inner ?? throw new ArgumentNullException(nameof(inner));

    public object? Header => Inner.Header;

    public GridLength Width
    {
        get => Inner.Width;
        set => Inner.Width = value;
    }

    public string? PresentationKey => Inner.PresentationKey;

    /// <summary>
    /// Handlers are attached to the inner column, so the sender they see is whatever the inner
    /// column passes; a ValueColumn passes itself, not this wrapper.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged
    {
        add => Inner.PropertyChanged += value;
        remove => Inner.PropertyChanged -= value;
    }

    /// <summary>
    /// This picks the wrapper's Visit overload, so the visitor has to reach Inner itself.
    /// </summary>
    public TResult Accept<TResult>(IColumnVisitor<TModel, TResult> visitor) => visitor.Visit(this);
}
