/*
 * Declares empty nested marker classes, each deriving from ColumnPresentationKey, so a column's
 * presentation kind is chosen by type alone. None of them adds members, so code that tells these
 * kinds apart can only do so by the class itself, for instance through a type check.
 */
using System.Linq.Expressions;

namespace VirtualGrid.Avalonia.TreeDataGridSupport.Columns;

/// <summary>
/// A collection of the available inbuilt column types for the TreeGrid
/// </summary>
public static class InbuiltColumnTypes
{
    public class TextColumn : VirtualGrid.Common.ColumnPresentationKey { }
     
    public class DateTimeColumn : VirtualGrid.Common.ColumnPresentationKey { }
    
    public class BoolColumn : VirtualGrid.Common.ColumnPresentationKey { }

    public class ContextMenuColumn : VirtualGrid.Common.ColumnPresentationKey { }
    
    public class DecimalColumn : VirtualGrid.Common.ColumnPresentationKey { }
    
    public class PercentageColumn : VirtualGrid.Common.ColumnPresentationKey { }
    
    public class ProgressColumn : VirtualGrid.Common.ColumnPresentationKey { }
    
    public class AutoColumn : VirtualGrid.Common.ColumnPresentationKey { }
}
