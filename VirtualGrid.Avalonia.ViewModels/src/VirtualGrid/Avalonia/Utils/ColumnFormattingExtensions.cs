/*
 * Gives each ColumnFormatting mode a label for display; the fixed-decimal modes show their number
 * pattern rather than a name.
 */
using System.Collections.Generic;

namespace VirtualGrid.Avalonia.Utils;

public static class ColumnFormattingExtensions
{
	private static readonly Dictionary<ColumnFormatting, string> Descriptions = new()
	{
		{ ColumnFormatting.None, "None" },
		{ ColumnFormatting.SignificantDigits, "Significant Digits" },
		{ ColumnFormatting.Magnitude, "Magnitude" },
		{ ColumnFormatting.RemoveTrailingZeros, "Remove Trailing 0s" },
		{ ColumnFormatting.ZeroDecimals, "#,###" },
		{ ColumnFormatting.TwoDecimals, "#,###.00" },
		{ ColumnFormatting.FourDecimals, "#,###.0000" },
		{ ColumnFormatting.SixDecimals, "#,###.000000" },
		{ ColumnFormatting.EightDecimals, "#,###.00000000" },
		{ ColumnFormatting.Abbreviated, "Use letters to abbreviate large numbers" },
		{ ColumnFormatting.FixedDecimals, "Fixed decimal places" },
	};

	/// <summary>
	/// A mode missing from the table falls back to its enum member name instead of throwing.
	/// </summary>
	public static string GetDescription(this ColumnFormatting value) =>
		Descriptions.TryGetValue(value, out var description) ? description : value.ToString();
}
