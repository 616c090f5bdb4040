/*
 * Backs a dialog where the user picks which data-grid columns are shown and in what order, and
 * returns the visible columns as an array on OK. Columns sit in two lists, VisibleColumns and
 * HiddenColumns, and each list has its own selection list. Selecting in one list clears the other,
 * and SelectedColumns points at whichever selection is active. Transfer and drag-and-drop move
 * columns between the lists but never empty the visible list or hide a column whose CanBeHidden is
 * false, while the up/down commands reorder only the visible list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;

namespace MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;

public partial class ChooseColumnsDialogViewModel :
    Dialogs.DialogViewModelBase<ColumnHeaderViewModel[]>, IDragDropTarget {
    public ChooseColumnsDialogViewModel(
        IReadOnlyCollection<ColumnHeaderViewModel> allColumns,
        IEnumerable<ColumnHeaderViewModel> visibleColumns) {
        // Initialize collections
        VisibleColumns.AddRange([.. visibleColumns.Where(column => column.CanBeShown)]);
        // Columns with CanBeShown false end up in neither list.
        HiddenColumns.AddRange([.. allColumns.Where(column => column.CanBeShown && !VisibleColumns.Contains(column))]);

        // Counts whichever selection list SelectedColumns currently refers to, re-subscribing when
        // the property is reassigned and reporting 0 while it is null; Publish().RefCount() shares
        // one subscription between the SelectedColumn updater and the transfer command's
        // can-execute.
        IObservable<int> selectedColumnCount = Observable.Switch(
            this.WhenAnyValue(x => x.SelectedColumns!)
            .Select(collection => (collection != null ? collection.ObserveCount() : null) ?? Observable.Return(0)))
            .Publish().RefCount();

        selectedColumnCount
            .Do(_ => SelectedColumn = SelectedColumns?.FirstOrDefault()).Subscribe();

        SelectedHiddenColumns
                .ObserveCount()
                .Select(x => x > 0)
                .BindTo(this, x => x.CanAdd);

        // Keeps the two selections exclusive: a non-empty selection clears the other one and
        // becomes active, and the Where filter ignores the resulting drop to 0, so the two
        // handlers don't set each other off in a loop.
        SelectedVisibleColumns.ObserveCount()
                  .Where(x => x > 0)
                  .Do(_ => {
                      SelectedHiddenColumns.Clear();
                      SelectedColumns = SelectedVisibleColumns;
                  }).Subscribe();

        SelectedHiddenColumns.ObserveCount()
                 .Where(x => x > 0)
                 .Do(_ => {
                     SelectedVisibleColumns.Clear();
                     SelectedColumns = SelectedHiddenColumns;
                 }).Subscribe();

        TransferCommand = ReactiveCommand.Create(() => {
            if (SelectedColumns != null) {
                // Copied first because the selection lists are cleared below.
                var list = SelectedColumns.ToList();
                var isVisibleTransfer = SelectedColumns == SelectedVisibleColumns;
                var sourceCollection = isVisibleTransfer ? VisibleColumns : HiddenColumns;
                var destinationCollection = isVisibleTransfer ? HiddenColumns : VisibleColumns;
                if (isVisibleTransfer) {
                    list = list.Where(item => item.CanBeHidden).ToList();
                }
                // Keeps the last visible column back rather than hiding them all: with 3 visible
                // columns all selected and hideable, list has 3 items, so the last stays and only
                // 2 move.
                if (isVisibleTransfer && list.Count >= VisibleColumns.Count) {
                    var lastItem = VisibleColumns.LastOrDefault();
                    if (lastItem != null) {
                        list.Remove(lastItem);
                    }
                }
                if (list.Count == 0) {
                    return;
                }
                // DynamicData range helpers; moved columns are appended to the end of the
                // destination.
                sourceCollection.Remove(list);
                destinationCollection.Add(list);
                // The moved columns become the selection in their new list, and the count handlers
                // above then make that list the active selection.
                SelectedVisibleColumns.Clear();
                SelectedHiddenColumns.Clear();
                if (isVisibleTransfer) {
                    SelectedHiddenColumns.AddRange(list);
                } else {
                    SelectedVisibleColumns.AddRange(list);
                }
            }
        }, selectedColumnCount.Select(x => x > 0));

        OrderUpCommand = ReactiveCommand.Create(() => MoveItems(true));

        OrderDownCommand = ReactiveCommand.Create(() => MoveItems(false));

        // OK hands back the visible columns in their current order; Cancel calls Close with no
        // argument.
        OkCommand = ReactiveCommand.Create(() => Close([.. VisibleColumns]));

        CancelCommand = ReactiveCommand.Create(() => Close());
    }

    public ICommand TransferCommand { get; }
    public ICommand OrderUpCommand { get; }
    public ICommand OrderDownCommand { get; }
    public ICommand OkCommand { get; }
    public ICommand CancelCommand { get; }

    [ObservableProperty]
    public partial ColumnHeaderViewModel? SelectedColumn { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<ColumnHeaderViewModel>? SelectedColumns { get; set; }

    [ObservableProperty]
    public partial bool CanAdd { get; set; }

    public ObservableCollection<ColumnHeaderViewModel> VisibleColumns { get; } = [];

    public ObservableCollection<ColumnHeaderViewModel> HiddenColumns { get; } = [];

    public ObservableCollection<ColumnHeaderViewModel> SelectedVisibleColumns { get; } = [];

    public ObservableCollection<ColumnHeaderViewModel> SelectedHiddenColumns { get; } = [];

    // Move Up/Down
    private void MoveItems(bool isUp) {
        if (!SelectedVisibleColumns.Any()) {
            return;
        }

        var selectedItems = SelectedVisibleColumns.ToList();
        // Up handles indices ascending and down descending, so each item moves into the slot its
        // neighbour just left; selected indices 2 and 3 moving up become 1 and 2 and stay
        // adjacent.
        var sortedSelectedItems = selectedItems.Select(item => VisibleColumns.IndexOf(item)).OrderBy(index => isUp ? index : -index).ToList();

        foreach (var index in sortedSelectedItems) {
            int newIndex = isUp ? (index - 1) : (index + 1);
            if (newIndex >= 0 && newIndex < VisibleColumns.Count) {
                VisibleColumns.Move(index, newIndex);
            }
        }

        // Ensure the selected items remain selected after the move
        SelectedVisibleColumns.Clear();
        // Re-adding raises the count change that makes the visible list the active selection
        // again.
        SelectedVisibleColumns.AddRange(selectedItems);
    }

    // IDragDropTarget implementation
    bool IDragDropTarget.CanDrop(string? dropGroup, object item) {
        if (item is ColumnHeaderViewModel column) {
            // "Available" is the hidden list's drop group: a drop there is refused when it would
            // remove the only visible column or when the column can't be hidden, even if it
            // already sits in the hidden list.
            if (dropGroup == "Available" && VisibleColumns.Contains(column) && VisibleColumns.Count <= 1) {
                return false;
            }
            if (dropGroup == "Available" && !column.CanBeHidden) {
                return false;
            }
            return VisibleColumns.Contains(column) || HiddenColumns.Contains(column);
        }
        return false;
    }

    bool IDragDropTarget.DoDrop(string? dropGroup, object item, int index) {
        if (item is ColumnHeaderViewModel column) {
            if (dropGroup == "Available" && VisibleColumns.Contains(column) && VisibleColumns.Count <= 1) {
                return false;
            }
            if (dropGroup == "Available" && !column.CanBeHidden) {
                return false;
            }
            // Any group other than "Visible" targets the hidden list.
            var sourceDataGrid = dropGroup == "Visible" ? HiddenColumns : VisibleColumns;
            var targetObservableCollection = dropGroup == "Visible" ? VisibleColumns : HiddenColumns;
            if (!targetObservableCollection.Contains(column)) {
                sourceDataGrid.Remove(column);
                // An out-of-range index, such as one past the end, appends instead.
                if (index >= 0 && index < targetObservableCollection.Count) {
                    targetObservableCollection.Insert(index, column);
                } else {
                    targetObservableCollection.Add(column);
                }
                return true;
            } else if (index >= 0 && index < targetObservableCollection.Count) {
                var oldIndex = targetObservableCollection.IndexOf(column);
                targetObservableCollection.Move(oldIndex, index);
                return true;
            }
        }
        return false;
    }
}
