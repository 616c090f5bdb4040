/*
 * Declares a private three-value enum, nested in the view model, that reports whether a project
 * rename succeeded, clashed or found nothing.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using TEMImage.Shared.UI.Abstractions;

namespace TEMImage.Features.Projects.Presentation.ViewModels;

public partial class ProjectExplorerViewModel : ObservableObject, IProjectExplorerHostViewModel, IDisposable
{

    private enum ProjectRenameResult
    {
        Renamed,
        DuplicateName,
        NotFound
    }
}
