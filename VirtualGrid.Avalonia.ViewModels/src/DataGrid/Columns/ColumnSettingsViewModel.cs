/*
 * Base for a column's persisted settings: subclasses write and read string key/value pairs, and
 * TryGetValue parses those strings back into typed values. The object keeps a Header
 * back-reference set by Attach, through which the hide command and change notifications reach the
 * grid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using VirtualGrid.Avalonia.ViewModels.Common;

using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;

public abstract partial class ColumnSettingsViewModel : ViewModelBase, IMenuItemsProvider
{
    public ColumnHeaderViewModel? Header { get; set; }

    public abstract void SaveSettings(IDictionary<string, string> settings);

    public abstract void LoadSettings(IReadOnlyDictionary<string, string> settings);

    /// <summary>
    /// Reads a value that SaveSettings wrote: enums by name, numbers in the invariant culture,
    /// widths as GridLength text. A missing key or text that does not parse gives false.
    /// </summary>
    protected bool TryGetValue<T>(string key, IReadOnlyDictionary<string, string> settings, out T value)
    {
        value = default!;
        if (settings is null || !settings.TryGetValue(key, out var text))
            return false;

        // Nullable targets parse as their underlying type, so T = int? with text "42" parses as
        // the int 42, and unboxing it as int? succeeds. A type not in this list leaves parsed
        // null, so TryGetValue returns false.
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        object? parsed = null;
        if (type.IsEnum)
            parsed = Enum.TryParse(type, text, out var e) ? e : null;
        else if (type == typeof(bool))
            parsed = bool.TryParse(text, out var b) ? b : null;
        else if (type == typeof(int))
            parsed = int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var i) ? i : null;
        else if (type == typeof(double))
            parsed = double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
        else if (type == typeof(VirtualGrid.Common.GridLength))
            parsed = VirtualGrid.Common.GridLength.TryParse(text, out var g) ? g : null;
        else if (type == typeof(string))
            parsed = text;

        if (parsed is null)
            return false;

        value = (T)parsed;
        return true;
    }

    [RelayCommand]
    private void HideColumn() => Header?.DataGrid?.RemoveVisibleColumn(Header);

    protected virtual IEnumerable<IMenuItemViewModel> BuildMenuItems() => [];

    public virtual void Attach(ColumnHeaderViewModel column) => Header = column;

    public void Detach() => Header = null;

    /// <summary>
    /// The grid context is ignored; menu items come from the parameterless overload that subclasses
    /// override.
    /// </summary>
    public IEnumerable<IMenuItemViewModel> BuildMenuItems(GridContext gridContext) => BuildMenuItems();

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        // Every property change on a settings object tells the attached grid its configuration
        // changed; when detached, or when the grid does not implement the interface, only the
        // normal notification is raised.
        if (Header?.DataGrid is IRaiseConfigurationChanged crc)
            crc.RaiseConfigurationChanged();
    }
}
