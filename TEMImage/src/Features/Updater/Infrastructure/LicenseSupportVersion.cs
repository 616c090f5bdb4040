/*
 * Turns a support expiry date into the highest release version the license covers: the expiry year
 * and its quarter, with the largest possible patch.
 */
using Velopack;

namespace TEMImage.Features.Updater.Infrastructure;

internal static class LicenseSupportVersion
{
    public static SemanticVersion CalculateMaximumSupportedVersion(
        DateTime supportExpiry,
        SemanticVersion? currentVersion)
    {
        int major = supportExpiry.Year;
        // For installed versions below 1000 the year is cut to two digits, e.g. 2025 becomes 25; a
        // null version keeps 2025.
        if (currentVersion is not null && currentVersion.Major < 1000)
        {
            major %= 100;
        }

        // Months 1–3 give quarter 1, and 10–12 give 4; August gives (8 + 2) / 3 = 3.
        int minor = (supportExpiry.Month + 2) / 3;

        return new SemanticVersion(major, minor, int.MaxValue);
    }
}
