using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using VirtualGrid.Avalonia.ViewModels.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox.Filters;
using VirtualGrid.Common;

namespace VirtualGrid.Avalonia.ViewModels
{
    public abstract partial class DataGridViewModel : ViewModelBase, IDisposable
    {
        protected bool _disposed;

        public ObservableCollection<IMenuItemViewModel> AvailableGroups { get; } = new ObservableCollection<IMenuItemViewModel>();

        public DataGridViewModel()
        {
            Settings = new SettingsViewModel();
            Filters = new FiltersViewModel();
            // Filter changes are forwarded as this grid's ConfigurationChanged; Dispose removes
            // this handler.
            Filters.ConfigurationChanged += OnFiltersConfigurationChanged;

            // The lambda reads the abstract Groups only when the command runs, not while the base
            // constructor runs.
            ClearGroupsCommand = ReactiveCommand.Create(() => Groups.Clear());
            SelectAllCommand = ReactiveCommand.Create(SelectAll);
        }

        /// <summary>
        /// Derived from Groups.Count on each read; it is true whenever at least one group exists.
        /// </summary>
        public bool HasPinnedColumns => Groups.Count > 0;

        public abstract ObservableCollection<ColumnHeaderViewModel> Groups { get; }

        public abstract GroupLevelStatesViewModel GroupStates { get; }

        public abstract IEnumerable<ColumnHeaderViewModel> VisibleColumns { get; }

        public abstract ToolboxViewModel Toolbox { get; }

        public bool IsDisposed
        {
            get { return _disposed; }
        }

        /// <summary>
        /// Raised when the <see cref="DataGridViewModel"/> needs to redraw it's full presentation.
        /// The flag passed along with the event-args indicates whether the rows need to be rebuilt.
        /// </summary>
        public event EventHandler<bool>? PresentationChanged;

        /// <summary>
        /// Pass true when the rows must be rebuilt, or false when a redraw of the existing
        /// presentation is enough.
        /// </summary>
        protected void RefreshPresentation(bool rebuild)
        {
            PresentationChanged?.Invoke(this, rebuild);
        }

        /// <summary>
        /// Accepts a visitor to process this view model. Used to build
        /// presentations without rows having to reference specific
        /// view model types.
        /// </summary>
        public virtual TResult Accept<TResult>(IDataGridVisitor<TResult> visitor) =>
            visitor.Visit(this);
        
        [ObservableProperty]
        public partial object? HeaderContent { get; set; }

        public SettingsViewModel Settings { get; }

        public FiltersViewModel Filters { get; }

        [ObservableProperty]
        public partial string? GroupingDragMessage { get; set; }

        [ObservableProperty]
        public partial bool IsGroupingDragMessageVisible { get; set; }

        /// <summary>
        /// Drops are allowed until a drag is evaluated and rejected.
        /// </summary>
        [ObservableProperty]
        public partial bool IsGroupingDropAllowed { get; set; } = true;

        public abstract int SelectionCount { get; }

        public ICommand ClearGroupsCommand { get; }

        public ICommand SelectAllCommand { get; }

        public event EventHandler<EventArgs>? SelectionChanged;

        public event EventHandler? ConfigurationChanged;

        public event EventHandler<RowDoubleTappedEventArgs>? RowDoubleTapped;

        public virtual void HandleRowDoubleTapped(IRowViewModel rowViewModel)
        {
            RowDoubleTapped?.Invoke(this, new RowDoubleTappedEventArgs(rowViewModel));
        }

