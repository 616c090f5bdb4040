/*
 * Two Avalonia value converters turn an AutomationState into display values for bindings. One
 * gives the state's display text through ToNiceName, and the other sorts the state into a
 * Sentiment. Each exposes a shared static Instance, so XAML can reference the converter without
 * creating new objects.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using MITEVEX.Models.EngineModels.Automations;
using System;
using System.Globalization;
using VirtualGrid.Common;

namespace MITEVEX.Views.Views.Automations.Converters
{
    public class AutomationStateConverter : IValueConverter
    {
        public static readonly AutomationStateConverter Instance = new();

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is AutomationState state)
                return state.ToNiceName();
            // Input that is not an AutomationState, including null, yields UnsetValue, which tells
            // the binding to use its fallback value instead of showing text.
            return AvaloniaProperty.UnsetValue;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class AutomationStateSentimentConverter : IValueConverter
    {
        public static readonly AutomationStateSentimentConverter Instance = new();

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Every failure state plus Terminated maps to Negative, and ProfitTarget and Trailing
            // map to Positive. All other states, including any added later, fall to Neutral.
            if (value is AutomationState state)
                return state switch
                {
                    AutomationState.AttackFailed => Sentiment.Negative,
                    AutomationState.ScaleInFailed => Sentiment.Negative,
                    AutomationState.SellFailed => Sentiment.Negative,
                    AutomationState.StartFailed => Sentiment.Negative,
                    AutomationState.StopFailed => Sentiment.Negative,
                    AutomationState.Terminated => Sentiment.Negative,
                    AutomationState.Cancelling => Sentiment.Neutral,
                    AutomationState.Completed => Sentiment.Neutral,
                    AutomationState.Finalizing => Sentiment.Neutral,
                    AutomationState.ProfitTarget => Sentiment.Positive,
                    AutomationState.Trailing => Sentiment.Positive,
                    _ => Sentiment.Neutral
                };

            // Null or non-state input also gives Neutral, whereas the name converter returns
            // UnsetValue.
            return Sentiment.Neutral;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
