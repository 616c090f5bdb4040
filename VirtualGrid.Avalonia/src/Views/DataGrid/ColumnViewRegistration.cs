using System;

using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Metadata;

using VirtualGrid.Avalonia.Views.DataGrid.Cells;
using VirtualGrid.Avalonia.Views.DataGrid.Columns;

namespace VirtualGrid.Avalonia.Views.DataGrid;

/// <summary>
/// Associates a ViewModel column type with one or more <see cref="IDataTemplate"/> instances so the grid can visualise it.
/// Any template that is <see langword="null"/> falls back to a view type and then to a library default.
/// </summary>
public class ColumnViewRegistration
{
    /// <summary>
    /// Gets or sets the ViewModel column type that should be rendered.
    /// </summary>
    public Type? ColumnType { get; set; }

    /// <summary>
    /// The type of the View to display for the Column header
    /// </summary>
    public Type? HeaderViewType { get; set; }

    /// <summary>
    /// The type of the View to display for the Column group header
    /// </summary>
    public Type? GroupViewType { get; set; }

    /// <summary>
    /// The type of the View to display for the Column cells
    /// </summary>
    public Type? CellViewType { get; set; }

    /// <summary>
    /// Gets or sets the template used to render the column header.
    /// May be <see langword="null"/> to use <see cref="HeaderViewType"/> or the library default.
    /// </summary>
    public IDataTemplate? HeaderTemplate { get; set; }

    /// <summary>
    /// Gets or sets the template used to render group header cells for the column.
    /// May be <see langword="null"/> to reuse <see cref="CellTemplate"/> or its fallbacks.
    /// </summary>
    public IDataTemplate? GroupTemplate { get; set; }

    /// <summary>
    /// Gets or sets the template used when rendering regular cells for the column.
    /// May be <see langword="null"/> to use <see cref="CellViewType"/> or the library default cell.
    /// </summary>
    public IDataTemplate? CellTemplate { get; set; }

    internal readonly record struct RegisteredView(Type ViewType, Func<Control> Factory);
    internal readonly record struct ColumnViewDefinition(Type ColumnType, RegisteredView Header, RegisteredView Group, RegisteredView Cell);

    internal ColumnViewDefinition ResolveDefinition()
    {
        if (ColumnType is null)
        {
            throw new InvalidOperationException("ColumnType must be provided for a ColumnViewRegistration.");
        }

        // Cell is resolved first because the group fallback reuses the resolved cell view type.
        var cell = ResolveView(CellTemplate, CellViewType, typeof(TextCellView),
            static () => new TextCellView());

        // Group precedence: its own template, then the cell template, then GroupViewType, then a
        // fresh instance of whatever view the cell resolved to.
        var group = ResolveView(GroupTemplate ?? CellTemplate, GroupViewType, cell.ViewType,
            () => Instantiate(cell.ViewType));

        var header = ResolveView(HeaderTemplate, HeaderViewType, typeof(ColumnHeaderView),
            static () => new ColumnHeaderView());

        return new(ColumnType, header, group, cell);
    }

    internal static Control Instantiate(Type viewType)
    {
        if (Activator.CreateInstance(viewType) is Control control)
        {
            return control;
        }

        // Reached when the created object is not a Control.
        throw new InvalidOperationException($"Unable to create an instance of {viewType.FullName}. The type must inherit from {nameof(Control)} and expose a public parameterless constructor.");
    }

    /// <summary>
    /// Precedence is template, then view type, then the fallback; a template wins even when a view
    /// type is also set.
    /// </summary>
    private static RegisteredView ResolveView(IDataTemplate? template, Type? viewType, Type fallbackType, Func<Control> fallbackFactory)
    {
        if (template is not null)
        {
            return CreateFromTemplate(template);
        }

        if (viewType is not null)
        {
            // The view type is not checked here, so a bad type only fails when the factory first
            // runs.
            return new(viewType, () => Instantiate(viewType));
        }

        return new(fallbackType, fallbackFactory);
    }

    private static RegisteredView CreateFromTemplate(IDataTemplate template)
    {
        // One throwaway build at resolve time learns the view type and makes a template that
        // returns null fail now rather than during rendering.
        var sample = template.Build(null);
        if (sample is null)
        {
            throw new InvalidOperationException("The supplied DataTemplate must produce a Control.");
        }

        var viewType = sample.GetType();
        // Each call builds anew so every cell gets its own control instead of sharing the sample.
        return new(viewType, () =>
        {
            var control = template.Build(null);
            if (control is null)
            {
                throw new InvalidOperationException("The supplied DataTemplate must produce a Control.");
            }

            return control;
        });
    }
}

/// <summary>
/// Variant of <see cref="ColumnViewRegistration"/> that annotates <see cref="CellTemplate"/> as the XAML content.
/// </summary>
public class ColumnViewTemplate : ColumnViewRegistration
{
    /// <summary>
    /// Gets or sets the template that renders data cells and acts as the XAML content for the registration.
    /// </summary>
    [Content]
    public new IDataTemplate? CellTemplate
    {
        // Forwards to the hidden base property so ResolveDefinition, which reads the base, sees
        // the XAML content.
        get => base.CellTemplate;
        set => base.CellTemplate = value;
    }
}