        /// <summary>
        /// Fires <see cref="SelectionChanged"/>.
        /// Subclasses call this after mutating selection state.
        /// </summary>
        protected void RaiseSelectionChanged()
        {
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        protected void OnConfigurationChanged()
        {
            ConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnFiltersConfigurationChanged(object? sender, EventArgs e)
        {
            OnConfigurationChanged();
        }

        public virtual bool HasChooseColumnsHandler => false;

        public virtual Task ChooseColumnsAsync() => Task.CompletedTask;

        public abstract void SuspendUpdates();

        public virtual IReadOnlyDictionary<string, ColumnHeaderViewModel> AllColumns =>
            EmptyColumns;

        /// <summary>
        /// One read-only empty dictionary is shared by every grid that does not override
        /// AllColumns.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, ColumnHeaderViewModel> EmptyColumns =
            new System.Collections.ObjectModel.ReadOnlyDictionary<string, ColumnHeaderViewModel>(
                new Dictionary<string, ColumnHeaderViewModel>());

        public abstract void ResumeUpdates();

        /// <summary>
        /// Starts true, so the grid reports suspended updates until a subclass sets it to false.
        /// </summary>
        public bool UpdatesSuspended { get; protected set; } = true;

        /// <summary>
        /// Captures the current sort state as an ordered list of
        /// (propertyName, direction) tuples. Used for two-step
        /// persistence: save the state, mutate columns, reapply.
        /// Subclasses that don't track sort (e.g. trade views) should
        /// return an empty array.
        /// </summary>
        internal virtual IReadOnlyList<(string Id, ListSortDirection Direction)> SortState
            => Array.Empty<(string Id, ListSortDirection Direction)>();

        /// <summary>
        /// Applies a previously captured sort state back to the
        /// corresponding columns. Unknown property names are ignored.
        /// </summary>
        internal virtual void ApplySortState(IEnumerable<(string Id, ListSortDirection Direction)> sorts)
        {
        }

        public virtual void HandleRowSelection(
            IRowViewModel rowViewModel,
            bool controlOrCommand,
            bool shift)
        {
        }

        public virtual void SelectAll()
        {
        }

        public abstract void RemoveVisibleColumn(ColumnHeaderViewModel column);

        /// <summary>
        /// Maps a DTO property name from the data grid configuration metadata
        /// to the display header name of the corresponding visible column.
        /// </summary>
        /// <param name="propertyName">
        /// DTO property name from the configurations metadata.
        /// Pass null or empty if the property is not specified.
        /// </param>
        /// <returns>
        /// The display header of the column bound to this property,
        /// or null if no visible column is bound to it.
        /// </returns>
        public abstract string ColumnHeaderForDtoProperty(string propertyName);

        public void UpdateGroupingDragFeedback(ColumnHeaderViewModel? column)
        {
            // A null column, as when nothing is being dragged, clears the feedback instead of
            // evaluating a drop.
            if (column == null)
            {
                ClearGroupingDragFeedback();
                return;
            }

            string? message = null;

            // The foreign-grid check comes first, so its message wins over the grouping checks for
            // columns that belong to another grid.
            if (!ReferenceEquals(column.DataGrid, this))
            {
                message = "Columns from another grid cannot be grouped here.";
            }
            else if (!column.CanGroup)
            {
                message = $"Grouping on {column.Name} is not allowed.";
            }
            else if (Groups.Contains(column) && column.LastDragSource != ColumnDragSource.GroupSelector)
            {
                message = $"Already grouped by {column.Name}.";
            }

            // No message means the drop is accepted, and all three feedback properties return to
            // their idle state together.
            if (message == null)
            {
                GroupingDragMessage = null;
                IsGroupingDragMessageVisible = false;
                IsGroupingDropAllowed = true;
            }
            else
            {
                GroupingDragMessage = message;
                IsGroupingDragMessageVisible = true;
                IsGroupingDropAllowed = false;
            }
        }

        public void ClearGroupingDragFeedback()
        {
            // Returns without writing anything when the feedback is already in its idle state, the
            // same state UpdateGroupingDragFeedback sets when there is no message.
            if (IsGroupingDragMessageVisible || GroupingDragMessage != null || !IsGroupingDropAllowed)
            {
                GroupingDragMessage = null;
                IsGroupingDragMessageVisible = false;
                IsGroupingDropAllowed = true;
            }
        }

        public abstract void ClearVisibleColumns();

        public abstract void AddVisibleColumns(IEnumerable<ColumnHeaderViewModel> items);

        public abstract void AddVisibleColumn(ColumnHeaderViewModel column);

        protected virtual void Dispose(bool disposing)
        {
            // Only the managed path does work, and a second call returns here, so the unsubscribe
            // and the final refresh run at most once.
            if (!disposing || _disposed)
            {
                return;
            }

            // Unsubscribe from configuration events
            Filters.ConfigurationChanged -= OnFiltersConfigurationChanged;

            // The flag is set before the final refresh so that PresentationChanged handlers
            // already see IsDisposed as true.
            _disposed = true;
            // The rebuild flag is true, so the view rebuilds its rows rather than only redrawing.
            RefreshPresentation(true);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
