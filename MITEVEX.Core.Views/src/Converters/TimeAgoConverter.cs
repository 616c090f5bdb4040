using System.Globalization;
using Avalonia.Data.Converters;

namespace MITEVEX.Core.Views.Converters;

/// <summary>
/// Shows a past time relative to now: "just now", "5 minutes ago", "1 day ago"; after 30 days
/// the date itself.
/// </summary>
public sealed class TimeAgoConverter : IValueConverter
{
    public static readonly TimeAgoConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        DateTimeOffset? time = value switch
        {
            DateTimeOffset offset => offset,
            DateTime dateTime => dateTime.Kind == DateTimeKind.Unspecified
                ? new DateTimeOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc))
                : new DateTimeOffset(dateTime),
            _ => null,
        };

        return time is null ? value?.ToString() : Describe(DateTimeOffset.UtcNow - time.Value, time.Value, culture);
    }

    internal static string Describe(TimeSpan age, DateTimeOffset time, CultureInfo culture)
    {
        if (age < TimeSpan.FromMinutes(1))
        {
            return "just now";
        }

        if (age < TimeSpan.FromHours(1))
        {
            return Plural((int)age.TotalMinutes, "minute");
        }

        if (age < TimeSpan.FromDays(1))
        {
            return Plural((int)age.TotalHours, "hour");
        }

        return age < TimeSpan.FromDays(30)
            ? Plural((int)age.TotalDays, "day")
            : time.ToLocalTime().ToString("d", culture);
    }

    private static string Plural(int count, string unit) => count == 1 ? $"1 {unit} ago" : $"{count} {unit}s ago";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
