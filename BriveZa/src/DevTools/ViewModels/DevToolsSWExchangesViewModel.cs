/*
 * Lets a developer pick one of the loaded exchanges and a view, then shows that exchange's account
 * instruments or subscriptions as a flat text grid whose columns come from reflection over the
 * item type's properties. Changing the exchange or the view rebuilds the grid. The same cell
 * strings are also handed to a selection coordinator, which handles select-all, column and cell
 * selection, the context cell and clipboard copy. The exchange list is fetched only when the load
 * command runs, and both that list and each new grid source are assigned on the main thread
 * scheduler.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using BriveZa.DevTools.Selection;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.ViewModels.ViewModels.DevTools;
using TreeDataGridCore;
using TreeDataGridCore.Models;
using CellIndex = Avalonia.Controls.CellIndex;

namespace BriveZa.DevTools.ViewModels;

[DevToolName("SW Exchanges")]
public partial class DevToolsSWExchangesViewModel(ISubWay subWay) : DevToolViewModelBase(new DialogSize(1024, 768)),
    ISelectableTreeDataGridHost
{
    public override bool ShowAsDialog => false;
    public override bool CanMaximize => true;

    /// <summary>
    /// Owns selection, context cell and clipboard copy behavior.
    /// Keep this separate from row loading/grid construction code.
    /// </summary>
    private readonly TreeDataGridSelectionCoordinator _selectionCoordinator = new();

    [ObservableProperty]
    public partial ITreeDataGridSource? GridSource { get; set; }

    [ObservableProperty]
    public partial List<ISWExchange> LoadedExchanges { get; set; } = new();
    [ObservableProperty]
    public partial List<DevToolsSWExchangesViews> ViewOptions { get; set; } = Enum.GetValues(typeof(DevToolsSWExchangesViews)).Cast<DevToolsSWExchangesViews>().ToList();

    [ObservableProperty]
    public partial List<DevToolsGridSelectionMode> SelectionModes { get; set; } =
        Enum.GetValues(typeof(DevToolsGridSelectionMode)).Cast<DevToolsGridSelectionMode>().ToList();

    [ObservableProperty]
    public partial ISWExchange? SelectedExchange { get; set; }

    [ObservableProperty]
    public partial DevToolsSWExchangesViews? SelectedViewOption { get; set; }

    [ObservableProperty]
    public partial DevToolsGridSelectionMode SelectedSelectionMode { get; set; }

    [ObservableProperty]
    public partial bool HasContextCell { get; set; }

    /// <summary>
    /// With no exchange, no view, or the None view, the grid is cleared and the coordinator is
    /// reset, and HasContextCell is then re-read so it matches the reset state.
    /// </summary>
    private void UpdateTable()
    {
        if (SelectedExchange is null
            || SelectedViewOption is null
            || SelectedViewOption == DevToolsSWExchangesViews.None)
        {
            GridSource = null;
            _selectionCoordinator.Reset();
            HasContextCell = _selectionCoordinator.HasContextCell;
            return;
        }

        // Any view value other than these two throws, so a new enum member needs its own case
        // here.
        ITreeDataGridSource source = SelectedViewOption switch
        {
            DevToolsSWExchangesViews.AccountInstruments => CreateGridSource(SelectedExchange.GetAccountInstruments()),
            DevToolsSWExchangesViews.SWExchangeSubscriptions => CreateGridSource(SelectedExchange.GetSWSubscriptions()),
            _ => throw new ArgumentOutOfRangeException()
        };

        // The source, and the coordinator's table inside CreateGridSource, are built on the
        // calling thread; only the GridSource assignment is marshalled to the main thread, so the
        // coordinator's table is set before the grid shows it.
        Scheduler.Schedule(RxApp.MainThreadScheduler, () => { GridSource = source; });
    }

    [RelayCommand]
    private void UpdateLoadedAccounts()
    {
        List<ISWExchange> loadedSWActors = subWay.GetLoadedSWExchanges();

        // The exchanges are fetched on the calling thread, and only the property assignment is
        // scheduled on the main thread.
        Scheduler.Schedule(RxApp.MainThreadScheduler, () => { LoadedExchanges = loadedSWActors; });
    }

    [RelayCommand]
    private void SetSelectionMode(DevToolsGridSelectionMode selectionMode)
    {
        SelectedSelectionMode = selectionMode;
    }

    [RelayCommand]
    public void SelectAll()
    {
        _selectionCoordinator.SelectAll(GridSource, SelectedSelectionMode);
    }

    [RelayCommand]
    public Task CopySelectionToClipboard()
    {
        return _selectionCoordinator.CopySelectionToClipboard(GridSource, SelectedSelectionMode, GetService<IClipboard>());
    }

    [RelayCommand]
    public Task CopyCellValue()
    {
        return _selectionCoordinator.CopyCellValue(GetService<IClipboard>());
    }

    private void SetContextCell(CellIndex? cellIndex)
    {
        _selectionCoordinator.SetContextCell(cellIndex);
        HasContextCell = _selectionCoordinator.HasContextCell;
    }

    /// <summary>
    /// The coordinator resolves these indices against the current GridSource; HasContextCell is
    /// copied from it after each change because the view binds to this property.
    /// </summary>
    public void SetContextCell(int columnIndex, int rowIndex)
    {
        _selectionCoordinator.SetContextCell(GridSource, columnIndex, rowIndex);
        HasContextCell = _selectionCoordinator.HasContextCell;
    }

    public void ClearContextCell()
    {
        SetContextCell(null);
    }

    public void SelectColumn(int columnIndex)
    {
        _selectionCoordinator.SelectColumn(GridSource, columnIndex);
    }

    public void SelectCell(int columnIndex, int rowIndex)
    {
        _selectionCoordinator.SelectCell(GridSource, columnIndex, rowIndex);
    }

    /// <summary>
    /// Each accessor becomes one text column, and every cell string is also computed once here for
    /// the coordinator. That snapshot holds a header list and one list of strings per row, in the
    /// same column order as the grid.
    /// </summary>
    private FlatTreeDataGridSource<T> CreateGridSource<T>(List<T> collection) where T : class
    {
        var source = new FlatTreeDataGridSource<T>(collection);
        var columns = GetColumns<T>();

        foreach (var column in columns)
        {
            source.Columns.Add(new TextColumn<T, string>(column.Header, item => column.GetValue(item)));
        }

        _selectionCoordinator.SetTable(
            columns.Select(x => x.Header).ToList(),
            collection.Select(item => columns.Select(column => column.GetValue(item)).ToList()).ToList());

        HasContextCell = _selectionCoordinator.HasContextCell;
        // A new source would otherwise not follow the selection mode already chosen in the picker.
        _selectionCoordinator.ApplySelectionModeToGridSource(source, SelectedSelectionMode);

        return source;
    }

    /// <summary>
    /// A string item gets a single "Value" column, because reflection would otherwise give only its
    /// Length property. Indexers are dropped because reading them needs index arguments.
    /// </summary>
    private static IReadOnlyList<GridColumnAccessor<T>> GetColumns<T>() where T : class
    {
        if (typeof(T) == typeof(string))
        {
            return
            [
                new GridColumnAccessor<T>("Value", item => item?.ToString() ?? "NULL")
            ];
        }

        return typeof(T)
            .GetProperties()
            .Where(prop => prop.GetIndexParameters().Length == 0)
            .Select(prop => new GridColumnAccessor<T>(
                Header: prop.Name,
                GetValue: item => GetValue(prop.GetValue(item))))
            .ToList();
    }

    private static string GetValue(object? value)
    {
        // Strings are handled before the IEnumerable check because a string is a sequence of
        // chars, so "abc" would otherwise become "a|b|c".
        if (value is string stringValue)
        {
            return stringValue;
        }

        if (value is Enum enumValue)
        {
            return enumValue.ToString();
        }

        if (value is IEnumerable enumerable)
        {
            var list = enumerable.Cast<object?>().ToList();
            var count = list.Count;

            // Collections of up to three items are joined with '|' (a list holding 1 and 2 gives
            // "1|2", and null items become empty). Larger ones are summarized, so a five-item
            // List<int> gives "5 Int32".
            if (count > 3)
            {
                // The element type comes from the first IEnumerable<> interface found; a
                // non-generic collection yields an empty name, giving for example "5 ".
                var elementType = GetEnumerableElementType(enumerable)?.Name ?? "";
                return $"{count} {elementType}";
            }

            return string.Join('|', list);
        }

        // Any other value uses ToString, and null shows as "NULL".
        return value?.ToString() ?? "NULL";
    }

    private static Type? GetEnumerableElementType(IEnumerable enumerable)
    {
        return enumerable.GetType()
            .GetInterfaces()
            .Where(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            .Select(t => t.GetGenericArguments()[0])
            .FirstOrDefault();
    }

    /// <summary>
    /// Pairs a column header with the string projection that both the grid column and the
    /// coordinator's table use.
    /// </summary>
    private sealed record GridColumnAccessor<T>(
        string Header,
        Func<T, string> GetValue) where T : class;

    partial void OnSelectedExchangeChanged(ISWExchange? value)
    {
        UpdateTable();
    }

    partial void OnSelectedViewOptionChanged(DevToolsSWExchangesViews? value)
    {
        UpdateTable();
    }

    partial void OnSelectedSelectionModeChanged(DevToolsGridSelectionMode value)
    {
        // A mode change is applied to the existing grid without rebuilding it, and GridSource may
        // be null at this point.
        _selectionCoordinator.ApplySelectionModeToGridSource(GridSource, SelectedSelectionMode);
    }
}
