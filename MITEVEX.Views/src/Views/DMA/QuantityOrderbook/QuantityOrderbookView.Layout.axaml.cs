/*
 * Builds this view's styles and visual tree in code, in one pass through PopulateLayout. It first
 * attaches a service behavior and registers styles on the control's own Styles collection: decimal
 * blocks, buy/sell buttons, the order-control combo box and toggle, and dash placeholders. It then
 * fills a DockPanel from top to bottom with a bid/spread/ask summary row, the order-type and
 * reduce-only controls, a five-column header, one row per orderbook level, and the account
 * information view. The static helpers build the repeated pieces, and every binding path resolves
 * against the view's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Xaml.Interactivity;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.Views.Behaviors;
using MITEVEX.ViewModels.ViewModels.DMA.QuantityOrderbook;
using MITEVEX.Views.Views.DMA.TradeTicket.AccountInstrumentInformation;
using System.Linq;
using DecimalBlock = VirtualGrid.Avalonia.Controls.DecimalBlock;

namespace MITEVEX.Views.Views.DMA.QuantityOrderbook;

public partial class QuantityOrderbookView : UserControl
{
    private void PopulateLayout()
    {
        // A Binding with no path binds ServiceTargetProperty to the DataContext itself, so the
        // behavior follows whatever view model is set on this control.
        var serviceBehavior = new InjectOverlayDialogServiceBehavior();
        serviceBehavior.Bind(InjectServicesBehavior.ServiceTargetProperty, new Binding());
        Interaction.GetBehaviors(this).Add(serviceBehavior);

        // The brush is read once, here, and passed to plain setters below rather than to
        // DynamicSetter. Later changes to that resource do not reach the combo box or toggle
        // borders. It is null when there is no current Application.
        var numericBorderBrush = Application.Current?.FindResource("swNumericValueControlBorderBrush");

        // Applies to every DecimalBlock under this control, including the ones in the summary
        // cells and in each level row. Shading uses half opacity and starts at one fractional
        // digit.
        var decimalBlockStyle = new Style(x => x.OfType<DecimalBlock>());
        decimalBlockStyle.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        decimalBlockStyle.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));
        decimalBlockStyle.Setters.Add(new Setter(DecimalBlock.ShadeOpacityProperty, 0.5));
        decimalBlockStyle.Setters.Add(new Setter(DecimalBlock.MinimumFractionalDigitsForShadingProperty, 1));
        Styles.Add(decimalBlockStyle);

        // OfType matches the exact type, so this targets Button instances only. The nested
        // children below add colours by the "buy" and "sell" classes.
        var buttonStyle = new Style(x => x.OfType<Button>());
        buttonStyle.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
        buttonStyle.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3)));
        buttonStyle.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));
        buttonStyle.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        buttonStyle.Setters.Add(new Setter(Layoutable.WidthProperty, 40d));
        buttonStyle.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch));
        buttonStyle.Setters.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        buttonStyle.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(2)));
        buttonStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 2, 0, 2)));
        buttonStyle.Children.Add(CreateSideStyle("buy", "swForegroundPositiveGreen"));
        buttonStyle.Children.Add(CreateSideStyle("sell", "swForegroundNegativeRed"));

        // Matches a buy or sell button that is also disabled. It is added after both side styles,
        // so where both match, its grey brushes and transparent background replace the side
        // colours. Opacity is pinned at 1, so the disabled look is carried by colour alone.
        var disabledSideStyle = new Style(x => Selectors.Or(
            x.Nesting().Class("buy").Class(":disabled"),
            x.Nesting().Class("sell").Class(":disabled")));
        disabledSideStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent));
        disabledSideStyle.Setters.Add(DynamicSetter(TemplatedControl.ForegroundProperty, "swForegroundDisabled"));
        disabledSideStyle.Setters.Add(DynamicSetter(TemplatedControl.BorderBrushProperty, "swForegroundDisabled"));
        disabledSideStyle.Setters.Add(new Setter(Visual.OpacityProperty, 1d));
        // The same brushes are repeated on the template's PART_ContentPresenter, so that the
        // presenter's own state brushes are replaced as well as the control's properties.
        var disabledPresenterStyle = new Style(x => x.Nesting().Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        disabledPresenterStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent));
        disabledPresenterStyle.Setters.Add(DynamicSetter(ContentPresenter.ForegroundProperty, "swForegroundDisabled"));
        disabledPresenterStyle.Setters.Add(DynamicSetter(ContentPresenter.BorderBrushProperty, "swForegroundDisabled"));
        disabledSideStyle.Children.Add(disabledPresenterStyle);
        buttonStyle.Children.Add(disabledSideStyle);
        Styles.Add(buttonStyle);

        // Only combo boxes carrying the "orderControl" class are affected, which here means the
        // order-type selector.
        var comboBoxStyle = new Style(x => x.OfType<ComboBox>().Class("orderControl"));
        comboBoxStyle.Setters.Add(new Setter(Layoutable.MinHeightProperty, 24d));
        comboBoxStyle.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        comboBoxStyle.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        comboBoxStyle.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5)));
        comboBoxStyle.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, numericBorderBrush));
        comboBoxStyle.Setters.Add(DynamicSetter(TemplatedControl.BackgroundProperty, "swNumericValueControlBackgroundBrush"));
        comboBoxStyle.Setters.Add(new Setter(ComboBox.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        // On hover, the template's Border named "Background" is repainted, not the ComboBox's own
        // Background property.
        var comboBoxPointerOverStyle = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("Background"));
        comboBoxPointerOverStyle.Setters.Add(DynamicSetter(Border.BackgroundProperty, "swButtonPointerOverBrush"));
        comboBoxStyle.Children.Add(comboBoxPointerOverStyle);
        Styles.Add(comboBoxStyle);

        var toggleStyle = new Style(x => x.OfType<ToggleButton>().Class("orderControl"));
        toggleStyle.Setters.Add(new Setter(Layoutable.MinHeightProperty, 24d));
        toggleStyle.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        toggleStyle.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        // NaN is Avalonia's automatic width. With Stretch alignment, the toggle fills its grid
        // column instead of taking a fixed width.
        toggleStyle.Setters.Add(new Setter(Layoutable.WidthProperty, double.NaN));
        toggleStyle.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0)));
        toggleStyle.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5)));
        toggleStyle.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
        toggleStyle.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, numericBorderBrush));
        toggleStyle.Setters.Add(DynamicSetter(TemplatedControl.BackgroundProperty, "swNumericValueControlBackgroundBrush"));
        toggleStyle.Setters.Add(DynamicSetter(TemplatedControl.ForegroundProperty, "sw_TextForeground"));
        toggleStyle.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));

        // These presenter styles are added in the order idle, pointer-over, pressed, checked,
        // disabled. Where several match at once, the later one wins. A checked toggle under the
        // pointer, for example, shows the accent fill rather than the hover brush.
        var togglePresenterStyle = new Style(x => x.Nesting().Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        togglePresenterStyle.Setters.Add(DynamicSetter(ContentPresenter.BackgroundProperty, "swNumericValueControlBackgroundBrush"));
        togglePresenterStyle.Setters.Add(new Setter(ContentPresenter.BorderBrushProperty, numericBorderBrush));
        toggleStyle.Children.Add(togglePresenterStyle);

        var togglePointerOverStyle = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        togglePointerOverStyle.Setters.Add(DynamicSetter(ContentPresenter.BackgroundProperty, "swButtonPointerOverBrush"));
        togglePointerOverStyle.Setters.Add(new Setter(ContentPresenter.BorderBrushProperty, Brushes.Transparent));
        toggleStyle.Children.Add(togglePointerOverStyle);

        var togglePressedStyle = new Style(x => x.Nesting().Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        togglePressedStyle.Setters.Add(DynamicSetter(ContentPresenter.BackgroundProperty, "ToggleButtonBackgroundIndeterminatePressed"));
        togglePressedStyle.Setters.Add(DynamicSetter(ContentPresenter.BorderBrushProperty, "ToggleButtonBorderBrushIndeterminatePressed"));
        toggleStyle.Children.Add(togglePressedStyle);

        var toggleCheckedStyle = new Style(x => x.Nesting().Class(":checked").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        toggleCheckedStyle.Setters.Add(DynamicSetter(ContentPresenter.BackgroundProperty, "swButtonAccentFillBrush"));
        toggleCheckedStyle.Setters.Add(DynamicSetter(ContentPresenter.BorderBrushProperty, "swButtonAccentFillBrush"));
        toggleCheckedStyle.Setters.Add(DynamicSetter(ContentPresenter.ForegroundProperty, "swCommonSecondaryBackground"));
        toggleStyle.Children.Add(toggleCheckedStyle);

        var toggleDisabledStyle = new Style(x => x.Nesting().Class(":disabled").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        toggleDisabledStyle.Setters.Add(DynamicSetter(ContentPresenter.BackgroundProperty, "swNumericValueControlDisabledBackgroundBrush"));
        // The opacity sits on the presenter only, so a disabled toggle is dimmed to 30% inside its
        // template.
        toggleDisabledStyle.Setters.Add(new Setter(Visual.OpacityProperty, 0.3));
        toggleStyle.Children.Add(toggleDisabledStyle);
        Styles.Add(toggleStyle);

        // The dash comes from the style, so a TextBlock only needs the "placeholder" class to show
        // "-" centred.
        var placeholderStyle = new Style(x => x.OfType<TextBlock>().Class("placeholder"));
        placeholderStyle.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));
        placeholderStyle.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        placeholderStyle.Setters.Add(new Setter(TextBlock.TextProperty, "-"));
        Styles.Add(placeholderStyle);

        // Each child below is docked Top and stacks in the order it is added. DockPanel's default
        // LastChildFill gives the remaining height to the final child.
        var root = new DockPanel();
        Content = root;

        // The three equal columns are filled left to right: bid in column 0 (the default), spread
        // in column 1 and ask in column 2.
        var summaryGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            Height = 50
        };
        DockPanel.SetDock(summaryGrid, Avalonia.Controls.Dock.Top);
        root.Children.Add(summaryGrid);

        summaryGrid.Children.Add(CreatePriceCell("Orderbook.BidPrice"));

        var spreadCell = new Grid();
        Grid.SetColumn(spreadCell, 1);
        // The spread is always shown with two decimals. The bid and ask instead take their
        // decimals from Orderbook.PriceDecimals.
        var spreadBlock = new DecimalBlock { Decimals = NumericConstants.IntTwo };
        spreadBlock.Bind(DecimalBlock.ValueProperty, new Binding("Orderbook.Spread"));
        spreadBlock.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("swForegroundSecondary2"));
        // This binding and the one on the placeholder use IsNotNull and IsNull on the same path,
        // so exactly one of the two is visible. A null spread shows "-".
        spreadBlock.Bind(Visual.IsVisibleProperty, new Binding("Orderbook.Spread") { Converter = ObjectConverters.IsNotNull });
        spreadCell.Children.Add(spreadBlock);
        var spreadPlaceholder = new TextBlock();
        spreadPlaceholder.Classes.Add("placeholder");
        spreadPlaceholder.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("swForegroundSecondary2"));
        spreadPlaceholder.Bind(Visual.IsVisibleProperty, new Binding("Orderbook.Spread") { Converter = ObjectConverters.IsNull });
        spreadCell.Children.Add(spreadPlaceholder);
        summaryGrid.Children.Add(spreadCell);

        var askCell = CreatePriceCell("Orderbook.AskPrice");
        Grid.SetColumn(askCell, 2);
        summaryGrid.Children.Add(askCell);

        // The two columns hold the order-type combo box in column 0 and the reduce-only toggle in
        // column 1.
        var orderControlsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 4,
            Margin = new Thickness(8, 0, 8, 12)
        };
        DockPanel.SetDock(orderControlsGrid, Avalonia.Controls.Dock.Top);
        root.Children.Add(orderControlsGrid);

        var orderTypeComboBox = new ComboBox();
        orderTypeComboBox.Classes.Add("orderControl");
        // The list of order types and the selected one come from the view model, and the selection
        // is written back through the binding.
        orderTypeComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("OrderTypes"));
        orderTypeComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedOrderType"));
        orderControlsGrid.Children.Add(orderTypeComboBox);

        var reduceOnlyToggle = new ToggleButton { Content = "Reduce Only" };
        reduceOnlyToggle.Classes.Add("orderControl");
        Grid.SetColumn(reduceOnlyToggle, 1);
        reduceOnlyToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("ReduceOnly"));
        // When IsReduceOnlyEnabled is false, the toggle takes the disabled presenter style defined
        // above.
        reduceOnlyToggle.Bind(InputElement.IsEnabledProperty, new Binding("IsReduceOnlyEnabled"));
        orderControlsGrid.Children.Add(reduceOnlyToggle);

        // A UniformGrid fills its cells in the order children are added. The five columns
        // therefore read QTY, AVG PX, SPREAD, AVG PX, QTY, mirroring the two sides around the
        // spread.
        var headerGrid = new UniformGrid
        {
            Columns = 5,
            Margin = new Thickness(0, 0, 0, 4)
        };
        DockPanel.SetDock(headerGrid, Avalonia.Controls.Dock.Top);
        // This style is registered on headerGrid.Styles, so it affects only the header texts and
        // not the placeholders or the level rows.
        var headerTextStyle = new Style(x => x.OfType<TextBlock>());
        headerTextStyle.Setters.Add(DynamicSetter(TextBlock.ForegroundProperty, "swForegroundSecondary2"));
        headerTextStyle.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));
        headerTextStyle.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        headerGrid.Styles.Add(headerTextStyle);
        headerGrid.Children.Add(CreateQuantityHeader());
        headerGrid.Children.Add(new TextBlock { Text = "AVG PX" });
        headerGrid.Children.Add(new TextBlock { Text = "SPREAD" });
        headerGrid.Children.Add(new TextBlock { Text = "AVG PX" });
        headerGrid.Children.Add(CreateQuantityHeader());
        root.Children.Add(headerGrid);

        // The template ignores the item argument and builds each row only from the name scope.
        // Each row's bindings rely on the row's DataContext being its
        // QuantityOrderbookViewModelItem from Orderbook.Levels.
        var levelsControl = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<QuantityOrderbookViewModelItem>((_, nameScope) => BuildRow(nameScope))
        };
        DockPanel.SetDock(levelsControl, Avalonia.Controls.Dock.Top);
        levelsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("Orderbook.Levels"));
        root.Children.Add(levelsControl);

        var accountInformationView = new AccountInformationView
        {
            Margin = new Thickness(10)
        };
        DockPanel.SetDock(accountInformationView, Avalonia.Controls.Dock.Top);
        // The account view gets its own DataContext, so its bindings resolve against the
        // AccountInformation object rather than this view's model.
        accountInformationView.Bind(StyledElement.DataContextProperty, new Binding("AccountInformation"));
        root.Children.Add(accountInformationView);

        // As the last child, this empty Border takes the leftover height, so all the docked
        // sections stay packed at the top.
        root.Children.Add(new Border());
    }

    /// <summary>
    /// Nested under the button style, so the selector becomes a Button with the given class. With
    /// ("buy", "swForegroundPositiveGreen"), text and border are green. On hover, the presenter is
    /// filled with the same green and the whole button drops to 0.7 opacity.
    /// </summary>
    private static Style CreateSideStyle(string sideClass, string brushKey)
    {
        var sideStyle = new Style(x => x.Nesting().Class(sideClass));
        sideStyle.Setters.Add(DynamicSetter(TemplatedControl.ForegroundProperty, brushKey));
        sideStyle.Setters.Add(DynamicSetter(TemplatedControl.BorderBrushProperty, brushKey));

        var presenterStyle = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        presenterStyle.Setters.Add(DynamicSetter(ContentPresenter.BackgroundProperty, brushKey));
        presenterStyle.Setters.Add(DynamicSetter(ContentPresenter.BorderBrushProperty, brushKey));
        sideStyle.Children.Add(presenterStyle);

        var pointerOverStyle = new Style(x => x.Nesting().Class(":pointerover"));
        pointerOverStyle.Setters.Add(new Setter(Visual.OpacityProperty, 0.7));
        sideStyle.Children.Add(pointerOverStyle);

        return sideStyle;
    }

    /// <summary>
    /// The price path is bound three times: once for the value and once in each visibility
    /// converter. For "Orderbook.AskPrice", a null ask hides the DecimalBlock and shows "-" in the
    /// same fontH3 size. Decimals, shading and significant decimals come from the shared Orderbook
    /// settings, so bid and ask always match.
    /// </summary>
    private static Grid CreatePriceCell(string pricePath)
    {
        var cell = new Grid();

        var priceBlock = new DecimalBlock();
        priceBlock.Bind(DecimalBlock.ValueProperty, new Binding(pricePath));
        priceBlock.Bind(DecimalBlock.DecimalsProperty, new Binding("Orderbook.PriceDecimals"));
        priceBlock.Classes.Add("fontH3");
        priceBlock.Bind(DecimalBlock.DoShadingProperty, new Binding("Orderbook.DoShading"));
        priceBlock.Bind(DecimalBlock.SignificantDecimalsProperty, new Binding("Orderbook.SignificantDecimals"));
        priceBlock.Bind(Visual.IsVisibleProperty, new Binding(pricePath) { Converter = ObjectConverters.IsNotNull });
        cell.Children.Add(priceBlock);

        var placeholder = new TextBlock();
        placeholder.Classes.Add("placeholder");
        placeholder.Classes.Add("fontH3");
        placeholder.Bind(Visual.IsVisibleProperty, new Binding(pricePath) { Converter = ObjectConverters.IsNull });
        cell.Children.Add(placeholder);

        return cell;
    }

    /// <summary>
    /// A fresh TextBlock is built on each call, because one element cannot sit in two grid cells.
    /// The currency Run is formatted as "({0})", so a Currency of "USD" gives "QTY (USD)". The
    /// binding is OneWay since the text is never edited.
    /// </summary>
    private static TextBlock CreateQuantityHeader()
    {
        var currencyRun = new Run();
        currencyRun.Bind(Run.TextProperty, new Binding("Currency")
        {
            StringFormat = "({0})",
            Mode = BindingMode.OneWay
        });

        return new TextBlock
        {
            Inlines = new InlineCollection
            {
                new Run("QTY"),
                new Run(" "),
                currencyRun
            }
        };
    }

    /// <summary>
    /// The resource is looked up by key at runtime, and the setter follows later changes to it,
    /// such as a theme switch. This is unlike the value read once into numericBorderBrush.
    /// </summary>
    private static Setter DynamicSetter(AvaloniaProperty property, string resourceKey)
    {
        return new Setter(property, new DynamicResourceExtension(resourceKey));
    }
}
