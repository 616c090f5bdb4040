using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;

namespace MITEVEX.Core.Views.Controls;

/// <summary>
/// The badge of an exchange or a currency (EXchange/COin icon): a round badge with the first
/// letters of the name, in a colour that stays the same for the same name. The currency is shown
/// when set, otherwise the exchange.
/// </summary>
public class ExCoIcon : TemplatedControl
{
    public static readonly StyledProperty<object?> ExchangeNameProperty =
        AvaloniaProperty.Register<ExCoIcon, object?>(nameof(ExchangeName));

    public static readonly StyledProperty<object?> CurrencyProperty =
        AvaloniaProperty.Register<ExCoIcon, object?>(nameof(Currency));

    static ExCoIcon()
    {
        TemplateProperty.OverrideDefaultValue<ExCoIcon>(new FuncControlTemplate<ExCoIcon>(BuildTemplate));
    }

    public object? ExchangeName
    {
        get => GetValue(ExchangeNameProperty);
        set => SetValue(ExchangeNameProperty, value);
    }

    public object? Currency
    {
        get => GetValue(CurrencyProperty);
        set => SetValue(CurrencyProperty, value);
    }

    /// <summary>
    /// The name the badge stands for.
    /// </summary>
    public string DisplayName => (Currency ?? ExchangeName)?.ToString() ?? string.Empty;

    /// <summary>
    /// Up to two letters: "Binance" gives "BI", "BTC" gives "BT".
    /// </summary>
    public static string Initials(string name)
    {
        var letters = new string(name.Where(char.IsLetterOrDigit).Take(2).ToArray());
        return letters.ToUpperInvariant();
    }

    private static Control BuildTemplate(ExCoIcon icon, INameScope scope)
    {
        var text = new TextBlock
        {
            Foreground = Brushes.White,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var badge = new Border { CornerRadius = new CornerRadius(1000), Child = new Viewbox { Margin = new Thickness(3), Child = text } };

        void Update()
        {
            var name = icon.DisplayName;
            text.Text = Initials(name);
            var hue = name.Aggregate(17, (hash, c) => unchecked(hash * 31 + char.ToUpperInvariant(c))) & 0x7fffffff;
            badge.Background = name.Length == 0 ? Brushes.Transparent : new SolidColorBrush(HsvColor.ToRgb(hue % 360, 0.55, 0.7));
        }

        icon.PropertyChanged += (_, e) =>
        {
            if (e.Property == ExchangeNameProperty || e.Property == CurrencyProperty)
            {
                Update();
            }
        };
        Update();
        return badge;
    }
}
