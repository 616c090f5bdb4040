/*
 * Makes a left press on a project row or tree node select that item and make it the view model's
 * active project, starts drag-and-drop reordering of project rows, and keeps the ProjectsList
 * selection matched to the view model's ActiveProjectId. The constructor adds a tunnel-phase press
 * handler, which runs before child controls see the press. The PropertyChanged subscription is
 * taken when the control is attached to the visual tree and removed when it is detached, using
 * whichever DataContext is set at that moment.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TEMImage.Features.Projects.Presentation.ViewModels;
using TEMImage.Shared.UI.Controls;

namespace TEMImage.Features.Projects.Presentation.Views;

public partial class ProjectExplorerProjectsTab : UserControl
{
    /// <summary>
    /// Key under which a dragged project item is stored; the drag-over and drop handlers accept
    /// only data carrying it.
    /// </summary>
    private const string ProjectDragFormat = "application/temimage-project";

    public ProjectExplorerProjectsTab()
    {
        InitializeComponent();
        // The ProjectsList case is checked first and returns early, so tree nodes are handled only
        // when the press is not inside that list.
        AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            // Ignore clicks on the show-GPS checkbox, which must not alter row selection.
            if (e.Source is Control source && source.FindAncestorOfType<CheckBox>() is not null) return;
            // FindAncestorOfType does not include the control itself by default, so this catches a
            // press landing directly on a CheckBox.
            if (e.Source is CheckBox) return;
            var source2 = e.Source as Control;
            var listItem = source2?.FindAncestorOfType<ListBoxItem>() ?? e.Source as ListBoxItem;
            var sourceList = listItem?.FindAncestorOfType<ListBox>();
            if (sourceList?.Name == "ProjectsList")
            {
                // Selection is set to the row's data item rather than the ListBoxItem container.
                sourceList.SelectedItem = listItem!.DataContext;
                if (listItem.DataContext is ProjectItemViewModel p)
                {
                    if (DataContext is ProjectExplorerViewModel vmList) vmList.SetActiveProject(p.Id);
                }
                return;
            }
            var source3 = e.Source as Control;
            var treeItem = source3?.FindAncestorOfType<TreeViewItem>() ?? e.Source as TreeViewItem;
            if (treeItem is null) return;
            var tree = treeItem.FindAncestorOfType<TreeView>();
            // Outside a TreeView, the container itself is marked selected instead.
            if (tree is not null)
                tree.SelectedItem = treeItem.DataContext;
            else
                treeItem.IsSelected = true;

            if (treeItem.DataContext is ProjectItemViewModel pr)
            {
                if (DataContext is ProjectExplorerViewModel vm)
                    vm.SetActiveProject(pr.Id);
            }
        }, RoutingStrategies.Tunnel);

        AttachedToVisualTree += (_, _) =>
        {
            if (DataContext is ProjectExplorerViewModel vm)
            {
                vm.PropertyChanged += OnViewModelPropertyChanged;
                SyncActiveProject(vm);
            }
        };
        DetachedFromVisualTree += (_, _) =>
        {
            if (DataContext is ProjectExplorerViewModel vm)
                vm.PropertyChanged -= OnViewModelPropertyChanged;
        };
    }

    /// <summary>
    /// Placeholder rows are ignored. Items being imported, or the active import item, open the
    /// import dialog and mark the press handled instead of starting a drag. Any other item is
    /// packed under ProjectDragFormat and handed to DragReorderFeedback with the nearest
    /// ListBoxItem, which may be the sender itself.
    /// </summary>
    private async void ProjectItem_OnPointerPressed(object sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        if (sender is not Control source) return;
        var raw = source.DataContext
                  ?? source.FindAncestorOfType<ListBoxItem>()?.DataContext
                  ?? source.FindAncestorOfType<TreeViewItem>()?.DataContext;
        if (raw is not ProjectItemViewModelBase item || item.IsLoadingPlaceholder) return;

        if (DataContext is ProjectExplorerViewModel vm)
        {
            if (item is ProjectItemViewModel projectItem &&
                (projectItem.IsImporting || vm.IsActiveImportItem(projectItem)))
            {
                e.Handled = true;
                await vm.TryShowActiveImportDialogAsync(projectItem);
                return;
            }
        }

        // This repeats the active-import check for items that are not ProjectItemViewModel, which
        // the branch above skips.
        if (DataContext is ProjectExplorerViewModel vmCheck && vmCheck.IsActiveImportItem(item))
        {
            e.Handled = true;
            await vmCheck.TryShowActiveImportDialogAsync(item);
            return;
        }

        var data = new DataObject();
        data.Set(ProjectDragFormat, item);
        await DragReorderFeedback.RunAsync(source.FindAncestorOfType<ListBoxItem>(true), e, data);
    }

    /// <summary>
    /// The event is marked handled whether or not the drag is accepted; foreign drags show no
    /// effect and clear the indicator.
    /// </summary>
    private void ProjectTree_OnDragOver(object sender, DragEventArgs e)
    {
        var contains = e.Data.Contains(ProjectDragFormat);
        e.DragEffects = contains ? DragDropEffects.Move : DragDropEffects.None;
        if (contains)
            DragReorderFeedback.UpdateOver<ListBoxItem>(e);
        else
            ReorderDropIndicator.Clear();

        e.Handled = true;
    }

    private void ProjectTree_OnDrop(object sender, DragEventArgs e)
    {
        if (DataContext is not ProjectExplorerViewModel vm) return;
        if (!e.Data.Contains(ProjectDragFormat)) return;

        var dragged = e.Data.Get(ProjectDragFormat) as ProjectItemViewModelBase;
        // ResolveDrop gives the row under the pointer and whether the dragged item goes after it.
        var target = DragReorderFeedback.ResolveDrop<ListBoxItem>(e, out var insertAfter)?.DataContext as ProjectItemViewModelBase;

        // Placeholders can be neither moved nor used as drop targets.
        if (dragged is null || target is null || dragged.IsLoadingPlaceholder || target.IsLoadingPlaceholder) return;

        vm.ReorderProjects(dragged, target, insertAfter);
        e.Handled = true;
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only changes to ActiveProjectId trigger a resync.
        if (e.PropertyName != nameof(ProjectExplorerViewModel.ActiveProjectId))
            return;
        if (sender is not ProjectExplorerViewModel vm)
            return;
        SyncActiveProject(vm);
    }

    private void SyncActiveProject(ProjectExplorerViewModel vm)
    {
        var list = this.FindControl<ListBox>("ProjectsList");
        if (list is null) return;

        // An id of zero or below means no active project, so any selection is cleared.
        if (vm.ActiveProjectId <= 0)
        {
            if (list.SelectedItem is not null)
                list.SelectedItem = null;
            return;
        }

        // If no project has the active id, the current selection is left unchanged.
        var match = vm.Projects.FirstOrDefault(p => p.Id == vm.ActiveProjectId);
        if (match is not null && list.SelectedItem != match)
            list.SelectedItem = match;
    }
}
