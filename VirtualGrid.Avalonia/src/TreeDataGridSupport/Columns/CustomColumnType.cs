/*
 * Defines column types that build grid columns and expose a Key type. CustomColumnType passes
 * itself as the column type to a new CustomColumn, uses its TCellKey as that column's first type
 * argument, and defaults the width to Auto.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Presentation;
using VirtualGrid.Avalonia.TreeDataGridSupport.Cells;
using GridLength = Avalonia.Controls.GridLength;

namespace VirtualGrid.Avalonia.TreeDataGridSupport.Columns;

public interface ICustomColumnType
{
    ICellColumn<TModel> CreateColumn<TModel, TValue>(
        object header,
        Func<TModel, TValue?> valueSelector,
        string? propertyName,
        GridLength? gridLength = null,
        CellColumnOptions? options = null)
        where TModel : class;

    /// <summary>
    /// CustomColumnType declares its own public Key, which implements this member in place of the
    /// default.
    /// </summary>
    public Type Key => GetType();
}

public abstract class CustomColumnType<TCellKey> : ICustomColumnType
{
    public virtual Type Key => GetType();

    /// <summary>
    /// The null-forgiving operators let nulls through: CustomColumn replaces null options with new
    /// CellColumnOptions and stores a null property name as is.
    /// </summary>
    protected ICellColumn<TModel> CreateColumnImpl<TModel, TValue>(
        object header,
        Func<TModel, TValue?> valueSelector,
        string? propertyName,
        GridLength? gridLength,
        CellColumnOptions? options)
        where TModel : class =>

        new CustomColumn<TCellKey, TModel, TValue>(
            this,
            header,
            valueSelector,
            propertyName!,
            width: gridLength ?? GridLength.Auto,
            options!);

    /// <summary>
    /// Virtual so a derived type can build another column type, as the built-in auto column type
    /// does.
    /// </summary>
    public virtual ICellColumn<TModel> CreateColumn<TModel, TValue>(
        object header,
        Func<TModel, TValue?> valueSelector,
        string? propertyName,
        GridLength? gridLength = null,
        CellColumnOptions? options = null)
        where TModel : class =>
        CreateColumnImpl(
            header,
            valueSelector,
            propertyName,
            gridLength,
            options);
}
