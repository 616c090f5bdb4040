/*
 * Builds in code the visual row for one coin entry: a three-column grid holding an icon, the
 * currency symbol, and a right-aligned stack with the available balance and its approximate
 * valuation. All displayed values come from path bindings with no explicit source, so they resolve
 * against the DataContext the row inherits from the item it presents.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using MITEVEX.Core.Views.Controls;
using MITEVEX.Core.Views.Converters;

// ReSharper disable InconsistentNaming

namespace MITEVEX.Views.Views.WalletTransfers;

public partial class SubAccountTransferView : UserControl
{
    private partial class CoinItemTemplate
    {
        /// <summary>
        /// Each call creates a new, independent control tree.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
        {
            var innerContent = new Grid();

            // The two Auto columns shrink to the icon and symbol widths. The Star column takes the
            // rest of the row, so its right-aligned text lines up at the row's right edge.
            innerContent.ColumnDefinitions = [new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)), new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)), new ColumnDefinition(new GridLength(1d, GridUnitType.Star))];
            innerContent.Margin = new Thickness(0d, 3d, 5d, 3d);

            var coinIcon = new ExCoIcon();
            innerContent.Children.Add(coinIcon);
            // No Grid.SetColumn call is made, so the icon stays in the default column 0.
            coinIcon.Bind(ExCoIcon.CurrencyProperty, new Binding("Currency"));
            coinIcon.Height = 20;
            coinIcon.Width = 20;
            coinIcon.VerticalAlignment = VerticalAlignment.Center;
            coinIcon.Margin = new Thickness(1, 0, 5, 0);

            var symbolBlock = new TextBlock();
            innerContent.Children.Add(symbolBlock);
            Grid.SetColumn(symbolBlock, 1);
            symbolBlock.Bind(TextBlock.TextProperty, new Binding("Currency"));
            symbolBlock.Classes.Add("fontH5");
            symbolBlock.HorizontalAlignment = HorizontalAlignment.Left;
            symbolBlock.VerticalAlignment = VerticalAlignment.Center;
            symbolBlock.Margin = new Thickness(0, 1, 0, 0);

            var stackPanel = new StackPanel();
            innerContent.Children.Add(stackPanel);
            Grid.SetColumn(stackPanel, 2);
            stackPanel.VerticalAlignment = VerticalAlignment.Center;

            var availableBlock = new TextBlock();
            stackPanel.Children.Add(availableBlock);
            availableBlock.Classes.Add("fontH5");
            availableBlock.HorizontalAlignment = HorizontalAlignment.Right;
            availableBlock.VerticalAlignment = VerticalAlignment.Center;
            // The available balance passes through the rounding converter one way, so edits never
            // flow back to the source.
            availableBlock.Inlines!.Add(new Run()
            {
                [!Run.TextProperty] = new Binding("Available")
                {
                    Converter = DisplayFormatConverter.RoundDecimalForDisplay,
                    Mode = BindingMode.OneWay,
                },
            });
            // Separates the number from the currency code that follows, giving text such as
            // "<Available> <Currency>".
            availableBlock.Inlines!.Add(" ");
            // A dynamic resource lets the code's colour follow theme changes at runtime, unlike a
            // static lookup.
            availableBlock.Inlines!.Add(new Run()
            {
                [!Run.TextProperty] = new Binding("Currency"),
                [!TextElement.ForegroundProperty] = new DynamicResourceExtension("swForegroundSecondary2"),
            });

            var amountLabel = new TextBlock();
            stackPanel.Children.Add(amountLabel);
            amountLabel.Classes.Add("fontH6");
            amountLabel.FontWeight = FontWeight.Light;
            amountLabel.HorizontalAlignment = HorizontalAlignment.Right;
            amountLabel.Margin = new Thickness(0, 2, 0, 0);
            // Every inline in this label takes the secondary colour, so its runs need no colour of
            // their own.
            amountLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("swForegroundSecondary2"));
            // The literal prefix marks the line as an estimate, which reads "≈ <Amount>
            // <ValuationCurrency>".
            amountLabel.Inlines!.Add(new Run()
            {
                Text = "≈"
            });
            amountLabel.Inlines!.Add(" ");
            amountLabel.Inlines!.Add(new Run()
            {
                [!Run.TextProperty] = new Binding("Amount")
                {
                    Converter = DisplayFormatConverter.RoundDecimalForDisplay,
                    Mode = BindingMode.OneWay,
                },
            });
            amountLabel.Inlines!.Add(" ");
            amountLabel.Inlines!.Add(new Run()
            {
                [!Run.TextProperty] = new Binding("ValuationCurrency"),
            });

            // The caller receives the grid as object.
            return innerContent;
        }
    }
}
