/*
 * Holds the grid's filters, each with a unique Id, and folds their state into HasActiveFilters,
 * IsEmpty and a summary of active headers. Each filter is subscribed when it enters the collection
 * and unsubscribed when it leaves through OldItems. A filter's ConfigurationChanged is re-raised
 * as this panel's own event. Settings loaded before a filter exists wait in _pendingSettings and
 * are applied when a filter with that Id is added. The toolbox open state is pushed to
 * toolbox-aware filters both when it changes and when such a filter is added.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox.Filters
{
    public partial class FiltersViewModel : ViewModelBase, IFiltersPanel
    {
        public ObservableCollection<FilterViewModelBase> Filters { get; } = [];

        [ObservableProperty] public partial bool HasActiveFilters { get; set; }

        [ObservableProperty] public partial string? ActiveFiltersSummary
        {
            get;
            set;
        }

        [ObservableProperty] public partial bool IsEmpty { get; set; } = true;

        public FiltersViewModel()
        {
            Filters.CollectionChanged += OnFiltersChanged;
            ClearAllCommand = new RelayCommand(ClearAll, CanClearAll);
            UpdateState();
        }

        public ICommand ClearAllCommand { get; }

        public event EventHandler? ConfigurationChanged;

        public void AddFilter(FilterViewModelBase filter)
        {
            // A duplicate Id is silently ignored: the first filter with that Id stays, and the
            // later one is neither added nor subscribed.
            if (Filters.Any(x => x.Id == filter.Id))
            {
                return;
            }

            Filters.Add(filter);
        }

        public void SetToolboxOpen(bool isOpen)
        {
            _isToolboxOpen = isOpen;

            foreach (var filter in Filters.OfType<IToolboxAwareFilter>())
            {
                filter.SetToolboxOpen(isOpen);
            }
        }

        /// <summary>
        /// Only filters that write at least one entry produce a FilterConfig. For example, three
        /// filters of which one writes settings yield a one-element array.
        /// </summary>
        public FilterConfig[] SaveSettings()
        {
            var configs = new List<FilterConfig>();

            foreach (var filter in Filters)
            {
                var settings = new Dictionary<string, string>(StringComparer.Ordinal);
                filter.SaveSettings(settings);

                if (settings.Count > 0)
                {
                    configs.Add(new FilterConfig
                    {
                        Id = filter.Id,
                        Settings = settings
                    });
                }
            }

            return configs.ToArray();
        }

        /// <summary>
        /// Pending settings from an earlier call are discarded first. Entries with a null config, a
        /// blank Id or null Settings are skipped, and for repeated Ids the last entry wins.
        /// </summary>
        public void LoadSettings(IEnumerable<FilterConfig>? configs)
        {
            _pendingSettings.Clear();

            if (configs is not null)
            {
                foreach (var config in configs)
                {
                    if (config is null || string.IsNullOrWhiteSpace(config.Id) || config.Settings is null)
                    {
                        continue;
                    }

                    _pendingSettings[config.Id] = config.Settings;
                }
            }

            // Present filters without a matching entry get an empty dictionary rather than being
            // skipped. Matched entries are removed, so only entries for filters not yet added stay
            // pending.
            foreach (var filter in Filters)
            {
                if (_pendingSettings.TryGetValue(filter.Id, out var settings))
                {
                    filter.LoadSettings(settings);
                    _pendingSettings.Remove(filter.Id);
                }
                else
                {
                    filter.LoadSettings(EmptySettings);
                }
            }
        }

        private void OnFiltersChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems is not null)
            {
                // Items are cast to FilterViewModelBase so the same handlers added below can be
                // detached.
                foreach (FilterViewModelBase filter in e.OldItems)
                {
                    filter.PropertyChanged -= OnFilterPropertyChanged;
                    filter.ConfigurationChanged -= OnFilterConfigurationChanged;
                }
            }

            if (e.NewItems is not null)
            {
                foreach (FilterViewModelBase filter in e.NewItems)
                {
                    filter.PropertyChanged += OnFilterPropertyChanged;
                    filter.ConfigurationChanged += OnFilterConfigurationChanged;

                    // A late-added filter consumes its pending entry once. The entry is then
                    // dropped, so removing and re-adding the same Id does not reload it.
                    if (_pendingSettings.TryGetValue(filter.Id, out var settings))
                    {
                        filter.LoadSettings(settings);
                        _pendingSettings.Remove(filter.Id);
                    }

                    if (filter is IToolboxAwareFilter toolboxAware)
                    {
                        // The stored flag is used so a filter added while the toolbox is already
                        // open starts in the right state.
                        toolboxAware.SetToolboxOpen(_isToolboxOpen);
                    }
                }
            }

            UpdateState();
        }

        private void OnFilterConfigurationChanged(object? sender, EventArgs e)
        {
            ConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnFilterPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only IsActive triggers recomputation. NotifyStateChanged in the base raises IsActive
            // together with HeaderText, so the summary text also picks up header changes made
            // through it.
            if (e.PropertyName == nameof(FilterViewModelBase.IsActive))
            {
                UpdateState();
            }
        }

        private void ClearAll()
        {
            foreach (var filter in Filters)
            {
                // Each filter's command runs its own ClearInternal. The IsActive notifications
                // that follow recompute HasActiveFilters and the summary through
                // OnFilterPropertyChanged.
                filter.ClearCommand.Execute(null);
            }
        }

        private bool CanClearAll()
        {
            return HasActiveFilters;
        }

        private void UpdateState()
        {
            HasActiveFilters = Filters.Any(x => x.IsActive);
            IsEmpty = Filters.Count == 0;
            // Active headers are joined with newlines in collection order; for example, active
            // filters with headers "Name" and "Age" give "Name" followed by a newline and "Age".
            // With no active filter, the summary is null.
            ActiveFiltersSummary = HasActiveFilters
                ? string.Join(Environment.NewLine, Filters.Where(x => x.IsActive).Select(x => x.HeaderText))
                : null;

            (ClearAllCommand as RelayCommand)?.NotifyCanExecuteChanged();
        }

        private bool _isToolboxOpen;

        /// <summary>
        /// Keyed by filter Id with ordinal comparison, matching the comparer used for each filter's
        /// settings dictionary.
        /// </summary>
        private readonly Dictionary<string, IReadOnlyDictionary<string, string>> _pendingSettings = new(StringComparer.Ordinal);

        private static readonly IReadOnlyDictionary<string, string> EmptySettings =
            new Dictionary<string, string>(StringComparer.Ordinal);
    }
}
