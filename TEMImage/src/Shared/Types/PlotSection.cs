/*
 * Represents either a whole line or a From–To range of one, chosen by the constructor, which sets
 * IsSection and builds the display Identifier. Equality and hashing branch the same way. Ranges
 * compare only From and To. Lines compare ConfigLineId when either side has one, otherwise
 * LineNumber and LineId. Identifier and StationCount never affect equality.
 */
using System;
using System.Globalization;

namespace TEMImage.Shared.Types;

/// <summary>
/// Represents a line or a section range of a line
/// </summary>
public class PlotSection : IEquatable<PlotSection>
{
    /// <summary>
    /// Marker appended to a manually drawn line's <see cref="Identifier"/>, e.g. "1024_manual".
    /// </summary>
    public const string ManualLineSuffix = "_manual";

    public PlotSection(int lineNumber, long? lineId = null, int? stationCount = null, bool isManual = false, double from = 0, double to = 0, long? configLineId = null)
    {
        Identifier = lineNumber.ToString(CultureInfo.InvariantCulture);
        if (isManual)
        {
            Identifier += ManualLineSuffix;
        }
        LineNumber = lineNumber;
        StationCount = stationCount;
        if (stationCount.HasValue)
        {
            Identifier += $" soundings ({stationCount})";
        }
        LineId = lineId;
        ConfigLineId = configLineId;
        IsSection = false;

        From = from;
        To = to;
    }

    public PlotSection(double from, double to, int? stationCount = null)
    {
        // For example, from 1.5 to 3 with 4 stations gives "1.5-3 soundings 4", with no
        // parentheses, unlike the line form.
        Identifier = FormattableString.Invariant($"{from}-{to}");
        StationCount = stationCount;
        if (stationCount.HasValue)
        {
            Identifier += $" soundings {stationCount}";
        }
        From = from;
        To = to;
        IsSection = true;
    }

    public string Identifier { get; }
    public double From { get; }
    public double To { get; }
    public int LineNumber { get; }
    public long? ConfigLineId { get; }
    public long? LineId { get; }
    public bool IsSection { get; }
    public int? StationCount { get; }

    // Equality checks
    public bool Equals(PlotSection? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        // A range never equals a line, even when their From and To values match.
        if (this.IsSection != other.IsSection) return false;
        if (this.IsSection)
        {
            if (this.From.Equals(other.From))
            {
                return this.To.Equals(other.To);
            }
            return false;
        }

        // Sounding sections are uniquely identified by their owning config line.
        if (this.ConfigLineId != null || other.ConfigLineId != null)
        {
            // If only one side has a ConfigLineId, the two are unequal; LineNumber and LineId are
            // then not compared.
            return this.ConfigLineId == other.ConfigLineId;
        }

        if (this.LineNumber == other.LineNumber)
        {
            return this.LineId == other.LineId;
        }
        return false;
    }

    public override bool Equals(object? obj) => Equals(obj as PlotSection);

    public override int GetHashCode()
    {
        if (IsSection)
        {
            // Each branch hashes the same fields that Equals compares on that path, so equal
            // objects always get equal hashes.
            return HashCode.Combine(true, From, To);
        }
        if (ConfigLineId.HasValue)
        {
            return HashCode.Combine(false, ConfigLineId);
        }
        return HashCode.Combine(false, LineNumber, LineId);
    }

    public static bool operator ==(PlotSection? left, PlotSection? right)
    {
        // Two nulls compare equal; a null left side never calls Equals.
        if (left is null) return right is null;
        return left.Equals(right);
    }

    public static bool operator !=(PlotSection? left, PlotSection? right) => !(left == right);
}
