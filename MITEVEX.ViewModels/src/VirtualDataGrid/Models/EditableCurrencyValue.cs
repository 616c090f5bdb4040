/*
 * Carries an editable amount with its currency, the callback that applies an edit, and an optional
 * minimum, maximum and increment, plus an aggregator that sums a column of such values.
 * CreateIfNotNullOrZero yields null for missing or zero amounts. Aggregate uses the same factory,
 * so a zero total also becomes null. Aggregated results cannot be edited: they carry no edit
 * callback and a zero increment.
 */
using MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.VirtualDataGrid.Models
{
    [Cell(
        Settings = typeof(CurrencyColumnSettingsViewModel),
        AggregatorMethodName = nameof(Aggregate),
        GenerateWrapper = true)]
    public record struct EditableCurrencyValue : IComparable<EditableCurrencyValue>, IEquatable<EditableCurrencyValue>
    {
        public decimal Amount { get; private set; }
        public decimal EditAmount { get; private set; }
        public string CurrencyCode { get; private set; }
        public BuySell BuySellSentiment { get; private set; }
        public Func<decimal?, Task> EditTask { get; private set; }
        public bool CanEdit { get; private set; }
        public decimal IncrementSize { get; private set; }
        public SWInstrumentDTO SWInstrumentDTO { get; private set; }
        public decimal? MinValue { get; private set; }
        public decimal? MaxValue { get; private set; }
        public bool UseAbsoluteEditAmount { get; private set; }

        public EditableCurrencyValue(
            string currencyCode,
            decimal amount,
            bool canEdit,
            Func<decimal?, Task> editTask,
            decimal incrementSize,
            SWInstrumentDTO? swInstrumentDTO = null,
            decimal? minValue = null,
            decimal? maxValue = null,
            BuySell BuySell = BuySell.Buy,
            bool useAbsoluteEditAmount = true)
        {
            Amount = amount;
            // With useAbsoluteEditAmount set, EditAmount drops the sign: an amount of -3 gives an
            // EditAmount of 3, while Amount stays -3.
            EditAmount = useAbsoluteEditAmount ? Math.Abs(amount) : amount;
            CurrencyCode = currencyCode;
            BuySellSentiment = BuySell;
            EditTask = editTask;
            CanEdit = canEdit;
            IncrementSize = incrementSize;
            SWInstrumentDTO = swInstrumentDTO;
            MinValue = minValue;
            MaxValue = maxValue;
            UseAbsoluteEditAmount = useAbsoluteEditAmount;
        }
        /// <summary>
        /// Returns null when amount is missing or exactly 0. Otherwise it passes every argument to
        /// the constructor unchanged.
        /// </summary>
        public static EditableCurrencyValue? CreateIfNotNullOrZero(
            string currencyCode,
            decimal? amount,
            bool canEdit,
            Func<decimal?, Task> editTask,
            decimal incrementSize,
            SWInstrumentDTO? swInstrumentDTO = null,
            decimal? minValue = null,
            decimal? maxValue = null,
            BuySell BuySell = BuySell.Buy,
            bool useAbsoluteEditAmount = true)
        {
            if (!amount.HasValue || amount.Value == 0)
                return null;
            return new EditableCurrencyValue(currencyCode,
                amount.Value,
                canEdit,
                editTask,
                incrementSize,
                swInstrumentDTO,
                minValue,
                maxValue,
                BuySell,
                useAbsoluteEditAmount);
        }
        public static EditableCurrencyValue? Aggregate(IEnumerable<EditableCurrencyValue?> values)
        {
            try
            {
                if (values is null || !values.Any())
                    return null;

                // A null first item ends aggregation at once. Otherwise its code becomes the
                // reference that all other items must match.
                var first = values.First();
                if (first is null)
                    return null;

                var currencyCode = first.Value.CurrencyCode;
                decimal total = 0;

                // Any null item, blank code or code that differs ignoring case makes the whole
                // result null: [USD 5, usd 2] gives USD 7, but [USD 5, EUR 2] gives null.
                foreach (var v in values)
                {
                    if (v is null)
                        return null;

                    if (string.IsNullOrWhiteSpace(v. Value.CurrencyCode))
                        return null;

                    total += v.Value.Amount;

                    if (!string.Equals(currencyCode, v.Value.CurrencyCode, StringComparison.OrdinalIgnoreCase))
                        return null;
                }

                // The total is rebuilt as a non-editable value with a null callback and a zero
                // increment. A total of 0, such as [USD 5, USD -5], yields null.
                return CreateIfNotNullOrZero(currencyCode, total, false, null!, 0);
            }
            catch (Exception ex) 
            {
                // Exceptions are logged and yield null, matching the other failure paths.
                GlobalServices.Logger.LogErrorMessageOnce(ex.Message, nameof(Aggregate));
                return null;
            }
        }
        public int CompareTo(EditableCurrencyValue other)
        {
            // Sort by CurrencyCode first, then by Amount
            int result = string.Compare(CurrencyCode, other.CurrencyCode, StringComparison.OrdinalIgnoreCase);
            if (result != 0)
                return result;

            // Amount compares with its sign, so -5 sorts before 2 within one currency.
            return Amount.CompareTo(other.Amount);
        }

        /// <summary>
        /// Prints only the signed Amount in invariant form, such as -1234.5, without the currency
        /// code.
        /// </summary>
        public override string ToString() => Amount.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
