/*
 * Small shared helpers: converting semantic versions between the NuGet and Velopack types,
 * estimating how many candles an Interval produces over a time range, and turning automation
 * conditions into notification text. The version conversions round-trip through the full version
 * string. GetExpectedResultCount relies on GetEstimatedTicks for the interval length. The
 * attribute only records a target Type for whatever reads it.
 */
using NuGet.Versioning;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Conditions.CreationParameters;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Velopack;

namespace MITEVEX.Models
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface,
                 AllowMultiple = true, // Allows applying multiple times (e.g., for multiple generated types)
                 Inherited = true)]
    public sealed class GenerateUpdateMethodAttribute : Attribute
    {
        public GenerateUpdateMethodAttribute(Type targetType)
        {
            TargetType = targetType;
        }

        public Type TargetType { get; }
    }

    public static class SWExtensions
    {
        /// <summary>
        /// Goes through ToFullString so prerelease and metadata labels carry across; Parse throws
        /// if the other library rejects the string.
        /// </summary>
        public static Velopack.SemanticVersion ToVelopackVersion(this NuGet.Versioning.SemanticVersion version) =>
            Velopack.SemanticVersion.Parse(version.ToFullString());

        public static NuGet.Versioning.SemanticVersion ToNuGetVersion(this Velopack.SemanticVersion version) =>
            NuGet.Versioning.SemanticVersion.Parse(version.ToFullString());

        /// <summary>
        /// The Try variants return false instead of throwing on a malformed string.
        /// </summary>
        public static bool TryToVelopackVersion(this string value, out Velopack.SemanticVersion version) =>
            Velopack.SemanticVersion.TryParse(value, out version);

        public static bool TryToNuGetVersion(this string value, out NuGet.Versioning.SemanticVersion version) =>
            NuGet.Versioning.SemanticVersion.TryParse(value, out version);

        /// <summary>
        /// Ceiling division, so a partial last interval still counts: 2h30m at OneHour gives (2.5h
        /// + 1h − 1 tick) / 1h = 3, and exactly 2h gives 2.
        /// </summary>
        public static int GetExpectedResultCount(this Interval interval, DateTime startTime, DateTime endTime)
        {
            long totalTicks = endTime.Ticks - startTime.Ticks;


            // Returning here also means an unknown interval does not throw when end is at or
            // before start.
            if (totalTicks <= 0)
                return 0; // No intervals can exist for non-positive time spans.

            long intervalTicks = GetEstimatedTicks(interval);

            // Calculate the number of intervals by rounding up using ceiling.
            return (int)((totalTicks + intervalTicks - 1) / intervalTicks);
        }

        /// <summary>
        /// Fixed-length approximations: a month is always 30 days and three months 90, so a 31-day
        /// span at OneMonth counts as 2 results.
        /// </summary>
        public static long GetEstimatedTicks(this Interval interval)
        {
            return interval switch
            {
                Interval.OneSecond => TimeSpan.TicksPerSecond,
                Interval.OneMinute => TimeSpan.TicksPerMinute,
                Interval.ThreeMinute => 3 * TimeSpan.TicksPerMinute,
                Interval.FiveMinute => 5 * TimeSpan.TicksPerMinute,
                Interval.TenMinute => 10 * TimeSpan.TicksPerMinute,
                Interval.FifteenMinute => 15 * TimeSpan.TicksPerMinute,
                Interval.ThirtyMinute => 30 * TimeSpan.TicksPerMinute,
                Interval.OneHour => TimeSpan.TicksPerHour,
                Interval.TwoHours => 2 * TimeSpan.TicksPerHour,
                Interval.FourHours => 4 * TimeSpan.TicksPerHour,
                Interval.SixHours => 6 * TimeSpan.TicksPerHour,
                Interval.EightHours => 8 * TimeSpan.TicksPerHour,
                Interval.TwelveHours => 12 * TimeSpan.TicksPerHour,
                Interval.OneDay => TimeSpan.TicksPerDay,
                Interval.TwoDays => 2 * TimeSpan.TicksPerDay,
                Interval.ThreeDays => 3 * TimeSpan.TicksPerDay,
                Interval.OneWeek => 7 * TimeSpan.TicksPerDay,
                Interval.OneMonth => 30 * TimeSpan.TicksPerDay,
                Interval.ThreeMonths => 90 * TimeSpan.TicksPerDay,
                _ => throw new ArgumentOutOfRangeException(nameof(interval), interval, "Unknown interval."),
            };
        }

        /// <summary>
        /// Message notifications start with the automation name and a colon, with no separator
        /// before the first condition. Each condition's short text is followed by
        /// Environment.NewLine, so non-empty output ends with a newline. With no conditions, the
        /// result is just "Name:" or an empty string.
        /// </summary>
        public static string BuildNotificationMessage(this AutomationParameters automationParameters, NotificationType notificationType)
        {
            StringBuilder sb = new StringBuilder();
            if (notificationType == NotificationType.Message)
                sb.Append($"{automationParameters.Name}:");

            foreach (var condition in automationParameters.ConditionParameters)
            {
                sb.Append(condition.GetShortMessage());
                sb.Append(Environment.NewLine);
            }

            string message = sb.ToString();
            if (notificationType == NotificationType.Webhook)
                message = JsonSerializer.Serialize(new { Text = message });

            return message;
        }
    }
}
