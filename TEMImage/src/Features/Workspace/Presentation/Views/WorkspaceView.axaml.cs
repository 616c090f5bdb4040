/*
 * Window bound to the given workspace view model that closes itself when the model raises
 * WorkspaceLoaded.
 */
using Avalonia.Controls;
using TEMImage.Features.Workspace.Presentation.ViewModels;

namespace TEMImage.Features.Workspace.Presentation.Views;

public partial class WorkspaceView : Window
{
    public WorkspaceView(WorkspaceViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        
        viewModel.WorkspaceLoaded += () => Close();
    }
}
