/*
 * A window whose closing ends the whole process with exit code 0.
 */
using Avalonia.Controls;
using MITEVEX.Core.Views.Controls;
using System;

namespace MITEVEX.Views.AlreadyRunning
{
    /// <summary>
    /// Interaction logic for AlreadyRunningWindow.xaml
    /// </summary>
    public partial class AlreadyRunningWindow : CustomWindow
    {
        public AlreadyRunningWindow()
        {
            InitializeComponent();
            this.Closing += OnWindowClosing;
        }

        private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
        {
            // Environment.Exit stops the process here, whatever other windows are open.
            Environment.Exit(0);
        }
    }
}
