/*
 * Builds display names and descriptions for settings features, categories, sections, properties
 * and enum members from the shared Resources table. Each lookup either uses an explicit key or
 * derives one from type and member names, such as Settings_LanguageSettings_Language_DisplayName,
 * and falls back to the given text or the bare name when the entry is missing or blank. Lookups
 * use Resources.Culture when it is set, otherwise the current UI culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TEMImage.Lang;
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Shared.Localization.Service;

public static class SettingsLocalization
{
    public static string Resolve(string resourceKey, string fallback)
    {
        string? value = Resources.ResourceManager.GetString(resourceKey, CurrentCulture);
        // Blank or whitespace-only entries count as missing, so an empty resource row still shows
        // the fallback rather than nothing.
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    /// <summary>
    /// Same as Resolve but the fallback may be null, for descriptions that are allowed to be
    /// absent.
    /// </summary>
    public static string? ResolveOptional(string resourceKey, string? fallback)
    {
        string? value = Resources.ResourceManager.GetString(resourceKey, CurrentCulture);
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    public static string GetFeatureDisplayName(Type type, string? fallback = null, string? explicitKey = null)
    {
        // An explicit key replaces the derived one entirely; the derived key is not tried when the
        // explicit one has no entry.
        if (!string.IsNullOrWhiteSpace(explicitKey))
        {
            return Resolve(explicitKey!, fallback ?? type.Name);
        }

        return Resolve($"Settings_{type.Name}_FeatureName", fallback ?? type.Name);
    }

    public static string? GetFeatureDescription(Type type, string? fallback = null, string? explicitKey = null)
    {
        if (!string.IsNullOrWhiteSpace(explicitKey))
        {
            return ResolveOptional(explicitKey!, fallback);
        }

        return ResolveOptional($"Settings_{type.Name}_FeatureDescription", fallback);
    }

    public static string GetCategoryDisplayName(PropertyInfo property, string? fallback = null, string? explicitKey = null)
    {
        if (!string.IsNullOrWhiteSpace(explicitKey))
        {
            return Resolve(explicitKey!, fallback ?? property.Name);
        }

        // With no declaring type the name segment is empty, giving for example
        // Settings__Level_CategoryName.
        return Resolve($"Settings_{property.DeclaringType?.Name}_{property.Name}_CategoryName", fallback ?? property.Name);
    }

    public static string GetSectionDisplayName(Type declaringType, string sectionId, string? fallback = null)
    {
        return Resolve($"Settings_{declaringType.Name}_Section_{sectionId}_DisplayName", fallback ?? sectionId);
    }

    public static string? GetCategoryDescription(PropertyInfo property, string? fallback = null, string? explicitKey = null)
    {
        if (!string.IsNullOrWhiteSpace(explicitKey))
        {
            return ResolveOptional(explicitKey!, fallback);
        }

        return ResolveOptional($"Settings_{property.DeclaringType?.Name}_{property.Name}_CategoryDescription", fallback);
    }

    public static string GetPropertyDisplayName(PropertyInfo property, string? fallback = null, string? explicitKey = null)
    {
        if (!string.IsNullOrWhiteSpace(explicitKey))
        {
            return Resolve(explicitKey!, fallback ?? property.Name);
        }

        return Resolve($"Settings_{property.DeclaringType?.Name}_{property.Name}_DisplayName", fallback ?? property.Name);
    }

    public static string? GetPropertyDescription(PropertyInfo property, string? fallback = null, string? explicitKey = null)
    {
        if (!string.IsNullOrWhiteSpace(explicitKey))
        {
            return ResolveOptional(explicitKey!, fallback);
        }

        return ResolveOptional($"Settings_{property.DeclaringType?.Name}_{property.Name}_Description", fallback);
    }

    /// <summary>Displayable enum label. Supports any enum with a backing Resources key `Settings_{EnumName}_{MemberName}`.</summary>
    public static string GetEnumDisplayName(Type enumType, object value)
    {
        // Nullable enum types are unwrapped so a property typed as AppLanguage? looks up the same
        // keys as AppLanguage.
        Type actualEnumType = Nullable.GetUnderlyingType(enumType) ?? enumType;
        string? name = Enum.GetName(actualEnumType, value);
        // A value with no named member, such as a cast integer 5, falls back to its ToString text,
        // and that text also becomes the key suffix, here Settings_{Enum}_5.
        string fallback = name ?? value.ToString() ?? string.Empty;
        return Resolve($"Settings_{actualEnumType.Name}_{fallback}", fallback);
    }

    /// <summary>Returns the localized display pairs for an enum type, in declaration order. Includes nullable wrappers too.</summary>
    public static IReadOnlyList<EnumOption> GetEnumOptions(Type enumType)
    {
        Type actualEnumType = Nullable.GetUnderlyingType(enumType) ?? enumType;
        // Each option pairs the raw value with its localized name, so a picker can bind Value
        // while showing DisplayName.
        return Enum.GetValues(actualEnumType)
            .Cast<object>()
            .Select(value => new EnumOption(value, GetEnumDisplayName(actualEnumType, value)))
            .ToList();
    }

    /// <summary>
    /// Resources.Culture stays null until something assigns it, as the localization service's
    /// culture setter does, so lookups otherwise follow the thread's UI culture.
    /// </summary>
    private static CultureInfo CurrentCulture => Resources.Culture ?? CultureInfo.CurrentUICulture;

    public sealed record EnumOption(object Value, string DisplayName)
    {
        /// <summary>
        /// Returning the localized name lets controls that display items through ToString show it
        /// without extra binding.
        /// </summary>
        public override string ToString() => DisplayName;
    }
}
