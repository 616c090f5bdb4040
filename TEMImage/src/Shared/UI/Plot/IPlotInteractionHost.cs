using CommunityToolkit.Mvvm.Input;

namespace TEMImage.Shared.UI.Plot;

/// <summary>The commands a plot's standard-deviation menu calls on the plot it belongs to.</summary>
public interface IPlotInteractionHost
{
    IAsyncRelayCommand AddStdCommand { get; }
    IAsyncRelayCommand ResetStdCommand { get; }
}
