/*
 * Reflection helpers that read the feature, category and value attributes on settings types and
 * their properties to produce display names, descriptions, setting names and developer flags.
 * Names and descriptions are built from the attribute's literal text, or the type or property
 * name, together with its localization key, and handed to SettingsLocalization along with the type
 * or property. Property lookups check the category attribute before the value attribute, so a
 * property carrying both is treated as a category. Some helpers throw ArgumentException when the
 * type lacks AppSettingsFeatureAttribute, while others return null, false or a fallback instead.
 */
using System;
using System.Reflection;
using TEMImage.Shared.Localization.Service;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.ApplicationSettings.Attributes;

[AttributeUsage(AttributeTargets.Class)]  // Only allows classes to be decorated
public class AppSettingsFeatureAttribute : Attribute
{
    public string? FeatureName { get; init; }
    public string? Description { get; init; }
    public string? FeatureNameKey { get; init; }
    public string? DescriptionKey { get; init; }
    public string? ConductivityFeatureNameKey { get; init; }
    public string? ConductivityDescriptionKey { get; init; }
    public string? Icon { get; init; }
    public bool DeveloperSetting { get; init; }
    public bool ExcludeFromPreferences { get; init; }
    public bool AllowRestoreDefaults { get; init; }
    public string? PreferencesPage { get; init; }
    public int PreferencesPageOrder { get; init; }
}

/// <summary>
/// Every member reads the attribute afresh through GetCustomAttribute on each call, so results
/// always reflect the declared attributes and nothing is cached here.
/// </summary>
public static class AppSettingTypeExtensions
{
    /// <summary>
    /// Throws when the feature attribute is missing; otherwise the literal FeatureName, or the type
    /// name when that is null, is passed as the fallback text with the optional key.
    /// </summary>
    public static string GetFeatureDisplayName(this Type type)
    {
        AppSettingsFeatureAttribute? attr = type.GetCustomAttribute<AppSettingsFeatureAttribute>();
        if (attr == null)
        {
            throw new ArgumentException("Type must be decorated with AppSettingsFeatureAttribute");
        }
        return SettingsLocalization.GetFeatureDisplayName(
            type,
            attr.FeatureName ?? type.Name,
            attr.FeatureNameKey);
    }

    /// <summary>
    /// Unlike the display-name lookup this never throws: a type without the attribute passes null
    /// text and a null key through to SettingsLocalization.
    /// </summary>
    public static string? GetDescription(this Type type)
    {
        AppSettingsFeatureAttribute? attr = type.GetCustomAttribute<AppSettingsFeatureAttribute>();
        return SettingsLocalization.GetFeatureDescription(
            type,
            attr?.Description,
            attr?.DescriptionKey);
    }

    /// <summary>
    /// Calls the single-argument overload first, so a type without the feature attribute throws
    /// here even when a conductivity key would apply. The conductivity key is used only when the
    /// unit is Conductivity and the key is not blank, with the default name as the fallback; every
    /// other unit gets the default name unchanged.
    /// </summary>
    public static string GetFeatureDisplayName(this Type type, ModelUnit modelUnit)
    {
        string defaultDisplayName = type.GetFeatureDisplayName();
        AppSettingsFeatureAttribute? attr = type.GetCustomAttribute<AppSettingsFeatureAttribute>();
        string? conductivityKey = attr?.ConductivityFeatureNameKey;

        return modelUnit == ModelUnit.Conductivity && !string.IsNullOrWhiteSpace(conductivityKey)
            ? SettingsLocalization.Resolve(conductivityKey, defaultDisplayName)
            : defaultDisplayName;
    }

    /// <summary>
    /// Same selection as the display-name overload, but the base lookup tolerates a missing
    /// attribute, so this returns the default description, possibly null, instead of throwing.
    /// </summary>
    public static string? GetDescription(this Type type, ModelUnit modelUnit)
    {
        string? defaultDescription = type.GetDescription();
        AppSettingsFeatureAttribute? attr = type.GetCustomAttribute<AppSettingsFeatureAttribute>();
        string? conductivityKey = attr?.ConductivityDescriptionKey;

        return modelUnit == ModelUnit.Conductivity && !string.IsNullOrWhiteSpace(conductivityKey)
            ? SettingsLocalization.ResolveOptional(conductivityKey, defaultDescription)
            : defaultDescription;
    }

    public static bool IsDeveloperSetting(this Type type)
    {
        AppSettingsFeatureAttribute? attr = type.GetCustomAttribute<AppSettingsFeatureAttribute>();
        return attr?.DeveloperSetting ?? false;
    }

    /// <summary>
    /// Returns the raw FeatureName or type name without any localization, giving the same result as
    /// Feature below; both throw when the attribute is missing.
    /// </summary>
    public static string GetFeatureSettingName(this Type type)
    {
        AppSettingsFeatureAttribute? attr = type.GetCustomAttribute<AppSettingsFeatureAttribute>();
        if (attr == null)
        {
            throw new ArgumentException("Type must be decorated with AppSettingsFeatureAttribute");
        }
        return attr.FeatureName ?? type.Name;
    }

