/*
 * Menu entry model with a header, a command, child items and display flags. Entries sort by header
 * through `CompareTo`, so a list of them can be ordered alphabetically. `Separator` is a single
 * shared instance marked by the header "-".
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Input;
using VirtualGrid.Avalonia.ViewModels.Common;
using System.Collections.Generic;

namespace MITEVEX.Core.ViewModels.ViewModels.Common;

public partial class MenuItemViewModel : ViewModelBase, IComparable, IMenuItemViewModel
{
    [ObservableProperty]
    public partial object? Header { get; set; }
    public ICommand? Command { get; set; }
    [ObservableProperty]
    public partial object? CommandParameter { get; set; }
    public bool HasCustomHead { get; set; }
    public static MenuItemViewModel Separator { get; } = new() { Header = "-" };
    public IList<IMenuItemViewModel>? MenuItems { get; set; }
    public string? IconResourceName { get; set; }
    public bool IsChecked { get; set; }
    public OptionType OptionType { get; set; }

    public int Compare(MenuItemViewModel? x, MenuItemViewModel? y)
    {
        // Two string headers compare by ordinal, which is case-sensitive; for example, "Zoom"
        // sorts before "apple" because uppercase letters have lower code points.
        if (x?.Header is string xString && y?.Header is string yString)
            return string.Compare(xString, yString, StringComparison.Ordinal);
        
        // Two non-null headers of different types, or that are not comparable, compare by their
        // text ordinally. The rest use the default comparer, where a null header sorts first.
        if (x?.Header is { } xHeader && y?.Header is { } yHeader
            && (xHeader.GetType() != yHeader.GetType() || xHeader is not IComparable))
            return string.Compare(xHeader.ToString(), yHeader.ToString(), StringComparison.Ordinal);

        // This covers null headers and same-type comparable headers, such as two integers.
        return Comparer<object?>.Default.Compare(x?.Header, y?.Header);
    }

    public int CompareTo(object? obj)
    {
        if (obj is MenuItemViewModel other)
            return Compare(this, other);

        // Any object that is not a menu item, null included, makes this entry sort before it.
        return -1;
    }
}
