/*
 * Reorders the explorer's project, model node, grid set and profile lists, either one step at a
 * time through up/down commands or by drag-and-drop onto a target item. After each move the new
 * order is saved through the reorder use case and an order-changed event is raised. Up/down
 * commands go through MoveSelectedItem, while the drag methods compute the drop position with
 * ReorderDestination. Saves are started without being awaited. Model node saves are chained so
 * they run one after another, and basemap saves keep an in-flight flag set until they finish.
 * InitializeReorderCommands must run before any persist method, because those methods use
 * _reorderUseCase and the command properties it sets.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;
using TEMImage.Features.Projects.Domain.ValueObjects;
using TEMImage.Shared.Events.Events.Projects;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.UI.Abstractions;

namespace TEMImage.Features.Projects.Presentation.ViewModels;

/// <summary>
/// ViewModel for the project explorer window.
/// </summary>
public partial class ProjectExplorerViewModel : ObservableObject, IProjectExplorerHostViewModel, IDisposable
{
    /// <summary>
    /// Invoked by the toolkit's generated setter each time IsLoadingDatabase changes value.
    /// </summary>
    partial void OnIsLoadingDatabaseChanged(bool value)
        => UpdateWelcomeOverlayState();

    partial void OnSelectedTabIndexChanged(int value)
        => RefreshDeleteSelectedContextState();

    /// <summary>
    /// Each list gets one up/down pair, where -1 moves toward the top and 1 toward the bottom. The
    /// can-execute lambda uses the same delta, so a button is disabled for the first or last item.
    /// </summary>
    private void InitializeReorderCommands(IReorderListItemsUseCase reorderUseCase)
    {
        _reorderUseCase = reorderUseCase;

        MoveProjectUpCommand = new RelayCommand(
            () => MoveSelectedItem(Projects, SelectedProject, -1, item => SelectedProject = item, PersistAndRaiseProjectOrder),
            () => CanMoveSelectedItem(Projects, SelectedProject, -1));
        MoveProjectDownCommand = new RelayCommand(
            () => MoveSelectedItem(Projects, SelectedProject, 1, item => SelectedProject = item, PersistAndRaiseProjectOrder),
            () => CanMoveSelectedItem(Projects, SelectedProject, 1));
        MoveModelNodeUpCommand = new RelayCommand(
            () => MoveSelectedItem(ModelNodes, SelectedModelNode, -1, item => SelectedModelNode = item, PersistAndRaiseModelNodeOrder),
            () => CanMoveSelectedItem(ModelNodes, SelectedModelNode, -1));
        MoveModelNodeDownCommand = new RelayCommand(
            () => MoveSelectedItem(ModelNodes, SelectedModelNode, 1, item => SelectedModelNode = item, PersistAndRaiseModelNodeOrder),
            () => CanMoveSelectedItem(ModelNodes, SelectedModelNode, 1));
        MoveProfileUpCommand = new RelayCommand(
            () => MoveSelectedItem(ProfileNodes, SelectedProfile, -1, item => SelectedProfile = item, PersistAndRaiseProfileOrder),
            () => CanMoveSelectedItem(ProfileNodes, SelectedProfile, -1));
        MoveProfileDownCommand = new RelayCommand(
            () => MoveSelectedItem(ProfileNodes, SelectedProfile, 1, item => SelectedProfile = item, PersistAndRaiseProfileOrder),
            () => CanMoveSelectedItem(ProfileNodes, SelectedProfile, 1));
    }

    /// <summary>
    /// Example with three items: an item at index 0 with delta -1 gives -1, which returns false; an
    /// item at index 2 with delta 1 gives 3, which is not below Count and also returns false.
    /// </summary>
    private static bool CanMoveSelectedItem<T>(ObservableCollection<T> collection, T? item, int delta)
        where T : class
    {
        if (item == null)
            return false;

        // An item that is no longer in the collection gives -1, which disables the command instead
        // of throwing.
        var index = collection.IndexOf(item);
        if (index < 0)
            return false;

        var newIndex = index + delta;
        return newIndex >= 0 && newIndex < collection.Count;
    }

    private static void MoveSelectedItem<T>(
        ObservableCollection<T> collection,
        T? selected,
        int delta,
        Action<T> selectItem,
        Action afterMove)
        where T : class
    {
        if (selected == null)
            return;

        var index = collection.IndexOf(selected);
        if (index < 0)
            return;

        var newIndex = index + delta;
        if (newIndex < 0 || newIndex >= collection.Count)
            return;

        // The item is reselected after Move, and afterMove then saves the new order and refreshes
        // both commands' enabled state.
        collection.Move(index, newIndex);
        selectItem(selected);
        afterMove();
    }

    /// <summary>
    /// Insert position after removing <paramref name="from"/>.
    /// </summary>
    internal static int ReorderDestination(int from, int to, bool insertAbove, int count)
    {
        // The target index is given before the removal, so it shifts by one when the dragged item
        // came from above. Example: from 1, to 4, insertAbove gives 3, and from 4, to 1, below
        // gives 2. The clamp keeps the result within 0..count-1, and gives 0 when count is 0.
        var insertIndex = from < to
            ? (insertAbove ? to - 1 : to)
            : (insertAbove ? to : to + 1);
        return Math.Clamp(insertIndex, 0, Math.Max(0, count - 1));
    }

    public void ReorderProjects(ProjectItemViewModelBase dragged, ProjectItemViewModelBase target, bool insertAbove)
    {
        // Dropping an item onto itself or passing null leaves the order unchanged.
        if (dragged is null || target is null || ReferenceEquals(dragged, target))
            return;

        var oldIndex = Projects.IndexOf(dragged);
        var targetIndex = Projects.IndexOf(target);
        if (oldIndex < 0 || targetIndex < 0)
            return;

        Projects.Move(oldIndex, ReorderDestination(oldIndex, targetIndex, insertAbove, Projects.Count));
        SelectedProject = dragged;
        PersistAndRaiseProjectOrder();
    }

    public void ReorderModelNodes(ModelNodeViewModel dragged, ModelNodeViewModel target, bool insertAbove)
    {
        if (dragged is null || target is null || ReferenceEquals(dragged, target))
            return;

        var oldIndex = ModelNodes.IndexOf(dragged);
        var targetIndex = ModelNodes.IndexOf(target);
        if (oldIndex < 0 || targetIndex < 0)
            return;

        ModelNodes.Move(oldIndex, ReorderDestination(oldIndex, targetIndex, insertAbove, ModelNodes.Count));
        SelectedModelNode = dragged;
        PersistAndRaiseModelNodeOrder();
    }

    public void ReorderGridSets(ModelNodeViewModel parent, GridSetNodeViewModel dragged, GridSetNodeViewModel target)
    {
        if (parent is null || dragged is null || target is null || ReferenceEquals(dragged, target))
            return;

        var oldIndex = parent.GridSets.IndexOf(dragged);
        var targetIndex = parent.GridSets.IndexOf(target);
        if (oldIndex < 0 || targetIndex < 0)
            return;

        // Grid sets ignore above/below: the dragged set takes the target's index directly.
        parent.GridSets.Move(oldIndex, targetIndex);
        PersistAndRaiseGridSetOrder(parent);
    }

    public void ReorderProfiles(ProfileNodeViewModel dragged, ProfileNodeViewModel target, bool insertAbove)
    {
        if (dragged is null || target is null || ReferenceEquals(dragged, target))
            return;

        var oldIndex = ProfileNodes.IndexOf(dragged);
        var targetIndex = ProfileNodes.IndexOf(target);
        if (oldIndex < 0 || targetIndex < 0)
            return;

        ProfileNodes.Move(oldIndex, ReorderDestination(oldIndex, targetIndex, insertAbove, ProfileNodes.Count));
        SelectedProfile = dragged;
        PersistAndRaiseProfileOrder();
    }

    private void PersistAndRaiseProjectOrder()
    {
        // Projects whose Id is 0 or below are left out of both the saved list and the event.
        var ids = Projects.Where(p => p.Id > 0).Select(p => p.Id).ToList();
        // The task is discarded, so this returns before the save completes.
        _ = _reorderUseCase.SaveProjectOrderAsync(ids, CancellationToken.None);
        _events.Raise(new ProjectOrderChangedEvent(ids));
        MoveProjectUpCommand.NotifyCanExecuteChanged();
        MoveProjectDownCommand.NotifyCanExecuteChanged();
    }

    private void PersistAndRaiseModelNodeOrder()
    {
        var ids = ModelNodes.Select(n => n.InversionRunId).ToList();
        // Each save is chained onto the previous one and starts only after it ends, whether that
        // save succeeded or failed. This keeps rapid moves written in order. Unwrap makes the
        // stored task represent the inner save, not just its scheduling.
        _modelNodeOrderSave = _modelNodeOrderSave
            .ContinueWith(_ => _reorderUseCase.SaveModelNodeOrderAsync(ids, CancellationToken.None), TaskScheduler.Default)
            .Unwrap();
        // The event is raised at once, carrying the same id list as the pending save, before that
        // save has finished.
        _events.Raise(new ModelNodeOrderChangedEvent(ids));
        MoveModelNodeUpCommand.NotifyCanExecuteChanged();
        MoveModelNodeDownCommand.NotifyCanExecuteChanged();
    }

    private void PersistAndRaiseGridSetOrder(ModelNodeViewModel parent)
    {
        // The parent's InversionRunId scopes the order, so each model node's grid sets are saved
        // separately.
        var ids = parent.GridSets.Select(g => g.Id).ToList();
        _ = _reorderUseCase.SaveGridSetOrderAsync(parent.InversionRunId, ids, CancellationToken.None);
        _events.Raise(new GridSetOrderChangedEvent(parent.InversionRunId, ids));
    }

    private void PersistAndRaiseProfileOrder()
    {
        var ids = ProfileNodes.Select(n => n.ProfileId).ToList();
        _ = _reorderUseCase.SaveProfileOrderAsync(ids, CancellationToken.None);
        _events.Raise(new ProfileOrderChangedEvent(ids));
        MoveProfileUpCommand.NotifyCanExecuteChanged();
        MoveProfileDownCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Persists the basemap order and marks the save as in flight until it completes.</summary>
    private void PersistBasemapOrder()
    {
        // The position i in Basemaps becomes the saved order, along with each basemap's
        // visibility, opacity and template.
        var entries = Basemaps.Select((b, i) => new BasemapOrderEntry(b.Name, i, b.IsChecked, b.Opacity, b.UrlTemplate)).ToList();
        // The flag is set before the save starts, so it is already true when this method returns.
        _basemapPersistInFlight = true;
        _ = PersistBasemapOrderCoreAsync(entries);
    }

    private async Task PersistBasemapOrderCoreAsync(IReadOnlyList<BasemapOrderEntry> entries)
    {
        try
        {
            await _reorderUseCase.SaveBasemapOrderAsync(entries, CancellationToken.None);
        }
        finally
        {
            // Clearing the flag in finally resets it even when the save throws. Posting to the
            // dispatcher makes the write happen on the UI thread rather than on the thread where
            // the await resumed.
            _dispatcher.Post(() => _basemapPersistInFlight = false);
        }
    }

    private void ShowLoadingProjectsPlaceholder()
    {
        // Handlers are detached before Clear removes the items.
        DetachProjectItemHandlers(Projects);
        Projects.Clear();
        Projects.Add(new PlaceholderProjectItemViewModel("Loading projects..."));
    }

    private void ClearProjectsForNoDatabase()
    {
        Projects.Clear();
        // With no database, the map visibility state is emptied along with the project list.
        _mapVisibility.ReplaceAll([]);
    }

    /// <summary>
    /// Runs its callback on the first Dispose only, so disposing it twice does not repeat the
    /// callback.
    /// </summary>
    private sealed class EventSuppression : IDisposable
    {
        private readonly Action _onDispose;
        private bool _disposed;

        public EventSuppression(Action onDispose) => _onDispose = onDispose;

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            _onDispose();
        }
    }

    /// <summary>
    /// As a record, two snapshots with equal field values compare equal.
    /// </summary>
    private sealed record ModelNodeSnapshot(
        long InversionRunId,
        string Name,
        DateTime CreatedAt,
        int ModelCount,
        bool IsChecked,
        int PrimaryColorArgb,
        ModelNodeCustomizationChangedEvent.SymbolType Symbol,
        double Size);
}
