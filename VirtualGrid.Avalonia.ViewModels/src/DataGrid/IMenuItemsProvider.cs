/*
 * Lets an object supply a set of menu entries built from a given grid context.
 */
using System.Collections.Generic;
using VirtualGrid.Avalonia.ViewModels.Common;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid
{
    public interface IMenuItemsProvider
    {
        IEnumerable<IMenuItemViewModel> BuildMenuItems(GridContext gridContext);
    }
}
