/*
 * Converts a clip frequency between minutes (the default unit) and seconds (the alternate unit).
 * It works without ticket data. One subscription turns each minutes value into a TimeSpan and then
 * refreshes the text. A second subscription picks which unit to show from that span. SyncValues
 * takes a value in either unit and rewrites both values from one TimeSpan.
 */
using MITEVEX.Core.Utilities;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers
{
    public partial class AlgoClipFrequencyConversionHelperFormattedValue : AlgoParameterConversionHelperFormattedValue
    {
        [ObservableProperty]
        public partial TimeSpan? ClipFrequency { get; set; } = null;

        public AlgoClipFrequencyConversionHelperFormattedValue() : base(null)
        {
            DefaultCurrency = "mins";
            AlternateCurrency = "secs";

            IncrementSizeAlternateCurrency = 0.1M;
            IncrementSizeDefaultCurrency = 0.1M;

            // A null minutes value gives TimeSpan.Zero rather than null, so after a clear
            // GetFormattedText still formats a zero span instead of returning empty.
            this.WhenAnyValue(x => x.ValueInDefaultCurrency)
                .Do(x => ClipFrequency = x is not null ? TimeSpan.FromMinutes((double)x) : TimeSpan.Zero)
                .Do(_ =>
                {
                    FormattedValue = GetFormattedText();
                })
                .Subscribe();

            // Spans over one minute show in minutes. Exactly one minute or less, including zero,
            // shows in seconds. For example, 0.5 mins switches the selection to secs.
            this.WhenAnyValue(x => x.ClipFrequency)
                .Do(x => SelectedCurrency = x is not null && x.Value.TotalMinutes > 1 ? DefaultCurrency : AlternateCurrency)
                .Subscribe();
        }

        public override string GetFormattedText()
        {
            if (ClipFrequency is null)
                return "";

            return "≈ " + TimeUtils.GetTimeStringFromSpan(ClipFrequency.Value);
        }

        protected override Task SyncValues(string fromCurrency, decimal? fromValue)
        {
            // The flag blocks nested calls while both values are written below. The finally clears
            // it on every path, including the early null return.
            if (_changing)
                return Task.CompletedTask;

            try
            {
                _changing = true;

                if (fromValue is null)
                {
                    ValueInDefaultCurrency = null;
                    ValueInAlternateCurrency = null;
                    return Task.CompletedTask;
                }

                var newTimeSpan = TimeSpan.Zero;

                if (fromCurrency == DefaultCurrency)
                {
                    newTimeSpan = TimeSpan.FromMinutes((double)fromValue);
                }
                else
                {
                    newTimeSpan = TimeSpan.FromSeconds((double)fromValue);
                }

                // Both units are rebuilt from the same span, so they stay consistent. For example,
                // 90 secs gives a span of 1.5 minutes, stored as 1.5 mins and 90 secs.
                ValueInDefaultCurrency = (decimal)newTimeSpan.TotalMinutes;
                ValueInAlternateCurrency = (decimal)newTimeSpan.TotalSeconds;

                return Task.CompletedTask;
            }
            finally { _changing = false; }
        }
    }
}