    public static string Feature(this Type type)
    {
        AppSettingsFeatureAttribute? attr = type.GetCustomAttribute<AppSettingsFeatureAttribute>();
        if (attr == null)
        {
            throw new ArgumentException("Type must be decorated with AppSettingsFeatureAttribute");
        }
        return attr.FeatureName ?? type.Name;
    }

    public static bool IsFeatureSetting(this Type type)
    {
        return type.GetCustomAttribute<AppSettingsFeatureAttribute>() != null;
    }

    public static bool IsCategorySetting(this PropertyInfo property)
    {
        return property.GetCustomAttribute<AppSettingsCategoryAttribute>() != null;
    }

    /// <summary>
    /// Gets the display name for a property, falling back to the property name if no attribute is found.
    /// </summary>
    public static string GetDisplayName(this PropertyInfo prop)
    {
        // The category attribute is checked first, so a property marked as both a category and a
        // value takes its name from the category text and key.
        AppSettingsCategoryAttribute? catAttr = prop.GetCustomAttribute<AppSettingsCategoryAttribute>();
        if (catAttr != null)
        {
            return SettingsLocalization.GetCategoryDisplayName(
                prop,
                catAttr.CategoryName ?? prop.Name,
                catAttr.CategoryNameKey);
        }

        AppSettingValueAttribute? valueAttr = prop.GetCustomAttribute<AppSettingValueAttribute>();
        if (valueAttr != null)
        {
            return SettingsLocalization.GetPropertyDisplayName(
                prop,
                valueAttr.DisplayName ?? prop.Name,
                valueAttr.DisplayNameKey);
        }

        // Reached only when the property has neither attribute, so the plain property name is
        // shown untranslated.
        return prop.Name;
    }

    /// <summary>
    /// Gets the description for a property, falling back to null if not found.
    /// </summary>
    public static string? GetDescription(this PropertyInfo prop)
    {
        // Check category attribute first
        AppSettingsCategoryAttribute? catAttr = prop.GetCustomAttribute<AppSettingsCategoryAttribute>();
        if (catAttr != null)
        {
            return SettingsLocalization.GetCategoryDescription(
                prop,
                catAttr.Description,
                catAttr.DescriptionKey);
        }

        // Fall back to value attribute
        AppSettingValueAttribute? valueAttr = prop.GetCustomAttribute<AppSettingValueAttribute>();
        if (valueAttr != null)
        {
            return SettingsLocalization.GetPropertyDescription(
                prop,
                valueAttr.Description,
                valueAttr.DescriptionKey);
        }

        // Null means the property has neither attribute; a property with an attribute still gets
        // whatever SettingsLocalization returns for a null description.
        return null;
    }

    /// <summary>
    /// Gets the enable property name specified in the AppSettingsCategoryAttribute, or null if not specified.
    /// </summary>
    public static string? GetEnablePropertyName(this PropertyInfo prop)
    {
        AppSettingsCategoryAttribute? catAttr = prop.GetCustomAttribute<AppSettingsCategoryAttribute>();
        // EnableProperty defaults to an empty string, so this is null only when the category
        // attribute is absent; an attribute without EnableProperty set yields an empty string.
        return catAttr?.EnableProperty ?? null;
    }

    /// <summary>
    /// Determines if a property is marked as a developer setting.
    /// </summary>
    public static bool IsDeveloperSetting(this PropertyInfo prop)
    {
        if (prop == null) return false;

        // Check category attribute first
        AppSettingsCategoryAttribute? catAttr = prop.GetCustomAttribute<AppSettingsCategoryAttribute>();
        // When a category attribute is present its DeveloperCategory decides alone, even when
        // false, and any value attribute on the same property is not consulted.
        if (catAttr != null)
            return catAttr.DeveloperCategory;

        // Fall back to value attribute
        AppSettingValueAttribute? valueAttr = prop.GetCustomAttribute<AppSettingValueAttribute>();
        return valueAttr?.DeveloperSetting ?? false;
    }

    /// <summary>
    /// Gets the AppSettingValueAttribute from a property by name.
    /// </summary>
    public static AppSettingValueAttribute GetSubSettingAttribute(this Type setting, string propertyName)
    {
        // Type.GetProperty with no binding flags finds only public properties, so a non-public
        // property counts as not found and raises the first ArgumentException.
        PropertyInfo? prop = setting.GetProperty(propertyName);
        if (prop == null)
            throw new ArgumentException("Property " + propertyName + " not found in " + setting.Name);

        AppSettingValueAttribute? attr = prop.GetCustomAttribute<AppSettingValueAttribute>();
        if (attr == null)
            throw new ArgumentException("Property must be decorated with AppSettingValueAttribute");

        return attr;
    }
}
