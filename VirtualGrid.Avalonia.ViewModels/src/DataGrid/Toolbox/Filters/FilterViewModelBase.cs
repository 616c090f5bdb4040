/*
 * Base class for one grid filter. It reports whether the filter is active and offers a clear
 * command, which by default is enabled only while the filter is active. It raises
 * ConfigurationChanged when persisted settings change. Derived classes implement ClearCore and
 * call NotifyStateChanged after any state change, so that IsActive, HeaderText and the command's
 * enabled state are re-announced. IsExpanded can only stay true while HasOptions is true.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox.Filters
{
    public abstract partial class FilterViewModelBase : ViewModelBase
    {
        public string Id { get; }

        [ObservableProperty]
        public partial bool IsExpanded { get; set; }

        public ICommand ClearCommand { get; }

        [ObservableProperty] public partial bool HasOptions { get; set; }

        public event EventHandler? ConfigurationChanged;

        public abstract string HeaderText { get; }

        public virtual bool IsResizable => false;

        public abstract bool IsActive { get; }

        protected FilterViewModelBase(string id)
        {
            Id = id;
            ClearCommand = new RelayCommand(ClearInternal, CanClear);
        }

        public virtual void SaveSettings(IDictionary<string, string> settings)
        {
        }

        public virtual void LoadSettings(IReadOnlyDictionary<string, string> settings)
        {
        }

        protected abstract void ClearCore();

        /// <summary>
        /// Derived filters must call this after changes that affect IsActive or HeaderText. Without
        /// it, the clear button's enabled state and the parent panel's summary stay stale.
        /// </summary>
        protected void NotifyStateChanged()
        {
            OnPropertyChanged(nameof(IsActive));
            OnPropertyChanged(nameof(HeaderText));

            (ClearCommand as RelayCommand)?.NotifyCanExecuteChanged();
        }

        protected void NotifyConfigurationChanged()
        {
            ConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual bool CanClear()
        {
            return IsActive;
        }

        private void ClearInternal()
        {
            // ClearCore only resets the filter's own state; the notifications that follow it are
            // what refresh bindings and the command.
            ClearCore();
            NotifyStateChanged();
        }

        partial void OnIsExpandedChanged(bool value)
        {
            // Expanding is refused when there are no options: setting IsExpanded to true while
            // HasOptions is false immediately flips it back.
            if (value && !HasOptions)
            {
                IsExpanded = false;
            }
        }

        partial void OnHasOptionsChanged(bool value)
        {
            if (!value)
            {
                IsExpanded = false;
            }

            OnPropertyChanged(nameof(HeaderText));
        }
    }
}
