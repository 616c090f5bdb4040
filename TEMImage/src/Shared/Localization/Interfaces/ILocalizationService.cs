using System;
using System.Globalization;
using System.Resources;

namespace TEMImage.Shared.Localization.Interfaces;

/// <summary>Looks up the program's texts by key in the current language.</summary>
public interface ILocalizationService
{
    string this[string key] { get; }
    string GetString(string key, params object[] args);
    CultureInfo CurrentCulture { get; set; }
    event EventHandler? CultureChanged;
    void AddResourceManager(ResourceManager resourceManager);
}
