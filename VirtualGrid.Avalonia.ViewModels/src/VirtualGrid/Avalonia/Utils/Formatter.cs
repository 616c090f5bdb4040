/*
 * Turns decimals into strings under a ColumnFormatting mode. The NumberFormat constructor settles
 * the precision and a format string once. TryFormat then either applies a fixed "N" format or
 * sends the value down a per-mode path that rounds, may scale, and appends a suffix. Format tries
 * a 128-char stack buffer first, then pooled arrays of growing size.
 */
using System;
using System.Buffers;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace VirtualGrid.Avalonia.Utils;

public static class Formatter
{
	public static string FormatValue(decimal displayDecimal, ColumnFormatting formatting)
	{
		// Invariant culture, no decimal-place override and no explicit midpoint rounding.
		var format = new NumberFormat(formatting, null, null, CultureInfo.InvariantCulture);
		return format.Format(displayDecimal);
	}
}

public readonly struct NumberFormat
{
	private const string NiceFormat = "#,0.##############";
	/// <summary>
	/// Decimal scale ranges from 0 to 28, so this table covers every value of Scale.
	/// </summary>
	private static readonly string[] FixedFormats = Enumerable.Range(0, 29)
		.Select(i => "N" + i.ToString(CultureInfo.InvariantCulture))
		.ToArray();

	private readonly ColumnFormatting _mode;
	private readonly int _precision;
	private readonly string? _format;
	private readonly MidpointRounding? _rounding;
	private readonly CultureInfo _culture;

	public NumberFormat(
		ColumnFormatting mode,
		int? decimals,
		MidpointRounding? rounding,
		CultureInfo culture
	)
	{
		_mode = mode;
		_rounding = rounding;
		_culture = culture;
		_precision = mode switch
		{
			ColumnFormatting.ZeroDecimals => 0,
			ColumnFormatting.TwoDecimals => 2,
			ColumnFormatting.FourDecimals => 4,
			ColumnFormatting.SixDecimals => 6,
			ColumnFormatting.EightDecimals => 8,
			ColumnFormatting.FixedDecimals => decimals ?? -1,
			_ => -1,
		};

		// A precision of 0 or more picks "N" with that many decimals. None uses the empty format,
		// which is the general format. Any other mode gets null and goes down the variable path.
		_format = _precision >= 0
			? FixedFormats[_precision]
			: mode == ColumnFormatting.None
				? string.Empty
				: null;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public bool TryFormat(decimal value, Span<char> destination, out int written)
	{
		if (_format is not null)
		{
			// Rounding happens only when a midpoint mode was given; otherwise the format string
			// alone does the rounding.
			if (_rounding is not null && _precision >= 0)
			{
				value = decimal.Round(value, _precision, _rounding.Value);
			}

			return value.TryFormat(destination, out written, _format.AsSpan(), _culture);
		}

		return TryFormatVariable(value, destination, out written);
	}

	private bool TryFormatVariable(decimal value, Span<char> destination, out int written)
	{
		if (_mode == ColumnFormatting.FixedDecimals)
		{
			// FixedDecimals without a count keeps the value's own scale, so 1.50m has scale 2,
			// gets "N2" and shows "1.50".
			return value.TryFormat(destination, out written, FixedFormats[value.Scale], _culture);
		}

		var magnitude = decimal.Abs(value);
		var order = magnitude == decimal.Zero ? 0 : GetOrder(magnitude);
		var postFix = string.Empty;
		switch (_mode)
		{
			case ColumnFormatting.SignificantDigits:
				var sdPrecision = magnitude == decimal.Zero
					? 0
					: Math.Clamp(2 - order + 1, 0, 14);
				value = decimal.Round(value, sdPrecision, _rounding ?? MidpointRounding.ToEven);
				break;
			case ColumnFormatting.Magnitude:
				// Example: 12.3456 is below 1000, so it keeps 2 decimals and becomes 12.35.
				var maPrecision = magnitude < 0.0001m ? 8 : magnitude < 1 ? 4 : magnitude < 1000 ? 2 : 0;
				value = decimal.Round(value, maPrecision, _rounding ?? MidpointRounding.ToEven);
				break;
			case ColumnFormatting.RemoveTrailingZeros:
				// Rounding to 14 places matches the 14 optional digits of NiceFormat, which then
				// drops the trailing zeros.
				value = decimal.Round(value, 14, _rounding ?? MidpointRounding.AwayFromZero);
				break;
			case ColumnFormatting.Abbreviated:
				var divisor = magnitude switch
				{
					>= 1e12m => 1e12m,
					>= 1e9m => 1e9m,
					>= 1e6m => 1e6m,
					>= 1e3m => 1e3m,
					_ => 1m,
				};
				// The suffix follows the absolute value, and the sign survives the division, so
				// -2500 gives -2.5K.
				postFix = divisor switch
				{
					1e12m => "T",
					1e9m => "B",
					1e6m => "M",
					1e3m => "K",
					_ => string.Empty,
				};
				// Zero also takes this branch, so without explicit rounding it prints "≈0.00" in
				// invariant culture.
				if (magnitude < 1e-2m && _rounding is null)
				{
					written = 0;
					if (destination.IsEmpty) return false;
					destination[0] = '≈';
					return 0m.TryFormat(destination[1..], out var approxWritten, "F2".AsSpan(), _culture)
						? (written = approxWritten + 1, true).Item2
						: false;
				}
				// Example: 1234567 is divided by 1e6 and rounded to 1.23, which prints as "1.23M".
				value = decimal.Round(value / divisor, 2, _rounding ?? MidpointRounding.ToEven);
				break;
			default:
				return value.TryFormat(destination, out written, default, _culture);
		}

		if (!value.TryFormat(destination, out written, NiceFormat.AsSpan(), _culture))
		{
			return false;
		}

		var postFixSpan = postFix.AsSpan();
		// If the suffix does not fit, written is reset to 0 and false is returned, so Format
		// retries with a larger buffer.
		if (!postFixSpan.TryCopyTo(destination[written..]))
		{
			written = 0;
			return false;
		}

		written += postFix.Length;
		return true;
	}

	/// <summary>
	/// Returns the power of ten of the leading digit: 1234 gives 3 and 0.05 gives -2. Callers pass
	/// an absolute value.
	/// </summary>
	internal static int GetOrder(decimal magnitude)
	{
		var order = 0;
		if (magnitude == decimal.Zero) return 0;
		while(magnitude >= 10)
		{
			magnitude /= 10;
			order++;
		}

		while (magnitude < 1)
		{
			magnitude *= 10;
			order--;
		}

		return order;
	}

	public string Format(decimal value)
	{
		Span<char> span = stackalloc char[128];
		if (TryFormat(value, span, out var written))
		{
			return new string(span[..written]);
		}

		// Each failed attempt doubles the rented size; checked makes an overflow throw instead of
		// wrapping to a negative size.
		var size = 256;
		while (true)
		{
			var rented = ArrayPool<char>.Shared.Rent(size);
			try
			{
				if (TryFormat(value, rented, out written))
				{
					return new string(rented, 0, written);
				}
			}
			finally
			{
				ArrayPool<char>.Shared.Return(rented);
			}

			size = checked(size * 2);
		}
	}
}
