using System.Windows.Input;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Presentation.ViewModels;
using TEMImage.Shared.Contracts.Projects;

namespace TEMImage.Features.Projects.Service;

/// <summary>
/// Hosted-in-Projects late-bind target for <see cref="IProjectWelcomeOverlayContract"/>.
/// Lets other features dismiss the Projects welcome overlay without
/// taking a direct project reference.
/// </summary>
public sealed class ProjectWelcomeOverlayProvider : IWelcomeOverlay, IProjectWelcomeOverlayContract
{
    /// <summary>
    /// Holds the view model itself, so this provider must live no longer than that explorer
    /// instance.
    /// </summary>
    private readonly ProjectExplorerViewModel _projectExplorer;

    /// <summary>Initializes a new instance of the <see cref="ProjectWelcomeOverlayProvider"/> class.</summary>
    /// <param name="projectExplorer">The project explorer view model that owns the welcome overlay.</param>
    public ProjectWelcomeOverlayProvider(ProjectExplorerViewModel projectExplorer)
    {
        _projectExplorer = projectExplorer;
    }

    /// <summary>Dismisses the welcome overlay by executing the view model dismiss command.</summary>
    public void Dismiss()
    {
        ((ICommand)_projectExplorer.DismissWelcomeOverlayCommand).Execute(null);
    }
}
