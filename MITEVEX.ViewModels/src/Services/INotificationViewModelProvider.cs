/*
 * Describes a named source of update counts and per-second rates, with optional process stats.
 */
using VirtualGrid.Avalonia.ViewModels;

namespace MITEVEX.ViewModels.Services;

public interface INotificationViewModelProvider
{
    string Name { get; }
    bool IncludeProcessStats { get; set; }

    int? SecondsRecording { get; }

    float Updates { get; }

    float GetUpdatesPerSecond();
}
