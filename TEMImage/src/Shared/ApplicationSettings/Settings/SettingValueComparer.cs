/*
 * Reports whether two objects of the given type differ by reading their public instance properties
 * through reflection and returning true at the first mismatch. Simple values are compared with
 * Equals, collections element by element in order, and any other property value by recursing with
 * the property's declared type. Identical references or two nulls count as equal, and a single
 * null counts as different.
 */
using System.Collections;
using System.Reflection;
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Shared.ApplicationSettings.Settings;

internal static class SettingValueComparer
{
    internal static bool HasDifferences(object a, object b, Type type)
    {
        if (ReferenceEquals(a, b))
            return false;

        if (a == null || b == null)
            return true;

        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        // When any public property carries a setting attribute, only those marked properties are
        // compared; a type with no marked properties has every readable public property compared.
        var hasPersistedProperties = properties.Any(IsPersistedSettingProperty);

        foreach (var property in properties)
        {
            if (!property.CanRead)
                continue;

            if (hasPersistedProperties && !IsPersistedSettingProperty(property))
                continue;

            var aValue = property.GetValue(a);
            var bValue = property.GetValue(b);
            if (aValue == null && bValue == null)
                continue;

            if (aValue == null || bValue == null)
                return true;

            var propertyType = property.PropertyType;

            // Avalonia Color, DateTime and enums are grouped with primitives because Equals on
            // them compares by value.
            if (propertyType.IsPrimitive
                || propertyType == typeof(string)
                || propertyType == typeof(decimal)
                || propertyType == typeof(Avalonia.Media.Color)
                || propertyType == typeof(DateTime)
                || propertyType.IsEnum)
            {
                if (!Equals(aValue, bValue))
                    return true;
            }
            else if (typeof(IEnumerable).IsAssignableFrom(propertyType) && propertyType != typeof(string))
            {
                if (EnumerablesDiffer((IEnumerable)aValue, (IEnumerable)bValue))
                    return true;
            }
            else if (propertyType.IsClass || propertyType.IsValueType)
            {
                if (HasDifferences(aValue, bValue, propertyType))
                    return true;
            }
        }

        return false;
    }

    private static bool IsPersistedSettingProperty(PropertyInfo property)
    {
        return Attribute.IsDefined(property, typeof(AppSettingValueAttribute))
            || Attribute.IsDefined(property, typeof(AppSettingsCategoryAttribute));
    }

    private static bool EnumerablesDiffer(IEnumerable a, IEnumerable b)
    {
        var aEnumerator = a.GetEnumerator();
        var bEnumerator = b.GetEnumerator();

        while (aEnumerator.MoveNext())
        {
            if (!bEnumerator.MoveNext())
                return true;

            if (!Equals(aEnumerator.Current, bEnumerator.Current))
                return true;
        }

        // When a runs out first, any element left in b still means a difference; for example [1,2]
        // against [1,2,3] returns true.
        return bEnumerator.MoveNext();
    }
}
