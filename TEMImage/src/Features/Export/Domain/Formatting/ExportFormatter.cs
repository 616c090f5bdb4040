using System.Text;
using TEMImage.Features.Export.Domain.Entities;
using TEMImage.Features.Export.Infrastructure.Services.Serializers.RType;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Export.Domain.Formatting
{
    /// <summary>
    /// Provides formatting helper methods for writing exported data.
    /// Includes helpers for sequences, columns, and data–specific fields.
    /// </summary>
    internal static class ExportFormatter
    {
        /// <summary>
        /// Culture used for formatting exported values. Ensures consistent number formatting
        /// independent of system or user culture settings.
        /// </summary>
        internal static readonly IFormatProvider Provider = System.Globalization.CultureInfo.InvariantCulture;

        #region Sequence and Column Helpers

        /// <summary>
        /// Formats multiple numeric values into a padded sequence of fixed width.
        /// </summary>
        internal static string FormatSequence(IEnumerable<double> values, string format, int width, string separator = " ") =>
            string.Join(separator, values.Select(v => v.ToString(format, Provider).PadLeft(width)));

        /// <summary>
        /// Writes a sequence if it is not empty.
        /// </summary>
        internal static async Task WriteSequenceIfNotEmptyAsync(TextWriter writer, string sequenceName, ICollection<double> values, string? format = null, int width = 0, string separator = " ")
        {
            // An empty collection writes nothing, not even the sequence name. A null format gives
            // the default numeric text, and a width of 0 adds no padding.
            if (values.Any())
                await writer.WriteLineAsync($"/{sequenceName}:\t\t{FormatSequence(values, format, width, separator)}");
        }

        /// <summary>
        /// Builds a column string with padding and optional spacing/comment markers.
        /// </summary>
        internal static string FormatColumn(this ColumnSpacing spacing, string value)
        {
            // A column is always followed by one separator space, or two when DoubleSpace is set.
            string spaces = " ";
            string isComment = "";

            if (spacing.DoubleSpace) spaces += " ";
            // The comment marker goes before the padded value, so a commented column is one
            // character wider than Width.
            if (spacing.IsComment) isComment = "/";

            return isComment + PadCenter(value, spacing.Width) + spaces;
        }

        #endregion

        #region Formatting N Helpers

        /// <summary>
        /// Appends gate values or dummy placeholders to a stringbuilder.
        /// </summary>
        internal static void AppendGates(StringBuilder builder, float[] values, int maxGates, int width, string dummyValue, string? format = null)
        {
            values ??= Array.Empty<float>();
            // The output always has exactly maxGates cells. Gates beyond the array are filled with
            // the dummy, and surplus values are dropped.
            for (int i = 0; i < maxGates; i++)
            {
                // Gates are left-aligned with PadRight, unlike AppendValues and the columns, which
                // are centered. Text longer than width is not cut.
                builder.Append(i < values.Length
                    ? values[i].ToString(format, Provider).PadRight(width)
                    : dummyValue.PadRight(width));
            }
        }

        /// <summary>
        /// Append arbitrary values (e.g., inversion layers) with padding.
        /// </summary>
        internal static void AppendValues(StringBuilder builder, double[] values, int maxValues, int width, string dummyValue, string? format = null, bool writeNaNAsDummy = false)
        {
            values ??= Array.Empty<double>();
            for (int i = 0; i < maxValues; i++)
            {
                // A NaN is written as the dummy only when writeNaNAsDummy is set. Otherwise it is
                // written as the text "NaN".
                bool hasValue = i < values.Length && (!writeNaNAsDummy || !double.IsNaN(values[i]));
                builder.Append(hasValue
                    ? PadCenter(values[i].ToString(format, Provider), width)
                    : PadCenter(dummyValue, width));
            }
        }

        /// <summary>
        /// Appends a single column with optional double-spacing.
        /// </summary>
        internal static void AppendColumn(StringBuilder builder, string value, ColumnSpacing spacing)
        {
            // Unlike FormatColumn, this never writes a comment marker.
            builder.Append(PadCenter(value, spacing.Width));
            builder.Append(spacing.DoubleSpace ? "  " : " ");
        }

        internal static void AppendColumn(StringBuilder builder, int? value, ColumnSpacing spacing, string? format = null)
        {
            // A null value gives an empty, fully padded cell, so the column positions stay
            // aligned.
            string text = value?.ToString(format, Provider) ?? string.Empty;
            builder.Append(PadCenter(text, spacing.Width));

            builder.Append(spacing.DoubleSpace ? "  " : " ");
        }

        internal static void AppendColumn(StringBuilder builder, double? value, ColumnSpacing spacing, string? format = null)
        {
            string text = value?.ToString(format, Provider) ?? string.Empty;
            builder.Append(PadCenter(text, spacing.Width));

            builder.Append(spacing.DoubleSpace ? "  " : " ");
        }

        internal static void AppendColumn(StringBuilder builder, DateTime? value, ColumnSpacing spacing, string? format = null)
        {
            string text = value?.ToString(format, Provider) ?? string.Empty;
            builder.Append(PadCenter(text, spacing.Width));

            builder.Append(spacing.DoubleSpace ? "  " : " ");
        }

        /// <summary>
        /// Centers text within a fixed width by padding left and right.
        /// Puts the extra space to the right when odd.
        /// </summary>
        internal static string PadCenter(string text, int width)
        {
            // Text that is too long is cut to width, so an overlong value loses its trailing
            // characters. For example, "123.4567" at width 5 becomes "123.4".
            if (text.Length >= width) return text[..width];

            int totalPadding = width - text.Length;
            int padLeft = totalPadding / 2;
            // Example: "ab" in width 7 gives 5 spaces of padding, 2 on the left and 3 on the
            // right.
            int padRight = totalPadding - padLeft; // extra char goes right

            return new string(' ', padLeft) + text + new string(' ', padRight);
        }

        #endregion

        #region Formatting Data Helpers

        /// <summary>
        /// Converts a <see cref="MomentType"/> to its export string equivalent.
        /// </summary>
        internal static string MomentToString(MomentType momentType) =>
            momentType switch
            {
                MomentType.Low => "LM",
                _ => "HM"
            };

        /// <summary>
        /// Formats a coordinate triplet into "longitude,latitude,altitude".
        /// </summary>
        internal static string FormatKmlCoordinate(double longitude, double latitude, double altitude) =>
            $"{Double(longitude, "F7")},{Double(latitude, "F7")},{Double(altitude, "F2")}";

        #endregion

        #region Primitive Formatting

        /// <summary>
        /// All primitive helpers use the invariant culture, so a decimal point is always '.'
        /// whatever the user's settings.
        /// </summary>
        internal static string Double(double value, string? format = null) =>
            value.ToString(format, Provider);

        internal static string Double(double? value, string? format = null) =>
            value?.ToString(format, Provider) ?? string.Empty;

        internal static string Float(float value, string? format = null) =>
            value.ToString(format, Provider);

        internal static string Float(float? value, string? format = null) =>
            value?.ToString(format, Provider) ?? string.Empty;

        internal static string Int(int value, string? format = null) =>
            value.ToString(format, Provider);

        internal static string Int(int? value, string? format = null) =>
            value?.ToString(format, Provider) ?? string.Empty;

        internal static string DateTime(DateTime value, string? format = null) =>
            value.ToString(format, Provider);

        internal static string DateTime(DateTime? value, string? format = null) =>
            value?.ToString(format, Provider) ?? string.Empty;

        #endregion
    }
}
