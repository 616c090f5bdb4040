/*
 * Builds in code the controls that show account and instrument entries in the instrument selection
 * header. The account item is a dock panel whose bindings resolve against the item's data context.
 * A loading ring and an exchange icon swap on IsLoading, and the display name follows them. The
 * instrument template builds one three-column grid per InstrumentViewModel. A horizontal stack
 * panel serves as the items panel, and the empty-state icon comes from resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using LoadingIndicators.Avalonia;
using MITEVEX.Core.Views;
using MITEVEX.Core.Views.Controls;
using MITEVEX.Utilities;
using MITEVEX.ViewModels;
using MITEVEX.ViewModels.ViewModels.Instruments;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;

namespace MITEVEX.Views.Views.DMA.Header;

public partial class InstrumentSelectionView : UserControl
{
    private Control BuildAccountItem()
    {
        var panel = new DockPanel { HorizontalSpacing = 3 };
        // Text blocks in this panel turn italic only while they carry the noAccount class, which
        // the name binding below toggles.
        panel.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("noAccount"))
        {
            Setters = { new Setter(TextBlock.FontStyleProperty, FontStyle.Italic) }
        });

        var indicator = new LoadingIndicator
        {
            MinHeight = 0,
            MinWidth = 0,
            Height = 16,
            Width = 16,
            Margin = new Thickness(0),
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Mode = LoadingIndicatorMode.Ring,
            SpeedRatio = 1.2
        };
        Grid.SetColumn(indicator, 0);
        // The brush is looked up when the item is built; if the resource is missing or is not a
        // brush, the cast gives null and the foreground becomes null.
        indicator.Foreground = this.FindResource("swColorTextDefaultBrush") as IBrush;
        indicator[!LoadingIndicator.IsActiveProperty] = new Binding("IsLoading");
        // Both bindings read IsLoading, so the ring spins only while it is shown. The exchange
        // icon below binds the negation, so the ring and the icon take turns in the same spot.
        indicator[!Visual.IsVisibleProperty] = new Binding("IsLoading");
        panel.Children.Add(indicator);

        var exchangeImage = new ExCoIcon
        {
            Name = "ExchangeImage",
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Grid.SetColumn(exchangeImage, 0);
        exchangeImage[!Visual.IsVisibleProperty] = new Binding("!IsLoading");
        exchangeImage[!ExCoIcon.ExchangeNameProperty] = new Binding("Exchange");
        panel.Children.Add(exchangeImage);

        var name = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        name[!TextBlock.TextProperty] = new Binding("DisplayName");
        // ObjectConverters.Equal compares DisplayName with the literal parameter: a DisplayName of
        // "No Account" adds the class, and any other name removes it.
        name.BindClass("noAccount", new Binding("DisplayName")
        {
            Converter = ObjectConverters.Equal,
            ConverterParameter = "No Account"
        }, null);
        // As the last child with no Dock setting, the name fills the remaining width, which is
        // where the ellipsis trimming takes effect.
        panel.Children.Add(name);

        return panel;
    }

    private static Panel BuildItemsPanel()
    {
        return new StackPanel { Orientation = Orientation.Horizontal };
    }

    /// <summary>
    /// The icon of the empty state shown when no instrument matches: the outline star of the
    /// favourites filter.
    /// </summary>
    private object? CreateFavoritesEmptyIcon() => this.FindResource("iconFavoritesOutline");

    /// <summary>
    /// One instrument row: its exchange icon, its symbol and the star that makes it a favourite.
    /// </summary>
    private static IDataTemplate CreateInstrumentItemTemplate() =>
        new FuncDataTemplate<InstrumentViewModel>((_, _) =>
        {
            // The icon and the check box take their natural width, and the symbol gets whatever is
            // left, trimmed with an ellipsis when it is too long.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

            var icon = new ExCoIcon { Width = 16, Height = 16, Margin = new Thickness(10, 0, 10, 0) };
            icon[!ExCoIcon.ExchangeNameProperty] = new Binding(nameof(InstrumentViewModel.ExchangeName));
            grid.Children.Add(icon);

            var symbol = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            symbol[!TextBlock.TextProperty] = new Binding(nameof(InstrumentViewModel.SymbolExchange));
            Grid.SetColumn(symbol, 1);
            grid.Children.Add(symbol);

            var favourite = new CheckBox();
            // TwoWay writes each check or uncheck straight back to IsFavourite on the bound
            // instrument.
            favourite[!ToggleButton.IsCheckedProperty] = new Binding(nameof(InstrumentViewModel.IsFavourite)) { Mode = BindingMode.TwoWay };
            Grid.SetColumn(favourite, 2);
            grid.Children.Add(favourite);

            return grid;
        });
}
