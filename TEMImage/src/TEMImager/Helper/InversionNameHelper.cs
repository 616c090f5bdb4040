/*
 * Builds names for inversion results: a prefix chosen from a constraint code, a default name of
 * that prefix plus the local time, and a check that a typed name, once trimmed, holds only ASCII
 * letters, digits and underscores.
 */
using System;
using System.Text.RegularExpressions;

namespace TEMImager.Helper
{
    internal static class InversionNameHelper
    {
        private static readonly Regex ValidNameRegex = new Regex("^[A-Za-z0-9_]+$", RegexOptions.Compiled);

        public static string DeterminePrefix(string? constraintCode)
        {
            const string defaultPrefix = "INV";
            var normalized = constraintCode?.Trim();
            if (string.IsNullOrEmpty(normalized)) return defaultPrefix;
            if (string.Equals(normalized, "SCI", StringComparison.OrdinalIgnoreCase)) return "SCI";
            if (string.Equals(normalized, "LCI", StringComparison.OrdinalIgnoreCase)) return "LCI";

            // The substring tests run after the exact matches, and "SCI" is tested first, so a
            // code holding both, such as "LCI_SCI", yields "SCI".
            var hasSci = normalized.IndexOf("SCI", StringComparison.OrdinalIgnoreCase) >= 0;
            if (hasSci) return "SCI";

            var hasLci = normalized.IndexOf("LCI", StringComparison.OrdinalIgnoreCase) >= 0;
            if (hasLci) return "LCI";

            return defaultPrefix;
        }

        public static string GenerateDefaultName(string? constraintCode)
        {
            var prefix = DeterminePrefix(constraintCode);
            // Local time to the second, so two calls within the same second with the same prefix
            // give the same name.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            return $"{prefix}_{timestamp}";
        }

        public static bool IsValidManualName(string? name, bool allowEmpty = false)
        {
            var normalized = (name ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return allowEmpty;
            }

            return ValidNameRegex.IsMatch(normalized);
        }
    }
}
