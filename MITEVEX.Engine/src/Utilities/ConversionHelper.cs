using System.Globalization;

namespace MITEVEX.Engine.Utilities;

/// <summary>
/// Turns raw values (database fields, plain-text web responses) into typed ones, with the
/// invariant culture.
/// </summary>
public static class ConversionHelper
{
    /// <summary>
    /// Null and DBNull give default(T). Anything else that cannot be converted throws.
    /// </summary>
    public static T ParseInto<T>(object? value)
    {
        if (value == null || value == DBNull.Value)
        {
            return default!;
        }
        if (value is T typed)
        {
            return typed;
        }
        var targetType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        if (targetType.IsEnum)
        {
            return (T)Enum.Parse(targetType, Convert.ToString(value, CultureInfo.InvariantCulture)!, true);
        }
        if (targetType == typeof(Guid))
        {
            return (T)(object)Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!);
        }
        return (T)Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
    }

    public static bool TryParseInto<T>(string? value, out T result)
    {
        try
        {
            result = ParseInto<T>(value);
            return true;
        }
        catch (Exception)
        {
            result = default!;
            return false;
        }
    }
}
