using Avalonia;
using CommunityToolkit.Mvvm.Input;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Shared.UI.Abstractions;

/// <summary>The sounding plot as the dock, the sounding plot service and the plot selection drive it.</summary>
public interface ISoundingPlotHostViewModel
{
    int ProjectId { get; set; }
    SourceType SelectionSource { get; set; }
    string StationIdsText { get; set; }
    string RawDataIdsText { get; set; }
    string? SelectedMoment { get; set; }
    bool ShowLow { get; set; }
    bool ShowHigh { get; set; }
    bool IsShowingDataFit { get; }
    IAsyncRelayCommand PlotCommand { get; }
    IAsyncRelayCommand DisableSelectedCommand { get; }
    IAsyncRelayCommand EnableSelectedCommand { get; }
    KeyboardShortcutSettings KeyboardShortcuts { get; }
    void SetInteractionMode(bool isInteracting);
    bool SelectPointsInScreenRect(Rect screenRect);
    void ClearSelection();
}
