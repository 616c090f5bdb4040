/*
 * Groups the built-in column types. Most derive from KeyedColumnType with an InbuiltColumnTypes
 * marker, so their Key is that marker type and their columns are CustomColumns. ExpanderColumn
 * wraps another column type, and AutoColumn overrides CreateColumn to build an AutoColumn from its
 * GridType and CustomColumnKey properties.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Presentation;
using Avalonia.Controls.Primitives;
using VirtualGrid.Avalonia.TreeDataGridSupport.Cells;
using VirtualGrid.Avalonia.TreeDataGridSupport.Views.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.Views.DataGrid.Cells;

namespace VirtualGrid.Avalonia.TreeDataGridSupport.Columns;

public static class InbuiltColumnPresentations
{
    public class TextColumn : KeyedColumnType<InbuiltColumnTypes.TextColumn>
    {
    }

    public class DateTimeColumn : KeyedColumnType<InbuiltColumnTypes.DateTimeColumn>
    {
    }

    public class BoolColumn : KeyedColumnType<InbuiltColumnTypes.BoolColumn>
    {
    }

    public class ContextMenuColumn : KeyedColumnType<InbuiltColumnTypes.ContextMenuColumn>
    {
    }

    public class DecimalColumn : KeyedColumnType<InbuiltColumnTypes.DecimalColumn>
    {
    }

    public class PercentageColumn : KeyedColumnType<InbuiltColumnTypes.PercentageColumn>
    {
    }

    public class ProgressColumn : KeyedColumnType<InbuiltColumnTypes.ProgressColumn>
    {
    }

    /// <summary>
    /// Keyed by its own runtime type through the base Key, and it builds CustomColumns, because it
    /// does not override CreateColumn.
    /// </summary>
    public class ExpanderColumn : CustomColumnType<ExpanderColumn>
    {
        public ExpanderColumn(ICustomColumnType inner)
        {
            Inner = inner;
        }

        public ICustomColumnType Inner { get; }
    }

    public class AutoColumn : KeyedColumnType<InbuiltColumnTypes.AutoColumn>
    {
        /// <summary>
        /// The override uses TValue? on an unconstrained type parameter, which is why the default
        /// constraint is required.
        /// </summary>
        public override ICellColumn<TModel> CreateColumn<TModel, TValue>(
            object header,
            Func<TModel, TValue?> valueSelector,
            string? propertyName,
            GridLength? gridLength = null,
            CellColumnOptions? options = null)
            where TValue : default =>

            CreateColumnImpl(
                header,
                valueSelector,
                propertyName!,
                gridLength,
                options,
                GridType,
                CustomColumnKey);

        /// <summary>
        /// Null grid type and key are forwarded as is, and AutoColumn falls back to typeof(TModel)
        /// and to the property name or "Value".
        /// </summary>
        private static ICellColumn<TModel> CreateColumnImpl<TModel, TValue>(
            object header,
            Func<TModel, TValue?> valueSelector,
            string propertyName,
            GridLength? gridLength = null,
            CellColumnOptions? options = null,
            Type? gridType = null,
            string? customColumnKey = null)
            where TModel : class =>

            new AutoColumn<TModel, TValue?>(
                header,
                valueSelector,
                propertyName,
                width: gridLength ?? GridLength.Auto,
                options!,
                gridType!,
                customColumnKey!);

        /// <summary>
        /// Read each time CreateColumn runs, so a change affects only columns created afterwards.
        /// </summary>
        public Type? GridType { get; set; }

        public string? CustomColumnKey { get; set; }
    }
}
