/*
 * Keeps per-grid-set opacity overrides in memory and falls back to the configured default for grid
 * sets without one. Setting a value clamps it, stores it and announces it through both the
 * OpacityChanged event and the application event system. All overrides are dropped when the
 * workspace path changes.
 */
using System.Collections.Concurrent;
using TEMImage.Features.MeanResistivityMaps.Settings;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Contracts.MeanResistivityMaps;
using TEMImage.Shared.Contracts.Workspace;
using TEMImage.Shared.Events.Events.Map;
using TEMImage.Shared.Events.Interfaces;

namespace TEMImage.Features.MeanResistivityMaps.Service;

public sealed class ResistivityMapOpacityService : IResistivityMapOpacityContract, IDisposable
{
    private readonly ISettingReader<MeanResistivityMapsSettings> _settings;
    private readonly IEventSystem _events;
    private readonly ConcurrentDictionary<long, float> _gridSetOpacities = new();

    public ResistivityMapOpacityService(
        ISettingReader<MeanResistivityMapsSettings> settings,
        IEventSystem events,
        IWorkspacePathProviderContract workspacePath)
    {
        _settings = settings;
        _events = events;

        // Opacity overrides are in-memory per-session; drop them when the workspace
        // changes so the new workspace falls back to the settings default.
        workspacePath.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IWorkspacePathProviderContract.CurrentPath))
            {
                _gridSetOpacities.Clear();
            }
        };
    }

    public event Action<long, float>? OpacityChanged;

    /// <summary>
    /// Evaluated from the settings on each access rather than stored, and used for every grid set
    /// that has no override.
    /// </summary>
    public float DefaultOpacity => (float)_settings.Value.Opacity;

    public float GetOpacity(long gridSetId)
    {
        return _gridSetOpacities.TryGetValue(gridSetId, out var opacity) ? opacity : DefaultOpacity;
    }

    public void SetOpacity(long gridSetId, float opacity)
    {
        // Out-of-range input is clamped before it is stored and announced; for example, 1.4
        // becomes 1 and -0.2 becomes 0.
        float clamped = Math.Clamp(opacity, 0f, 1f);
        _gridSetOpacities[gridSetId] = clamped;
        RaiseOpacityChanged(gridSetId, clamped);
    }

    public void ClearOpacity(long gridSetId)
    {
        // Removes the override without raising any change event; an unknown id is ignored, and
        // later reads return DefaultOpacity.
        _gridSetOpacities.TryRemove(gridSetId, out _);
    }

    private void RaiseOpacityChanged(long gridSetId, float opacity)
    {
        // Local subscribers are notified first, and then the same id and clamped value are raised
        // as a ResistivityMapOpacityChangedEvent.
        OpacityChanged?.Invoke(gridSetId, opacity);
        _events.Raise(new ResistivityMapOpacityChangedEvent(gridSetId, opacity));
    }

    public void Dispose()
    {
    }
}
