/*
 * Pairs a display label and a sort direction with the grid column to sort by.
 */
using System.ComponentModel;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.DataGrid;

public record SortBy<T>(string DisplayText, ListSortDirection Direction, DisplayColumn<T, Guid> Column) where T:class;
