/*
 * A modeless progress window whose methods can be called from any thread. Each method runs its
 * work on the window's dispatcher through a synchronous Invoke, so the caller waits until the UI
 * has changed. ShowProgress opens the window with a message and either an indeterminate bar or a
 * percentage bar. UpdateProgress and UpdateStatus change it while it is shown, and HideProgress or
 * CloseProgress end it. After CloseProgress the window cannot be shown again, because WPF refuses
 * to show a closed window.
 */
using System.Windows;
using System.Windows.Controls;

namespace TEMImager.Views
{
    public partial class SimpleProgressWindow : Window
    {
        
        public SimpleProgressWindow()
        {
            InitializeComponent();
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // Show the progress window with a message
        public void ShowProgress(string message, bool isIndeterminate = true)
        {
            this.Dispatcher.Invoke(() =>
            {
                StatusLabel.Text = message;
                // Determinate mode starts from 0 on a 0–100 scale.
                MainProgressBar.IsIndeterminate = isIndeterminate;
                if (!isIndeterminate)
                {
                    MainProgressBar.Value = 0;
                    MainProgressBar.Maximum = 100;
                }
                this.Show();
            });
        }

        // Update the progress percentage (only for determinate progress)
        public void UpdateProgress(int percentage)
        {
            this.Dispatcher.Invoke(() =>
            {
                // UpdateProgress switches the bar to determinate itself, so it works even after a
                // default indeterminate ShowProgress. For example, 45 fills 45%, and WPF clamps
                // values outside 0–100.
                MainProgressBar.IsIndeterminate = false;
                MainProgressBar.Value = percentage;
                MainProgressBar.Maximum = 100;
            });
        }

        // Update the status message
        public void UpdateStatus(string message)
        {
            this.Dispatcher.Invoke(() =>
            {
                StatusLabel.Text = message;
            });
        }

        // Hide the progress window
        public void HideProgress()
        {
            this.Dispatcher.Invoke(() =>
            {
                // Hiding keeps the window alive so ShowProgress can reuse it, unlike
                // CloseProgress.
                this.Hide();
            });
        }

        // Close the progress window
        public void CloseProgress()
        {
            this.Dispatcher.Invoke(() =>
            {
                this.Close();
            });
        }

        // Set indeterminate mode
        public void SetIndeterminate(bool isIndeterminate)
        {
            this.Dispatcher.Invoke(() =>
            {
                // Turning indeterminate off resets the bar to 0, so earlier progress is lost.
                MainProgressBar.IsIndeterminate = isIndeterminate;
                if (!isIndeterminate)
                {
                    MainProgressBar.Value = 0;
                    MainProgressBar.Maximum = 100;
                }
            });
        }
    }
}
