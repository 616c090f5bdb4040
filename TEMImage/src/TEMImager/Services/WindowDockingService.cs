using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TEMImager.Services
{
    /// <summary>
    /// Manages window docking operations for better separation of concerns
    /// </summary>
    public class WindowDockingService
    {
        private TEMImager.Views.DetachableMapWindow _detachedMapWindow;
        private TEMImager.Views.DetachableMapWindow _detachedSoundingWindow;
        /// <summary>
        /// Only ever released in CleanupDetachedWindows; nothing in this class assigns it.
        /// </summary>
        private TEMImager.Views.DetachableMapWindow _detachedWindow;
        private System.Action _dockMapHandler;
        private System.Action _dockSoundingHandler;
        /// <summary>
        /// Flags flip to false before a dock completes, so they mean "a dock is not already
        /// pending" rather than "window is open".
        /// </summary>
        private bool _isMapDetached = false;
        private bool _isSoundingDetached = false;
        private System.Windows.Controls.Grid _mapTabContent;
        private System.Windows.Controls.Grid _soundingTabContent;
        private System.Windows.Controls.TabControl _mapDataTabControl;

        // Read-only properties
        public bool IsMapDetached => _isMapDetached;

        public bool IsSoundingDetached => _isSoundingDetached;

        /// <summary>
        /// Drives DockAllEnabled in GetButtonStates; both read the same two flags.
        /// </summary>
        public bool HasDetachedWindows => _isMapDetached || _isSoundingDetached;

        /// <summary>
        /// Initialize the docking service with the tab control
        /// </summary>
        public WindowDockingService(System.Windows.Controls.TabControl mapDataTabControl)
        {
            // Every tab lookup and visibility change goes through this control, so a null one
            // would fail on first use.
            _mapDataTabControl = mapDataTabControl ?? throw new ArgumentNullException(nameof(mapDataTabControl));
        }

        /// <summary>
        /// Event fired when window states change
        /// </summary>
        public event System.EventHandler<WindowStateChangedEventArgs> WindowStateChanged;

        /// <summary>
        /// Event fired when a window is docked
        /// </summary>
        public event System.EventHandler<DockingEventArgs> WindowDocked;

        /// <summary>
        /// Event fired when a window is detached
        /// </summary>
        public event System.EventHandler<DockingEventArgs> WindowUndocked;

        /// <summary>
        /// Detach the map window
        /// </summary>
        /// <returns>True if successful</returns>
        public bool UndockMap()
        {
            // A second undock while detached would orphan the first window and its handler, so it
            // is refused.
            if (_isMapDetached)
            {
                return false;
            }

            try
            {
                // Get the map tab item
                var mapTab = GetTabItem("Map");
                // Fails when the tab is missing or already empty, which also covers content not
                // yet restored by a pending dock.
                if (mapTab?.Content is not System.Windows.Controls.Grid mapGrid)
                {
                    return false;
                }

                // Kept so docking can put the same Grid instance back; the tab is left with no
                // content meanwhile.
                _mapTabContent = mapGrid;

                // Create detached window
                _detachedMapWindow = new TEMImager.Views.DetachableMapWindow("Map Window", "Map")
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };

                // Subscribe to dock requests
                _dockMapHandler = () => DockMapWindow();
                // The delegate is stored so the exact instance can be unsubscribed later; a fresh
                // lambda would not match.
                _detachedMapWindow.DockRequested += _dockMapHandler;

                // Remove from tab control
                mapTab.Content = null;
                // A WPF element may have only one logical parent, so it must be detached before
                // the new window takes it.
                ClearParentRelationship(_mapTabContent);

                // Set content and show
                _detachedMapWindow.SetContent(_mapTabContent);
                // Show is modeless; the owner keeps the window above the main window and closes it
                // with it.
                _detachedMapWindow.Show();

                // Update state
                _isMapDetached = true;

                // Switch to available tab
                SwitchToAvailableTab("Sounding Plot");

                // Update visibility
                UpdateVisibility();

                // Fire events
                OnWindowStateChanged("Map", "Undocked");
                // Raised only after the flag and visibility are updated, so handlers see the new
                // state.
                WindowUndocked?.Invoke(this, new DockingEventArgs("Map", true, _detachedMapWindow));

                return true;
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show($"Failed to undock map: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Resets flags and closes any half-built window; content already removed from the
                // tab is put back afterwards.
                var restoreGrid = _mapTabContent;
                CleanupMapWindow();
                var restoreTab = GetTabItem("Map");
                if (restoreGrid != null && restoreTab != null && restoreTab.Content == null)
                {
                    ClearParentRelationship(restoreGrid);
                    restoreTab.Content = restoreGrid;
                }
                return false;
            }
        }

        /// <summary>
        /// Detach the sounding plot window
        /// </summary>
        /// <returns>True if successful</returns>
        public bool UndockSounding()
        {
            // Mirrors UndockMap: a repeated request returns false without touching the existing
            // window.
            if (_isSoundingDetached)
            {
                return false;
            }

            try
            {
                // Get the sounding tab item
                var soundingTab = GetTabItem("Sounding Plot");
                if (soundingTab?.Content is not System.Windows.Controls.Grid soundingGrid)
                {
                    return false;
                }

                _soundingTabContent = soundingGrid;

                // Create detached window
                _detachedSoundingWindow = new TEMImager.Views.DetachableMapWindow("Sounding Window", "Sounding")
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };

                // Subscribe to dock requests
                _dockSoundingHandler = () => DockSoundingWindow();
                // Stored handler instance allows exact removal in dock and cleanup paths.
                _detachedSoundingWindow.DockRequested += _dockSoundingHandler;

                // Remove from tab control
                soundingTab.Content = null;
                // Required before SetContent, otherwise WPF rejects an element that still has a
                // logical parent.
                ClearParentRelationship(_soundingTabContent);

                // Set content and show
                _detachedSoundingWindow.SetContent(_soundingTabContent);
                // After this, closing the main window also closes this owned window.
                _detachedSoundingWindow.Show();

                // Update state
                _isSoundingDetached = true;

                // Switch to available tab
                SwitchToAvailableTab("Map");

                // Update visibility
                UpdateVisibility();

                // Fire events
                OnWindowStateChanged("Sounding", "Undocked");
                WindowUndocked?.Invoke(this, new DockingEventArgs("Sounding", true, _detachedSoundingWindow));

                return true;
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show($"Failed to undock sounding: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Same rollback as the map path; content already removed from the tab is put
                // back afterwards.
                var restoreGrid = _soundingTabContent;
                CleanupSoundingWindow();
                var restoreTab = GetTabItem("Sounding Plot");
                if (restoreGrid != null && restoreTab != null && restoreTab.Content == null)
                {
                    ClearParentRelationship(restoreGrid);
                    restoreTab.Content = restoreGrid;
                }
                return false;
            }
        }

        /// <summary>
        /// Dock the map window back into the main window
        /// </summary>
        /// <returns>True if successful</returns>
        public bool DockMapWindow()
        {
            // Requires both the flag and the window, so a dock already queued (flag cleared) is
            // not queued again.
            if (!_isMapDetached || _detachedMapWindow == null)
            {
                return false;
            }

            // Reset flag immediately to prevent reentrancy
            _isMapDetached = false;

            // Returning true means the dock was queued, not that it finished; events fire later
            // from the dispatcher.
            try
            {
                // Dispatch the docking to avoid reentrancy issues
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    try
                    {
                        // Prepare window for clean closure
                        _detachedMapWindow.PrepareForClose();

                        // Ensure content is disconnected
                        if (_mapTabContent != null)
                        {
                            // The window may still host the grid; it must lose that parent before
                            // the tab can take it.
                            ClearParentRelationship(_mapTabContent);
                        }

                        // Get tab and restore content
                        var mapTab = GetTabItem("Map");
                        // If the tab has gone, the content is dropped with the window instead of
                        // restored.
                        if (mapTab != null && _mapTabContent != null)
                        {
                            ClearParentRelationship(_mapTabContent);
                            mapTab.Content = _mapTabContent;
                            _mapDataTabControl.SelectedItem = mapTab;
                        }

                        // Clean up handler
                        if (_dockMapHandler != null)
                        {
                            // Unsubscribe before Close so no dock request from the closing window
                            // re-enters this method.
                            _detachedMapWindow.DockRequested -= _dockMapHandler;
                            _dockMapHandler = null;
                        }

                        // Store reference for event
                        var windowRef = _detachedMapWindow;

                        // Close and clear
                        _detachedMapWindow.Close();
                        // Fields are cleared after Close so CleanupMapWindow in the catch can
                        // still reach the window if Close throws.
                        _detachedMapWindow = null;
                        _mapTabContent = null;

                        // Update visibility
                        UpdateVisibility();

                        // Fire events
                        OnWindowStateChanged("Map", "Docked");
                        // windowRef keeps the closed window available to handlers although the
                        // field is already null.
                        WindowDocked?.Invoke(this, new DockingEventArgs("Map", false, windowRef));
                    }
                    catch (System.Exception)
                    {
                        // Failures inside the queued work are swallowed here; the caller already
                        // received true.
                        CleanupMapWindow();
                    }
                }));

                return true;
            }
            catch (System.Exception)
            {
                CleanupMapWindow();
                return false;
            }
        }

        /// <summary>
        /// Dock the sounding window back into the main window
        /// </summary>
        /// <returns>True if successful</returns>
        public bool DockSoundingWindow()
        {
            // Same guard as the map: a pending or finished dock makes this a no-op returning
            // false.
            if (!_isSoundingDetached || _detachedSoundingWindow == null)
            {
                return false;
            }

            // Reset flag immediately to prevent reentrancy
            _isSoundingDetached = false;

            // Return value reports only that the work was queued.
            try
            {
                // Dispatch the docking to avoid reentrancy issues
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    try
                    {
                        // Prepare window for clean closure
                        _detachedSoundingWindow.PrepareForClose();

                        // Ensure content is disconnected
                        if (_soundingTabContent != null)
                        {
                            ClearParentRelationship(_soundingTabContent);
                        }

                        // Get tab and restore content
                        var soundingTab = GetTabItem("Sounding Plot");
                        // Missing tab means the content is not restored and is released with the
                        // window.
                        if (soundingTab != null && _soundingTabContent != null)
                        {
                            ClearParentRelationship(_soundingTabContent);
                            soundingTab.Content = _soundingTabContent;
                            _mapDataTabControl.SelectedItem = soundingTab;
                        }

                        // Clean up handler
                        if (_dockSoundingHandler != null)
                        {
                            // Removed before Close to stop a dock request from the closing window.
                            _detachedSoundingWindow.DockRequested -= _dockSoundingHandler;
                            _dockSoundingHandler = null;
                        }

                        // Store reference for event
                        var windowRef = _detachedSoundingWindow;

                        // Close and clear
                        _detachedSoundingWindow.Close();
                        _detachedSoundingWindow = null;
                        _soundingTabContent = null;

                        // Update visibility
                        UpdateVisibility();

                        // Fire events
                        OnWindowStateChanged("Sounding", "Docked");
                        // Handlers receive the closed window through windowRef since the field is
                        // already null.
                        WindowDocked?.Invoke(this, new DockingEventArgs("Sounding", false, windowRef));
                    }
                    catch (System.Exception)
                    {
                        CleanupSoundingWindow();
                    }
                }));

                return true;
            }
            catch (System.Exception)
            {
                CleanupSoundingWindow();
                return false;
            }
        }

        /// <summary>
        /// Dock all detached windows
        /// </summary>
        public void DockAllWindows()
        {
            try
            {
                // Each Dock call returns true once its work is queued, so "All" may fire before
                // individual Docked events.
                bool anyDocked = false;

                if (_isMapDetached)
                {
                    // Map is queued first, so its dispatcher work runs before the sounding
                    // window's.
                    anyDocked |= DockMapWindow();
                }

                if (_isSoundingDetached)
                {
                    anyDocked |= DockSoundingWindow();
                }

                if (anyDocked)
                {
                    // Raised only if at least one dock was queued; with nothing detached no event
                    // fires.
                    OnWindowStateChanged("All", "Docked");
                }
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show($"Failed to dock all windows: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Get a tab item by its header text
        /// </summary>
        /// <param name="headerText">Header text to search for</param>
        /// <returns>Tab item or null</returns>
        private TabItem GetTabItem(string headerText)
        {
            // Match is exact on the header's string form; a renamed header or non-string header
            // makes every lookup fail.
            return _mapDataTabControl.Items.OfType<TabItem>()
                .FirstOrDefault(t => t.Header?.ToString() == headerText);
        }

        /// <summary>
        /// Clear parent-child relationship for a UI element
        /// </summary>
        /// <param name="element">Element to clear parent from</param>
        private void ClearParentRelationship(System.Windows.FrameworkElement element)
        {
            if (element == null)
            {
                return;
            }

            var parent = element.Parent;

            // Only these parent kinds are handled; any other parent is left as is, and a null
            // parent matches no case.
            switch (parent)
            {
                // Clear from various parent types
                case System.Windows.Controls.Panel panel:
                    // Panel has no single-content slot, so the element is removed from its
                    // children.
                    panel.Children.Remove(element);
                    break;

                // ContentPresenter is tested before ContentControl; a presenter is not a
                // ContentControl, so both cases are needed.
                case System.Windows.Controls.ContentPresenter presenter when presenter.Content == element:
                    presenter.Content = null;
                    break;

                case System.Windows.Controls.ContentControl contentControl when contentControl.Content == element:
                    contentControl.Content = null;
                    break;

                case System.Windows.Controls.Decorator decorator when decorator.Child == element:
                    decorator.Child = null;
                    break;
            }
        }

        /// <summary>
        /// Switch to an available tab after window operations
        /// </summary>
        /// <param name="preferredTabHeader">Preferred tab to switch to</param>
        private void SwitchToAvailableTab(string preferredTabHeader)
        {
            var tab = GetTabItem(preferredTabHeader);
            // Absent tab leaves the selection unchanged.
            if (tab != null)
            {
                _mapDataTabControl.SelectedItem = tab;
            }
        }

        /// <summary>
        /// Update main window visibility based on detached windows
        /// </summary>
        private void UpdateVisibility()
        {
            // The tab control is hidden only when both tabs are detached, since then it has
            // nothing to show.
            if (_isMapDetached && _isSoundingDetached)
            {
                _mapDataTabControl.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                _mapDataTabControl.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Cleanup detached windows
        /// </summary>
        public void CleanupDetachedWindows()
        {
            // Sounding
            if (_isSoundingDetached && _detachedSoundingWindow != null)
            {
                // Sounding is prepared now but docked via the dispatcher, so it finishes after
                // this method returns.
                try
                {
                    // Prepare window for clean closure
                    _detachedSoundingWindow.PrepareForClose();

                    // Clear content relationship
                    if (_soundingTabContent != null)
                    {
                        ClearParentRelationship(_soundingTabContent);
                    }

                    // Dock before closing
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        try
                        {
                            // DockSoundingWindow queues yet another dispatch, so the real dock
                            // runs two dispatcher passes later.
                            DockSoundingWindow();
                        }
                        catch (System.Exception)
                        {
                            CleanupSoundingWindow();
                        }
                    }));
                }
                catch (System.Exception)
                {
                    CleanupSoundingWindow();
                }
            }

            // Map
            if (_isMapDetached && _detachedMapWindow != null)
            {
                // The map is docked synchronously here, unlike the sounding path, and no Docked
                // event is raised.
                try
                {
                    _detachedMapWindow.PrepareForClose();
                    if (_mapTabContent != null)
                    {
                        ClearParentRelationship(_mapTabContent);
                    }
                    var mapTab = GetTabItem("Map");
                    if (mapTab != null && _mapTabContent != null)
                    {
                        // Cleared a second time in case the first call left a parent behind.
                        ClearParentRelationship(_mapTabContent);
                        mapTab.Content = _mapTabContent;
                    }
                    if (_dockMapHandler != null)
                    {
                        _detachedMapWindow.DockRequested -= _dockMapHandler;
                        _dockMapHandler = null;
                    }
                    _detachedMapWindow.Close();
                    _detachedMapWindow = null;
                    _mapTabContent = null;
                    // Flag is cleared last, so a throw above leaves CleanupMapWindow to reset it.
                    _isMapDetached = false;
                }
                catch (System.Exception)
                {
                    CleanupMapWindow();
                }
            }

            // Other detachable window
            if (_detachedWindow != null)
            {
                try
                {
                    _detachedWindow.PrepareForClose();
                    // ForceClose is used here and in cleanup paths, whereas normal docking uses
                    // Close.
                    _detachedWindow.ForceClose();
                }
                catch
                {
                    // Ignore errors during cleanup
                }

                _detachedWindow = null;
            }

            // At this point the sounding flag may still be set because its dock is queued.
            UpdateVisibility();
        }

        /// <summary>
        /// Cleanup map window resources
        /// </summary>
        private void CleanupMapWindow()
        {
            if (_detachedMapWindow != null)
            {
                try
                {
                    // Handler removed first so a forced close cannot trigger a dock request.
                    if (_dockMapHandler != null)
                    {
                        _detachedMapWindow.DockRequested -= _dockMapHandler;
                        _dockMapHandler = null;
                    }
                    _detachedMapWindow.PrepareForClose();
                    _detachedMapWindow.ForceClose();
                }
                catch
                {
                    // Ignore errors during cleanup
                }
                _detachedMapWindow = null;
            }
            // Reset runs even if the window was null or close threw, leaving the service in a
            // consistent undocked state.
            _isMapDetached = false;
            // Drops the reference only; content not already restored is not returned to the tab.
            _mapTabContent = null;
            UpdateVisibility();
        }

        /// <summary>
        /// Cleanup sounding window resources
        /// </summary>
        private void CleanupSoundingWindow()
        {
            if (_detachedSoundingWindow != null)
            {
                try
                {
                    if (_dockSoundingHandler != null)
                    {
                        _detachedSoundingWindow.DockRequested -= _dockSoundingHandler;
                        _dockSoundingHandler = null;
                    }
                    _detachedSoundingWindow.PrepareForClose();
                    _detachedSoundingWindow.ForceClose();
                }
                catch
                {
                    // Ignore errors during cleanup
                }
                _detachedSoundingWindow = null;
            }
            // Unconditional reset, matching CleanupMapWindow.
            _isSoundingDetached = false;
            _soundingTabContent = null;
            UpdateVisibility();
        }

        /// <summary>
        /// Get button states for UI controls
        /// </summary>
        /// <returns>Button states</returns>
        public WindowDockingButtonStates GetButtonStates()
        {
            return new WindowDockingButtonStates
            {
                UndockMapEnabled = !_isMapDetached,
                UndockSoundingEnabled = !_isSoundingDetached,
                DockAllEnabled = _isMapDetached || _isSoundingDetached
            };
        }

        /// <summary>
        /// Raise window state changed event
        /// </summary>
        /// <param name="windowType">Type of window</param>
        /// <param name="state">New state</param>
        private void OnWindowStateChanged(string windowType, string state)
        {
            WindowStateChanged?.Invoke(this, new WindowStateChangedEventArgs(windowType, state));
        }
    }

    /// <summary>
    /// Button states for window docking UI
    /// </summary>
    public class WindowDockingButtonStates
    {
        public bool UndockMapEnabled { get; set; }
        public bool UndockSoundingEnabled { get; set; }
        public bool DockAllEnabled { get; set; }
    }

    /// <summary>
    /// Event args for window state changes
    /// </summary>
    public class WindowStateChangedEventArgs : System.EventArgs
    {
        public string WindowType { get; }
        public string State { get; }
        public System.DateTime Timestamp { get; }

        public WindowStateChangedEventArgs(string windowType, string state)
        {
            WindowType = windowType;
            State = state;
            // Local time when the args are built, which for docks is when queued work runs, not
            // when requested.
            Timestamp = System.DateTime.Now;
        }
    }

    /// <summary>
    /// Event args for docking operations
    /// </summary>
    public class DockingEventArgs : System.EventArgs
    {
        /// <summary>
        /// Type of window being docked/undocked (Map/Sounding)
        /// </summary>
        public string WindowType { get; }

        /// <summary>
        /// True if detaching, false if docking
        /// </summary>
        public bool IsDetached { get; }

        /// <summary>
        /// Reference to the detached window (if detaching)
        /// </summary>
        public System.Windows.Window DetachedWindow { get; }

        /// <summary>
        /// Timestamp of the operation
        /// </summary>
        public System.DateTime Timestamp { get; }

        /// <summary>
        /// Initialize docking event args
        /// </summary>
        /// <param name="windowType">Type of window</param>
        /// <param name="isDetached">Whether window is detached</param>
        /// <param name="detachedWindow">Reference to detached window</param>
        public DockingEventArgs(string windowType, bool isDetached, System.Windows.Window detachedWindow = null)
        {
            WindowType = windowType;
            IsDetached = isDetached;
            // Set on docking too, where it refers to the window that was just closed.
            DetachedWindow = detachedWindow;
            Timestamp = System.DateTime.Now;
        }
    }
}
