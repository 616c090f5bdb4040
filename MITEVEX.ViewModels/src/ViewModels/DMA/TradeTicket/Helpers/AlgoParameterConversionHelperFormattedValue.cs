/*
 * Abstract base that adds a FormattedValue text to the ticket-data conversion helper. The text is
 * recomputed whenever either the default or the alternate value changes. Each subclass supplies
 * GetFormattedText, and most reuse GetDefaultFormattedText, which lists the value in both units.
 */
using MITEVEX.Core.Utilities;
using System.Reactive.Linq;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers
{
    public abstract partial class AlgoParameterConversionHelperFormattedValue : AlgoTicketDataConversionHelper
    {
        /// <summary>
        /// Generates the observable FormattedValue property that the subscriptions below assign.
        /// </summary>
        [ObservableProperty]
        private string _formattedValue;

        public AlgoParameterConversionHelperFormattedValue(TicketDataViewModel ticketData) : base(ticketData)
        {
            this.WhenAnyValue(x => x.ValueInDefaultCurrency)
                .Do(_ =>
                {
                    FormattedValue = GetFormattedText();
                })
                .Subscribe();

            this.WhenAnyValue(x => x.ValueInAlternateCurrency)
                .Do(_ =>
                {
                    FormattedValue = GetFormattedText();
                })
                .Subscribe();
        }

        public abstract string GetFormattedText();

        protected string GetDefaultFormattedText()
        {
            var returnedString = "";

            // With no default value the text is empty, and the alternate line is skipped as well.
            if (ValueInDefaultCurrency is null)
                return returnedString;

            returnedString = "≈ " + NumberUtils.ToNiceNumber(ValueInDefaultCurrency.Value) + " " + DefaultCurrency;

            // The second line appears only when an alternate value exists and the two units
            // differ. The alternate value is rounded to its increment, or to 1 when none is set,
            // but the default value is shown unrounded.
            if (ValueInAlternateCurrency is not null && DefaultCurrency != AlternateCurrency)
            {

                returnedString += Environment.NewLine + "≈ " + NumberUtils.ToNiceNumber(NumberUtils.RoundToNearestValue(ValueInAlternateCurrency.Value, IncrementSizeAlternateCurrency ?? decimal.One)) + " " + AlternateCurrency;
            }

            return returnedString;
        }
    }
}
