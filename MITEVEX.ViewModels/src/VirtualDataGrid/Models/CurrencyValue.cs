/*
 * Represents an amount tagged with a currency code. Equality and hashing treat the code
 * case-insensitively, ordering uses the amount alone, and Aggregate sums a sequence only while
 * every item shares one non-blank code. Empty, with no code and a zero amount, is the fallback
 * whenever a total cannot be produced.
 */
using MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;
using System;
using System.Collections.Generic;
using MITEVEX.Utilities;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.VirtualDataGrid.Models
{
    [Cell(
        Settings = typeof(CurrencyColumnSettingsViewModel),
        AggregatorMethodName = nameof(Aggregate),
        GenerateWrapper = true)]
    public readonly struct CurrencyValue : IEquatable<CurrencyValue>, IComparable<CurrencyValue>, IComparable 
    {
        public string? CurrencyCode { get; init; }
        public decimal? Value { get; init; }

        public static CurrencyValue Empty { get; } = new(null, 0);

        public CurrencyValue(string? currencyCode, decimal? value)
        {
            CurrencyCode = currencyCode;
            Value = value;
        }
        /// <summary>
        /// Unlike the constructor, From turns a null amount into 0.
        /// </summary>
        public static CurrencyValue From(string? asset, decimal? value)
            => new(asset, value ?? 0);

        public static CurrencyValue Aggregate(IEnumerable<CurrencyValue> values)
        {

            try
            {
                if(values == null) 
                    return Empty;
                string? asset = null;
                decimal total = 0;

                bool anyAdded = false;

                foreach (var value in values)
                {
                    // A blank code stops the fold with an empty code and a zero total. If it is
                    // the first item, anyAdded is still false and Empty is returned instead: [""
                    // 5] gives Empty, while [USD 1, "" 2] gives ("", 0).
                    if (string.IsNullOrWhiteSpace(value.CurrencyCode))
                    {
                        asset = "";
                        total = 0;
                        break;
                    }

                    anyAdded = true;

                    // A null amount counts as 0.
                    total += value.Value ?? 0;

                    if (asset is null)
                    {
                        asset = value.CurrencyCode;
                        continue;
                    }

                    // Codes match ignoring case: [USD 1, usd 2] sums to (USD, 3), while [USD 1,
                    // EUR 2] ends as ("", 0).
                    if (!string.Equals(asset, value.CurrencyCode, StringComparison.OrdinalIgnoreCase))
                    {
                        asset = "";
                        total = 0;
                        break;
                    }
                }

                return anyAdded
                    ? new CurrencyValue(asset, total)
                    : Empty;
            }
            catch (Exception ex) 
            {
                // Any exception, such as decimal overflow while summing, is logged and yields
                // Empty.
                GlobalServices.Logger.LogErrorMessageOnce(ex.Message, nameof(Aggregate));
                return Empty;
            }
        }

        /// <summary>
        /// Items without a non-blank code share one "Other" group.
        /// </summary>
        public static string GetGroupKey(CurrencyValue value)
        {
            if (!string.IsNullOrWhiteSpace(value.CurrencyCode))
                return value.CurrencyCode;

            return "Other";
        }

        public CurrencyValue WithValue(decimal value)
            => new(CurrencyCode, value);

        public override string ToString()
        {
            string asset = string.IsNullOrWhiteSpace(CurrencyCode)
                ? string.Empty
                : $"{CurrencyCode} ";

            // Invariant N6 gives six decimals and comma grouping in every culture: (USD, 1234.5)
            // prints "USD 1,234.500000".
            return FormattableString.Invariant($"{asset}{Value:N6}");
        }

        public bool Equals(CurrencyValue other)
        {
            return string.Equals(
                CurrencyCode,
                other.CurrencyCode,
                StringComparison.OrdinalIgnoreCase)
                && Value == other.Value;
        }

        public override bool Equals(object? obj)
        {
            return obj is CurrencyValue other && Equals(other);
        }

        /// <summary>
        /// Uses the same case-insensitive comparer as Equals, so "usd" and "USD" with equal amounts
        /// hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(
                CurrencyCode is null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(CurrencyCode),
                Value);
        }
        /// <summary>
        /// Nullable.Compare places a null Value before any amount.
        /// </summary>
        public int CompareTo(CurrencyValue other)
        {
            // Compare by Value only (CurrencyCode intentionally ignored)
            return Nullable.Compare(Value, other.Value);
        }

        /// <summary>
        /// Non-generic path: null sorts after every value, and any other type throws.
        /// </summary>
        int IComparable.CompareTo(object? obj)
        {
            if (obj is null)
                return 1;

            if (obj is not CurrencyValue other)
                throw new ArgumentException(
                    "Object must be of type CurrencyValue", nameof(obj));

            return CompareTo(other);
        }

        public static bool operator ==(CurrencyValue left, CurrencyValue right)
            => left.Equals(right);

        public static bool operator !=(CurrencyValue left, CurrencyValue right)
            => !left.Equals(right);

        /// <summary>
        /// These operators follow CompareTo and so look only at amounts, while == and != also check
        /// the code.
        /// </summary>
        public static bool operator <(CurrencyValue left, CurrencyValue right)
            => left.CompareTo(right) < 0;

        public static bool operator >(CurrencyValue left, CurrencyValue right)
            => left.CompareTo(right) > 0;

        public static bool operator <=(CurrencyValue left, CurrencyValue right)
            => left.CompareTo(right) <= 0;

        public static bool operator >=(CurrencyValue left, CurrencyValue right)
            => left.CompareTo(right) >= 0;


    }
}
