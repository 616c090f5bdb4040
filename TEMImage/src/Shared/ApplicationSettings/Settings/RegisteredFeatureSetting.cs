/*
 * Marks a feature type as registered: each instance logs the type's name at debug level when
 * constructed and reports the type through GetFeatureType.
 */
using System;
using Microsoft.Extensions.Logging;
using TEMImage.Shared.ApplicationSettings.Interfaces;

namespace TEMImage.Shared.ApplicationSettings.Settings
{
    public class RegisteredFeatureSetting<T>:IRegisterdFeatureSettings
    {
        private ILogger<RegisteredFeatureSetting<T>> _logger;

        public RegisteredFeatureSetting(ILogger<RegisteredFeatureSetting<T>> logger)
        {
            _logger = logger;
            _logger.LogDebug("Registered feature setting {SettingType}", typeof(T).Name);
        }

        public Type GetFeatureType()
        {
            return typeof(T);
        }
    }
}
