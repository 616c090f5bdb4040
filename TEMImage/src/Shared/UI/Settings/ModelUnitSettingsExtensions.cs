/*
 * Reads the configured model unit from a given setting reader or from the service locator. It also
 * turns the reader's PropertyChanged events into a callback that fires only when the unit actually
 * differs. The subscription records the unit at creation, compares each new Value with the last
 * one reported, and detaches its handler on the first Dispose.
 */
using System;
using System.ComponentModel;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Types;
using TEMImage.Shared.Utilities;

namespace TEMImage.Shared.UI.Settings;

public static class ModelUnitSettingsExtensions
{
    /// <summary>
    /// Both a null reader and a null Value yield default(ModelUnit).
    /// </summary>
    public static ModelUnit CurrentModelUnit(this ISettingReader<ModelUnitSettings>? settings)
        => settings?.Value?.ModelUnit ?? default;

    public static ModelUnit CurrentModelUnitFromServiceLocator()
    {
        // When no reader is registered, Resistivity is returned explicitly.
        if (!ServiceLocator.TryGet<ISettingReader<ModelUnitSettings>>(out var settings))
            return ModelUnit.Resistivity;
        return settings.CurrentModelUnit();
    }

    /// <summary>
    /// Fires <paramref name="onChanged"/> only when <see cref="ModelUnit"/> actually changes,
    /// by subscribing to <see cref="INotifyPropertyChanged.PropertyChanged"/> on the reader and
    /// reacting to changes of <see cref="ISettingReader{TValue}.Value"/>.
    /// </summary>
    public static IDisposable SubscribeModelUnitChanged(
        this ISettingReader<ModelUnitSettings> settings,
        Action<ModelUnit> onChanged)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(onChanged);
        return new ModelUnitSubscription(settings, onChanged);
    }

    private sealed class ModelUnitSubscription : IDisposable
    {
        private readonly ISettingReader<ModelUnitSettings> _settings;
        private readonly Action<ModelUnit> _onChanged;
        private ModelUnit _lastUnit;
        private bool _disposed;

        public ModelUnitSubscription(ISettingReader<ModelUnitSettings> settings, Action<ModelUnit> onChanged)
        {
            _settings = settings;
            _onChanged = onChanged;
            // The unit is captured before the handler is attached, so the first event is compared
            // with the unit at subscription time and is not reported unconditionally.
            _lastUnit = settings.CurrentModelUnit();
            _settings.PropertyChanged += OnSettingsChanged;
        }

        private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only changes to Value matter, and the _disposed check ignores any event that still
            // reaches the handler after disposal.
            if (_disposed || e.PropertyName != nameof(ISettingReader<ModelUnitSettings>.Value))
                return;
            var current = _settings.CurrentModelUnit();
            if (current == _lastUnit)
                return;
            _lastUnit = current;
            _onChanged(current);
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _settings.PropertyChanged -= OnSettingsChanged;
        }
    }
}
