using System.Globalization;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace MITEVEX.Core.Views.Controls;

/// <summary>
/// A text box for a time of day as HH:mm. On Enter or leaving the box, a time written another
/// way ("9:5", "0930", "930") is rewritten as HH:mm; text that is no time is left for the view
/// model to reject.
/// </summary>
public class TimeTextBox : TextBox
{
    protected override Type StyleKeyOverride => typeof(TextBox);

    public static string? Normalize(string? text)
    {
        var trimmed = text?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return text;
        }

        if (!trimmed.Contains(':') && trimmed.Length is 3 or 4 && trimmed.All(char.IsDigit))
        {
            trimmed = trimmed.Insert(trimmed.Length - 2, ":");
        }

        return TimeSpan.TryParseExact(trimmed, [@"h\:m", @"hh\:mm", @"h\:mm", @"hh\:m"], CultureInfo.InvariantCulture, out var time) && time < TimeSpan.FromDays(1)
            ? time.ToString(@"hh\:mm", CultureInfo.InvariantCulture)
            : text;
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
        Text = Normalize(Text);
        base.OnLostFocus(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Text = Normalize(Text);
        }

        base.OnKeyDown(e);
    }
}
