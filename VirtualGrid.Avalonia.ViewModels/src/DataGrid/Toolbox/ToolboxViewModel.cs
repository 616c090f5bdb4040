/*
 * Drives the grid's side toolbox: whether it is open, which panel (filters or settings) it shows,
 * and the export and choose-columns actions. Changes to IsOpen and Content pass through one
 * PropertyChanged handler. That handler forwards the open state to the filters and recomputes the
 * two selection flags. HasActiveFilters mirrors the filters panel's property. CanExport is
 * re-announced when the export handler is replaced or the grid raises ConfigurationChanged.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JetBrains.Annotations;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox.Filters;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public partial class ToolboxViewModel : ViewModelBase, IDisposable
    {
        [ObservableProperty]
        public partial bool IsOpen { get; set; }

        [ObservableProperty] public partial object Content { get; set; }

        [ObservableProperty] public partial bool HasActiveFilters { get; set; }

        [ObservableProperty]
        public partial bool IsFiltersSelected { get; set; }

        [ObservableProperty]
        public partial bool IsSettingsSelected { get; set; }

        public ToolboxViewModel(DataGridViewModel dataGrid)
        {
            _dataGrid = dataGrid;
            _dataGrid.ConfigurationChanged += OnConfigurationChanged;

            var filters = dataGrid.Filters;
            if (filters is not null)
            {
                // The value is copied once here and then kept in step by the handler below; both
                // are skipped when the grid has no filters.
                HasActiveFilters = filters.HasActiveFilters;

                filters.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(FiltersViewModel.HasActiveFilters))
                    {
                        HasActiveFilters = filters.HasActiveFilters;
                    }
                };
            }

            PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(IsOpen))
                {
                    // Every IsOpen change is forwarded so toolbox-aware filters learn whether the
                    // toolbox is visible.
                    dataGrid.Filters.SetToolboxOpen(IsOpen);
                }

                if (args.PropertyName is nameof(IsOpen) or nameof(Content))
                {
                    UpdateSelectionState();
                }
            };

            UpdateSelectionState();
        }

        /// <summary>
        /// CanExport needs both a handler and at least one exportable column. It is computed on
        /// read, so the setter below and OnConfigurationChanged raise its change notification
        /// explicitly.
        /// </summary>
        public bool CanExport => ExportRequested is not null && _dataGrid.AllColumns.Values.Any(column => column.IsExportable);

        public Func<Task>? ExportRequested
        {
            get;
            set
            {
                if (SetProperty(ref field, value))
                {
                    OnPropertyChanged(nameof(CanExport));
                }
            }
        }

        [RelayCommand]
        private void Open()
        {
            // On first use the toolbox defaults to the filters panel; later calls keep whatever
            // panel was last shown and only toggle IsOpen.
            if (Content is null)
            {
                var filtersViewModel = _dataGrid.Filters;
                Content = filtersViewModel;
            }

            IsOpen = !IsOpen;
        }

        [RelayCommand]
        private void OpenFilters()
        {
            // Invoking the command for the panel already shown closes the toolbox. Otherwise it
            // switches panels and opens; for example, if settings are open, this shows filters and
            // stays open.
            if (IsOpen && Content == _dataGrid.Filters)
            {
                IsOpen = false;
                return;
            }

            Content = _dataGrid.Filters;
            IsOpen = true;
        }

        [RelayCommand]
        private void OpenSettings()
        {
            if (IsOpen && Content == _dataGrid.Settings)
            {
                IsOpen = false;
                return;
            }

            Content = _dataGrid.Settings;
            IsOpen = true;
        }

        [RelayCommand]
        private async Task ExportToFileAsync()
        {
            if (ExportRequested is not null)
            {
                await ExportRequested();
            }
        }

        [RelayCommand]
        private async Task ChooseColumnsAsync()
        {
            // The toolbox closes before the column chooser is awaited.
            IsOpen = false;
            await _dataGrid.ChooseColumnsAsync();
        }

        private void OnConfigurationChanged(object? sender, EventArgs e)
        {
            OnPropertyChanged(nameof(CanExport));
        }

        private void UpdateSelectionState()
        {
            // Content is compared by reference, and both flags are false whenever the toolbox is
            // closed.
            IsFiltersSelected = IsOpen && Content == _dataGrid.Filters;
            IsSettingsSelected = IsOpen && Content == _dataGrid.Settings;
        }

        private readonly DataGridViewModel _dataGrid;

        public void Dispose()
        {
        }
    }
}
