/*
 * Builds a reusable data template that shows an ISWExchange as one horizontal row: an exchange
 * icon, then the market's base asset, a dash and the quote asset. The template is created once by
 * the static initializer and exposed through a static property, so every control that uses it
 * shares the same instance.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using MITEVEX.Models.Interfaces;
using MITEVEX.Core.Views.Controls;

namespace MITEVEX.Views.Views.BotsProto;

public partial class SpreaderBotProtoView : UserControl
{
    public static IDataTemplate ExchangeItemTemplate { get; } = CreateExchangeItemTemplate();

    private static IDataTemplate CreateExchangeItemTemplate()
    {
        // Both arguments of the build function are ignored, so each control gets its data only
        // through bindings resolved against its DataContext.
        return new FuncDataTemplate<ISWExchange>((_, _) => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Children =
            {
                new ExCoIcon
                {
                    // The indexer with ! binds the property instead of assigning it, so the icon
                    // follows changes to the exchange name.
                    [!ExCoIcon.ExchangeNameProperty] = new Binding("ExCoO.Name"),
                    Height = 20,
                    VerticalAlignment = VerticalAlignment.Center
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Market.Pair.BaseAsset"),
                    VerticalAlignment = VerticalAlignment.Center
                },
                new TextBlock
                {
                    Text = "-",
                    VerticalAlignment = VerticalAlignment.Center
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Market.Pair.QuoteAsset"),
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        });
    }
}
