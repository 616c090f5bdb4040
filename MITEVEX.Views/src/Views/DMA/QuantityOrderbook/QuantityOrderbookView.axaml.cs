/*
 * Builds in code the row template for a quantity-based order book. Each row stacks two translucent
 * depth bars behind a five-column strip: sell button, sell price, spread, buy price, buy button.
 * Every element binds by property path to the row's data context, so any object exposing those
 * names can feed a row. Price, spread and slippage cells each hold a value control and a fallback
 * text, both bound to one path through null and not-null converters, so exactly one of the two is
 * visible at a time. Colours come from dynamic resources, so theme changes reach rows that already
 * exist.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.Views.Converters;
using MITEVEX.Views.Views.Orderbook.Controls;
using VirtualGrid.Avalonia.Controls;
using VirtualGrid.Avalonia.Converters;
using VirtualGrid.Common;
using DecimalBlock = VirtualGrid.Avalonia.Controls.DecimalBlock;

namespace MITEVEX.Views.Views.DMA.QuantityOrderbook;

public partial class QuantityOrderbookView : UserControl
{
    public QuantityOrderbookView()
    {
        PopulateLayout();
    }

    /// <summary>
    /// The template is static and shared by all views. Its data argument is ignored because every
    /// value arrives through bindings, and each call builds a fresh control tree.
    /// </summary>
    public static FuncDataTemplate<object> RowTemplate { get; } = new((_, nameScope) => BuildRow(nameScope));

    private static Control BuildRow(INameScope nameScope)
    {
        var panel = new Panel { Name = "pnl" };
        // Registers the row root under "pnl" in the name scope the template supplies, so the
        // generated row can be found by that name.
        nameScope.Register("pnl", panel);

        var indicatorGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Margin = new Thickness(0, 1, 0, 1),
            Opacity = 0.45
        };
        // The sell bar takes the left half and is drawn reversed, and the buy bar takes the right
        // half. The 0.45 opacity and 1-pixel vertical margin keep the bars faint and inside the
        // row.
        indicatorGrid.Children.Add(CreateIndicator("SellIndicator", "swOrderbookDomSellBrush", true, 0));
        indicatorGrid.Children.Add(CreateIndicator("BuyIndicator", "swOrderbookDomBuyBrush", false, 1));
        panel.Children.Add(indicatorGrid);

        // This grid is added after the indicator grid, so it draws on top of the bars. Its five
        // equal columns are 20% each. The bars' two halves are 50% each, so the bars meet at the
        // centre of the spread column (column 2).
        var rowGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*") };
        rowGrid.Children.Add(CreateTradeButton("SellCommand", "sell", 0));
        rowGrid.Children.Add(CreatePriceCell("SellPrice", 1));
        rowGrid.Children.Add(CreateSpreadCell());
        rowGrid.Children.Add(CreatePriceCell("BuyPrice", 3));
        rowGrid.Children.Add(CreateTradeButton("BuyCommand", "buy", 4));
        panel.Children.Add(rowGrid);

        return panel;
    }

    private static OrderbookIndicator CreateIndicator(string valuePath, string brushKey, bool isReversed, int column)
    {
        var indicator = new OrderbookIndicator { IsReversed = isReversed };
        indicator.Bind(OrderbookIndicator.ValueProperty, new Binding(valuePath));
        indicator.Bind(OrderbookIndicator.ForegroundProperty, new DynamicResourceExtension(brushKey));
        Grid.SetColumn(indicator, column);
        return indicator;
    }

    private static Button CreateTradeButton(string commandPath, string cssClass, int column)
    {
        var button = new Button();
        // Both buttons show the same row Quantity, shortened by
        // DisplayFormatConverter.AbbreviateDecimal.
        button.Bind(ContentControl.ContentProperty, new Binding("Quantity") { Converter = DisplayFormatConverter.AbbreviateDecimal });
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        // A binding with no path passes the whole row data context as the command parameter, so
        // the command receives the row that was clicked.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Classes.Add(cssClass);
        Grid.SetColumn(button, column);
        return button;
    }

    private static Grid CreatePriceCell(string pricePath, int column)
    {
        var cell = new Grid();
        Grid.SetColumn(cell, column);

        var price = new DecimalBlock();
        price.Bind(DecimalBlock.ValueProperty, new Binding(pricePath));
        price.Bind(DecimalBlock.DecimalsProperty, new Binding("PriceDecimals"));
        price.Classes.Add("fontH5");
        price.Bind(DecimalBlock.DoShadingProperty, new Binding("DoShading"));
        price.Bind(DecimalBlock.SignificantDecimalsProperty, new Binding("SignificantDecimals"));
        // This converter and the placeholder's IsNull converter watch the same path, so a null
        // price swaps the number for the styled placeholder.
        price.Bind(Visual.IsVisibleProperty, new Binding(pricePath) { Converter = ObjectConverters.IsNotNull });
        cell.Children.Add(price);

        var placeholder = new TextBlock();
        placeholder.Classes.Add("placeholder");
        placeholder.Bind(Visual.IsVisibleProperty, new Binding(pricePath) { Converter = ObjectConverters.IsNull });
        cell.Children.Add(placeholder);

        return cell;
    }

    private static Grid CreateSpreadCell()
    {
        // The transparent background makes the whole cell hit-testable, so the tooltip also opens
        // over empty space. The inner controls turn hit testing off, so pointer events reach this
        // cell.
        var cell = new Grid { Background = Brushes.Transparent };
        Grid.SetColumn(cell, 2);
        // The tooltip appears after 200 ms, placed above the cell and raised a further 6 pixels.
        ToolTip.SetShowDelay(cell, 200);
        ToolTip.SetVerticalOffset(cell, -6);
        ToolTip.SetPlacement(cell, PlacementMode.Top);

        var tip = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto"),
            ColumnSpacing = 5
        };
        // Sell, mid and buy slippage sit in Auto columns 0, 2 and 4, with bullet separators in
        // columns 1 and 3, spaced 5 pixels apart.
        tip.Children.Add(CreateSlippageCell("SellSlippage", "swOrderbookSellForeground", 0));
        tip.Children.Add(CreateSeparator(1));
        tip.Children.Add(CreateSlippageCell("MidSlippage", "swForegroundSecondary2", 2));
        tip.Children.Add(CreateSeparator(3));
        tip.Children.Add(CreateSlippageCell("BuySlippage", "swOrderbookBuyForeground", 4));
        ToolTip.SetTip(cell, tip);

        // The spread uses a fixed decimal count from NumericConstants.IntTwo, while price cells
        // bind PriceDecimals from the row.
        var spread = new DecimalBlock { IsHitTestVisible = false, Decimals = NumericConstants.IntTwo };
        spread.Bind(DecimalBlock.ValueProperty, new Binding("Spread"));
        spread.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("swForegroundSecondary2"));
        spread.Bind(Visual.IsVisibleProperty, new Binding("Spread") { Converter = ObjectConverters.IsNotNull });
        cell.Children.Add(spread);

        var placeholder = new TextBlock { IsHitTestVisible = false };
        placeholder.Classes.Add("placeholder");
        placeholder.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("swForegroundSecondary2"));
        placeholder.Bind(Visual.IsVisibleProperty, new Binding("Spread") { Converter = ObjectConverters.IsNull });
        cell.Children.Add(placeholder);

        return cell;
    }

    private static Grid CreateSlippageCell(string valuePath, string brushKey, int column)
    {
        var cell = new Grid();
        Grid.SetColumn(cell, column);

        var value = new DecimalBlock { Decimals = NumericConstants.IntTwo };
        value.Bind(DecimalBlock.ValueProperty, new Binding(valuePath));
        value.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension(brushKey));
        value.Bind(Visual.IsVisibleProperty, new Binding(valuePath) { Converter = ObjectConverters.IsNotNull });
        cell.Children.Add(value);

        // A missing slippage shows a literal dash in the same brush as the value, not the styled
        // placeholder class the price and spread cells use.
        var empty = new TextBlock { Text = "-" };
        empty.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(brushKey));
        empty.Bind(Visual.IsVisibleProperty, new Binding(valuePath) { Converter = ObjectConverters.IsNull });
        cell.Children.Add(empty);

        return cell;
    }

    private static TextBlock CreateSeparator(int column)
    {
        var separator = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, Text = "•" };
        Grid.SetColumn(separator, column);
        return separator;
    }
}
