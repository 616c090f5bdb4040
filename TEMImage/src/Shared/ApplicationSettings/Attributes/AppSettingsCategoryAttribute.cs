using System;
using System.Reflection;
using TEMImage.Shared.Localization.Service;

namespace TEMImage.Shared.ApplicationSettings.Attributes;

/// <summary>
/// Marks a settings group, either as a class or as a property that holds one. EnableProperty names
/// a property, and is empty when none is set.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
public class AppSettingsCategoryAttribute : Attribute
{
    public string? CategoryName { get; init; }
    public string? Description { get; init; }
    public string? CategoryNameKey { get; init; }
    public string? DescriptionKey { get; init; }
    public bool DeveloperCategory { get; init; }
    public string EnableProperty { get; init; } = string.Empty;
}

public static class AppSettingsCategoryExtensions
{
    /// <summary>
    /// Gets the display name for a category, falling back to the type name if no attribute is found.
    /// </summary>
    public static string Category(this Type type)
    {
        var attribute = type.GetCustomAttribute<AppSettingsCategoryAttribute>();
        // Uses the literal CategoryName with no localisation, falling back to the type name.
        return attribute?.CategoryName ?? type.Name;
    }

    /// <summary>
    /// Determines if a type should be treated as a preference category.
    /// </summary>
    public static bool IsCategory(this Type type)
    {
        return type.GetCustomAttribute<AppSettingsCategoryAttribute>() != null;
    }

    /// <summary>
    /// Determines if a property should be treated as a preference category.
    /// </summary>
    public static bool IsCategory(this PropertyInfo property)
    {
        return property.GetCustomAttribute<AppSettingsCategoryAttribute>() != null;
    }

    /// <summary>
    /// Gets the description for a property, falling back to an empty string if no description is found.
    /// </summary>
    public static string CategoryDescription(this PropertyInfo prop)
    {
        AppSettingsCategoryAttribute? attr = prop.GetCustomAttribute<AppSettingsCategoryAttribute>();
        // Returns the raw Description, not the localised one, or an empty string.
        return attr?.Description ?? "";
    }

    /// <summary>
    /// Determines if a property is marked as a developer setting.
    /// </summary>
    public static bool IsDeveloperCategory(this PropertyInfo prop)
    {
        AppSettingsCategoryAttribute? attr = prop.GetCustomAttribute<AppSettingsCategoryAttribute>();
        return attr?.DeveloperCategory ?? false;
    }
}
