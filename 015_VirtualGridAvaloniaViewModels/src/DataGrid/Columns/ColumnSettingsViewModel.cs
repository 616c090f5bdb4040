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
    /// Does nothing until the column is attached to a grid.
    /// </summary>
    [RelayCommand]
    private void HideColumn() => Header?.DataGrid?.RemoveVisibleColumn(Header);

    protected virtual IEnumerable<IMenuItemViewModel> BuildMenuItems() => [];

    public virtual void Attach(ColumnHeaderViewModel column) => Header = column;

    public void Detach() => Header = null;

    public IEnumerable<IMenuItemViewModel> BuildMenuItems(GridContext gridContext) => BuildMenuItems();

    /// <summary>
    /// Every property change on the settings, saved or not, raises a configuration change on the
    /// grid. Nothing is raised while the settings are detached or the column has no grid.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        if (Header?.DataGrid is IRaiseConfigurationChanged crc)
            crc.RaiseConfigurationChanged();
    }
}
