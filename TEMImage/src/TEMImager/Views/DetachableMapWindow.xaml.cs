using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace TEMImager.Views
{
    /// <summary>
    /// Simple container window for detachable content (maps, graphs, etc.)
    /// </summary>
    public partial class DetachableMapWindow : Window
    {
        /// <summary>
        /// Once either flag is true, OnClosing no longer cancels and RequestDocking does nothing;
        /// neither flag is ever reset to false except isDocking after a failed handler.
        /// </summary>
        private bool isDocking = false;
        private bool isClosingProgrammatically = false;
        private string contentType;

        // Event raised when docking is requested
        public event Action DockRequested;

        public DetachableMapWindow(string windowTitle = "Detached Window", string contentTypeName = "Content")
        {
            InitializeComponent();
            this.Title = windowTitle;
            this.contentType = contentTypeName;
        }

        /// <summary>
        /// Set the content to be displayed in the window
        /// </summary>
        public void SetContent(FrameworkElement content)
        {
            MapContentHost.Content = content;
        }

        /// <summary>
        /// Clear the content (useful when moving to another window)
        /// </summary>
        public void ClearContent()
        {
            MapContentHost.Content = null;
        }

        private void DockButton_Click(object sender, RoutedEventArgs e)
        {
            RequestDocking();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Only treat as docking if we explicitly requested it or if we're closing programmatically
            if (!isDocking && !isClosingProgrammatically)
            {
                // User clicked X button or Alt+F4: cancel and do our own docking logic
                e.Cancel = true;

                // Instead of calling Close() which re-triggers OnClosing,
                // we should directly handle the close
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Runs after OnClosing has returned with Cancel set, so the window is still
                    // open while the handler moves its content back.
                    RequestDocking();
                }));
            }

            base.OnClosing(e);
        }

        private void RequestDocking()
        {
            if (!isDocking && !isClosingProgrammatically)
            {
                // Set before invoking so a second X press or button click while the handler runs
                // does not raise DockRequested twice.
                isDocking = true;

                try
                {
                    DockRequested?.Invoke();
                }
                catch (Exception ex)
                {
                    // After the warning the window closes without handing the content back.
                    MessageBox.Show($"Failed to dock {contentType}: {ex.Message}", "Docking Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);

                    // If docking failed, just close the window
                    isDocking = false;
                    isClosingProgrammatically = true;
                    // Deferred so Close runs after this handler returns; isClosingProgrammatically
                    // is already set, so OnClosing lets the close proceed instead of cancelling
                    // again.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.Close();
                    }));
                }
            }
        }

        // Public method to allow external code to close the window without triggering docking
        public void PrepareForClose()
        {
            // Both flags are set, so a later Close is not cancelled and no DockRequested is
            // raised.
            isDocking = true;
            isClosingProgrammatically = true;
        }

        // Public method to properly close the window without re-triggering OnClosing
        public void ForceClose()
        {
            isClosingProgrammatically = true;

            // Close on the UI thread
            if (this.Dispatcher.CheckAccess())
            {
                this.Close();
            }
            else
            {
                // Close must run on the window's own thread; from another thread it is queued
                // there.
                this.Dispatcher.BeginInvoke(new Action(() => this.Close()));
            }
        }
    }
}
