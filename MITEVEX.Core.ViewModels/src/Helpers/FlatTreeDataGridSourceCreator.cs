/*
 * Builds a flat TreeDataGrid source from a list of plain objects, with one text column per public
 * property of T found by reflection. Each cell is produced by GetValue, which turns the property
 * value into text. Strings and enums are shown as they are. A collection with more than three
 * elements becomes a count plus its element type name, found by GetEnumerableElementType, and a
 * shorter collection is joined with '|'. A null value shows as "NULL".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TreeDataGridCore;
using TreeDataGridCore.Models;

namespace MITEVEX.Core.ViewModels.Helpers;

public static class FlatTreeDataGridSourceCreator
{
    public static FlatTreeDataGridSource<T> CreateFlatTreeDataGridSourceFromPoco<T>(List<T> collection) where T: class
    {
        var source = new FlatTreeDataGridSource<T>(collection);

        var properties = typeof(T).GetProperties();
        foreach (var prop in properties)
        {
            // Each loop pass captures its own prop, so every column's lambda reads its own
            // property.
            source.Columns.Add(new TextColumn<T, string>(
                prop.Name, item => GetValue(prop, item)));
        }

        return source;
    }

    static string GetValue<T>(PropertyInfo prop, T item)
    {
        var value = prop.GetValue(item);
        // Strings are tested before IEnumerable because a string is also an IEnumerable of chars
        // and would otherwise be shown as its characters joined by '|'.
        if (value is string @string)
            return @string;
        if (value is Enum enumValue)
            return enumValue.ToString();
        if (value is IEnumerable enumerable)
        {
            var elements = enumerable.Cast<object>().ToList();
            int count = elements.Count();
            if (count > 3)
            {
                // For example, a List<int> of 5 items shows "5 Int32"; when no IEnumerable<>
                // interface is found, the name is empty and the text is "5 ".
                return $"{count} {GetEnumerableElementType(enumerable)?.Name ?? ""}";
            }

            // For example, [1, 2, 3] gives "1|2|3", and an empty collection gives an empty string.
            return string.Join('|', elements);
        }

        return value?.ToString() ?? "NULL";
    }

    private static Type? GetEnumerableElementType(IEnumerable enumerable)
    {
        return enumerable.GetType().GetInterfaces()
            .Where(t => t.IsGenericType &&
                        t.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            .Select(t => t.GetGenericArguments()[0])
            .FirstOrDefault();
    }
}
