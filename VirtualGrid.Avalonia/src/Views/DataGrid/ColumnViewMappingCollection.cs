using Avalonia.Collections;

namespace VirtualGrid.Avalonia.Views.DataGrid;

/// <summary>
/// XAML friendly list of <see cref="ColumnViewRegistration"/> instances.
/// </summary>
public class ColumnViewMappingCollection : AvaloniaList<ColumnViewRegistration>
{
}
