/*
 * Hosts a progress dialog that runs the view model's migration as soon as the window opens, closes
 * with the view model's Error result when it raises RequestClose, and blocks closing while
 * IsRunning is true.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using TEMImage.Features.Workspace.Presentation.ViewModels;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Workspace.Presentation.Views;

public partial class LegacyMigrationProgressWindow : Avalonia.Controls.Window
{
    public LegacyMigrationProgressWindow(LegacyMigrationProgressViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        viewModel.RequestClose += OnRequestClose;
        Opened += OnOpened;
    }

    private async void OnOpened(object? sender, EventArgs e)
    {
        if (DataContext is LegacyMigrationProgressViewModel vm)
            await vm.RunAsync();
    }

    private void OnRequestClose(Error result)
    {
        // Close from the UI thread.
        Dispatcher.UIThread.Post(() => Close(result));
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Prevent closing while migration is in progress.
        if (DataContext is LegacyMigrationProgressViewModel { IsRunning: true })
        {
            // Cancelling here also blocks the Close(result) call if RequestClose is raised while
            // IsRunning is still true.
            e.Cancel = true;
            return;
        }

        base.OnClosing(e);
    }
}
