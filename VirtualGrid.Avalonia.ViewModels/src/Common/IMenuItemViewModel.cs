/*
 * Describes one entry in a menu tree: its header, command and parameter, icon, checked state and
 * option type, with nested entries forming submenus.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace VirtualGrid.Avalonia.ViewModels.Common
{
    public interface IMenuItemViewModel
    {
        object Header { get; set; }
        object CommandParameter { get; set; }
        ICommand Command { get; set; }
        bool HasCustomHead { get; set; }
        IList<IMenuItemViewModel> MenuItems { get; set; }
        string IconResourceName { get; set; }
        bool IsChecked { get; set; }
        OptionType OptionType { get; set; }
    }
}
