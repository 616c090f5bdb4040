using CommunityToolkit.Mvvm.ComponentModel;
using VirtualGrid.Avalonia.Utils;
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace VirtualGrid.Avalonia.ViewModels.Common;

internal partial class MenuItemViewModelImpl : ViewModelBase, IComparable, IMenuItemViewModel
{
	[ObservableProperty] public partial object? Header { get; set; }

	[ObservableProperty] public partial object? CommandParameter { get; set; }

	public ICommand? Command { get; set; }
	public bool HasCustomHead { get; set; }

	public IList<IMenuItemViewModel>? MenuItems { get; set; }

	/// <summary>
	/// One shared instance, so changing it changes every menu that holds it.
	/// </summary>
	public static MenuItemViewModelImpl Separator { get; } = new() { Header = "-" };

	public string? IconResourceName { get; set; }

	public bool IsChecked { get; set; }

	public OptionType OptionType { get; set; }

	/// <summary>
	/// Two string headers compare ordinally, so case matters and culture does not. Two non-null
	/// headers of different types, or that are not comparable, compare by their text ordinally.
	/// The rest go to the default comparer, where null sorts first.
	/// </summary>
	public int Compare(MenuItemViewModelImpl? x, MenuItemViewModelImpl? y)
	{
		if (x?.Header is string xText && y?.Header is string yText)
		{
			return string.Compare(xText, yText, StringComparison.Ordinal);
		}

		if (x?.Header is { } xHeader && y?.Header is { } yHeader
			&& (xHeader.GetType() != yHeader.GetType() || xHeader is not IComparable))
		{
			return string.Compare(xHeader.ToString(), yHeader.ToString(), StringComparison.Ordinal);
		}

		return Comparer<object?>.Default.Compare(x?.Header, y?.Header);
	}

	public int CompareTo(object? obj)
	{
		if (obj is MenuItemViewModelImpl item)
		{
			return Compare(this, item);
		}

		// Anything that is not a menu item, null included, counts as greater, so this item sorts
		// before it.
		return -1;
	}
}
