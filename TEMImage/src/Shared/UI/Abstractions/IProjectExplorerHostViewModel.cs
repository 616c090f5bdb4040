using CommunityToolkit.Mvvm.Input;

namespace TEMImage.Shared.UI.Abstractions;

/// <summary>The project explorer as its dock sees it.</summary>
public interface IProjectExplorerHostViewModel
{
    IAsyncRelayCommand AddProjectCommand { get; }
}
