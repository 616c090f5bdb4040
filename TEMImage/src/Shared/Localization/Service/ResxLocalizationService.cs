/*
 * Resolves localized strings by key from a stack of resource managers, starting with the app's own
 * Resources and any added on top, each looked up in a culture the service holds. Changing that
 * culture also retargets the shared Resources class and raises CultureChanged so listeners can
 * refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using TEMImage.Lang;
using TEMImage.Shared.Localization.Interfaces;

namespace TEMImage.Shared.Localization.Service;

public sealed class ResxLocalizationService : ILocalizationService
{
    private readonly List<ResourceManager> _resourceManagers = [];
    private CultureInfo _culture = CultureInfo.CurrentUICulture;

    public ResxLocalizationService()
    {
        _resourceManagers.Add(Resources.ResourceManager);
    }

    /// <summary>
    /// A missing key yields the key itself, so an untranslated entry shows its key instead of
    /// failing.
    /// </summary>
    public string this[string key] => Resolve(key) ?? key;

    public string GetString(string key, params object[] args)
    {
        string? value = Resolve(key) ?? key;
        // Formatting runs only when arguments are given, so a string with literal braces passes
        // through untouched when called without them.
        return args.Length > 0 ? string.Format(_culture, value, args) : value;
    }

    public CultureInfo CurrentCulture
    {
        get => _culture;
        set
        {
            if (_culture.Equals(value))
            {
                return;
            }

            _culture = value;
            // Switching Resources.Culture as well makes code that reads the generated Resources
            // properties directly follow the same language.
            Resources.Culture = value;
            CultureChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? CultureChanged;

    public void AddResourceManager(ResourceManager resourceManager)
    {
        ArgumentNullException.ThrowIfNull(resourceManager);
        _resourceManagers.Add(resourceManager);
    }

    private string? Resolve(string key)
    {
        // Walks from the last added manager back to the first, so a manager added later overrides
        // keys also defined in the built-in Resources.
        for (int i = _resourceManagers.Count - 1; i >= 0; i--)
        {
            string? value = _resourceManagers[i].GetString(key, _culture);
            if (value is not null)
            {
                return value;
            }
        }
        return null;
    }
}
