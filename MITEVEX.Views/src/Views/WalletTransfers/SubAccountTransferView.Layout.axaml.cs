/*
 * Builds the sub-account transfer screen in code, with every piece wired to DataContext properties
 * and commands by binding path. InitializeComponent calls BuildLayout, which adds the view styles
 * and puts a Panel inside an OverlayDialogHost. That Panel overlaps a transfer form and a result
 * panel, and IsTransferFormVisible and its negation decide which one is shown. The Create* helpers
 * return new controls on each call, so one helper (such as the message box content) can serve
 * several places. Colors come from resource keys through BindResource, so they follow resource
 * changes after the tree is built.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Styling;
using Avalonia.Xaml.Interactions.Custom;
using Avalonia.Xaml.Interactivity;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.Views.Behaviors;
using MITEVEX.Core.Views.Controls;
using MITEVEX.Core.Views.Converters;
using MITEVEX.ViewModels.ViewModels.WalletTransfers;
using MITEVEX.Views.Behaviors;

namespace MITEVEX.Views.Views.WalletTransfers;

public partial class SubAccountTransferView : UserControl
{
    /// <summary>
    /// The alpha byte is zero, so this brush paints nothing, yet it is still a real brush rather
    /// than null. The menu style and the disabled style use it to clear backgrounds.
    /// </summary>
    private static readonly IBrush TransparentWhite = new ImmutableSolidColorBrush(0x00FFFFFFu);

    /// <summary>
    /// When loadXaml is false nothing is built, and the control keeps no Content.
    /// </summary>
    void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) BuildLayout();
    }

    private void BuildLayout()
    {
        // The styles are attached to this control, so they reach every control built below it in
        // the tree.
        Styles.Add(CreateViewStyles());

        var dialogHost = new OverlayDialogHost();
        var dialogBehavior = new InjectOverlayDialogServiceBehavior();
        // A Binding with no path binds to the DataContext itself, so the behavior's ServiceTarget
        // receives the view model.
        dialogBehavior.Bind(InjectServicesBehavior.ServiceTargetProperty, new Binding());
        Interaction.GetBehaviors(dialogHost).Add(dialogBehavior);

        // A plain Panel stacks both children in the same area. Their opposite visibility bindings
        // keep them from showing together.
        var panel = new Panel();
        panel.Children.Add(BuildTransferForm());
        panel.Children.Add(BuildResultPanel());
        dialogHost.Content = panel;

        Content = dialogHost;
    }

    private Control BuildTransferForm()
    {
        var transferButton = new Button
        {
            Classes = { "btnAccent" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(5, 0, 5, 10),
            Height = 40,
            Content = CreateButtonCaption("Transfer")
        };
        // This is the first child of the outer DockPanel and is docked to the bottom, so the
        // button stays pinned under the fields. The inner DockPanel, as the last child, fills the
        // space that is left.
        DockPanel.SetDock(transferButton, global::Avalonia.Controls.Dock.Bottom);
        transferButton.Bind(Button.CommandProperty, new Binding("TransferCommand"));
        // Enabling needs two inputs, which AllTrue combines. One is Amount compared against
        // DecimalZero by IsBigger. The other is SelectedCoin, tested by
        // ObjectConverters.IsNotNull. With Amount 0 or no coin picked, the first or second input
        // is false.
        transferButton.Bind(InputElement.IsEnabledProperty, new MultiBinding
        {
            Converter = AllTrue.Instance,
            Bindings =
            {
                new Binding("Amount")
                {
                    Converter = NumberComparisonConverter.IsBigger,
                    ConverterParameter = NumericConstants.DecimalZero
                },
                new Binding("SelectedCoin") { Converter = ObjectConverters.IsNotNull }
            }
        });

        var accountBox = new ComboBox
        {
            Classes = { "transferBox" },
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildAccountItem())
        };
        accountBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Accounts"));
        accountBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedAccount"));

        var coinBox = new SearchableComboBox
        {
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(5),
            Height = 44,
            MinDropDownHeight = 50,
            MaxDropDownHeight = 250,
            ItemTemplate = new FuncDataTemplate<CoinViewModel>((_, _) => (Control)CoinItemTemplate.Build(null!))
        };
        coinBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Coins"));
        BindResource(coinBox, TemplatedControl.BackgroundProperty, "swMenuBackgroundBrush");
        // TwoWay is set explicitly so that a pick in the box writes SelectedCoin back.
        // SelectedCoin also drives the enabled state of the transfer button, the amount's MaxValue
        // and the coin icon on the result panel.
        coinBox.Bind(SearchableComboBox.SelectedSearchableItemProperty, new Binding("SelectedCoin") { Mode = BindingMode.TwoWay });
        coinBox.Bind(SearchableComboBox.SearchTextProperty, new Binding("CoinSearchText"));

        var maxButton = new Button
        {
            Content = "Max",
            Classes = { "btnRoundCorners" }
        };
        BindResource(maxButton, TemplatedControl.BackgroundProperty, "swButtonBackgroundColor");
        var resetCaret = new ResetCaretBehavior();
        // The command is attached through ResetCaretBehavior on
        // ExecuteCommandBehaviorBase.CommandProperty, not through Button.Command.
        resetCaret.Bind(ExecuteCommandBehaviorBase.CommandProperty, new Binding("SetMaxAmountCommand"));
        Interaction.GetBehaviors(maxButton).Add(resetCaret);

        var amountInput = new NVC
        {
            Height = 40,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(10),
            InnerRightContent = maxButton
        };
        BindResource(amountInput, TemplatedControl.BackgroundProperty, "swMenuBackgroundBrush");
        BindResource(amountInput, TemplatedControl.BorderBrushProperty, "sw_ComboBoxBorderBrush");
        // Amount is shared with the transfer button's enabled test, so each value typed here
        // re-evaluates that MultiBinding.
        amountInput.Bind(NVC.ValueProperty, new Binding("Amount"));
        amountInput.Bind(NVC.IncrementSizeProperty, new Binding("AmountIncrement"));
        // The path goes through SelectedCoin, so the upper bound is read again whenever the
        // selected coin changes.
        amountInput.Bind(NVC.MaxValueProperty, new Binding("SelectedCoin.MaxAmount"));

        var fields = new StackPanel
        {
            Children =
            {
                new DockPanel
                {
                    // The info button is docked to the right and the label is the last child, so
                    // the label fills the space to its left.
                    Children =
                    {
                        CreateInfoButton("ShowAccountInfoCommand", "AccountInfoTooltip"),
                        new TextBlock { Text = "Account", VerticalAlignment = VerticalAlignment.Center }
                    }
                },
                accountBox,
                BuildAccountSelector(),
                new DockPanel
                {
                    Children =
                    {
                        CreateInfoButton("ShowCoinInfoCommand", "CoinInfoTooltip"),
                        new TextBlock { Text = "Coin", Margin = new Thickness(0, 11, 0, 2) }
                    }
                },
                coinBox,
                new TextBlock { Text = "Amount", Margin = new Thickness(0, 11, 0, 2) },
                amountInput
            }
        };
        // Docked to the top of the inner DockPanel. The warning, as the last child, takes the
        // space below the fields. Its Top alignment keeps it at its own height instead of
        // stretching.
        DockPanel.SetDock(fields, global::Avalonia.Controls.Dock.Top);

        var warning = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 10, 0, 10),
            VerticalAlignment = VerticalAlignment.Top,
            MinHeight = 40,
            Child = CreateMessageContent("WarningMessage")
        };
        // StringConverters.IsNotNullOrEmpty hides the warning border while WarningMessage is null
        // or empty.
        warning.Bind(Visual.IsVisibleProperty, new Binding("WarningMessage") { Converter = StringConverters.IsNotNullOrEmpty });
        BindResource(warning, Border.BackgroundProperty, "swNotificationBackgroundBrush");
        BindResource(warning, Border.BorderBrushProperty, "swStateColorWarningBrush");

        var form = new Border
        {
            CornerRadius = new CornerRadius(10),
            Child = new DockPanel
            {
                Margin = new Thickness(10),
                Children =
                {
                    transferButton,
                    new DockPanel
                    {
                        Margin = new Thickness(5, 0, 5, 0),
                        Children = { fields, warning }
                    }
                }
            }
        };
        BindResource(form, Border.BackgroundProperty, "swWidgetBackground");
        // The result panel binds the negation of this flag, so the two panels trade places when it
        // flips.
        form.Bind(Visual.IsVisibleProperty, new Binding("IsTransferFormVisible"));
        return form;
    }

    private Control BuildAccountSelector()
    {
        // There are three columns: a 50-wide label, the menu, and a 40-wide swap button. Rows 0
        // and 2 hold From and To, and the fixed 10-high row 1 is the gap between them.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("50,*,40"),
            RowDefinitions = new RowDefinitions("Auto,10,Auto"),
            Margin = new Thickness(10, 5, 5, 5)
        };
        // These styles are scoped to this grid, so only the two account menus inside it are
        // restyled.
        grid.Styles.Add(CreateMenuStyle());
        grid.Styles.Add(CreateMenuItemStyle());

        grid.Children.Add(CreateSideLabel("From", 0));
        // Each call gives its menu its own item source and header builder. The From menu reads
        // FromAccountMenuItems and the To menu reads ToAccountMenuItems.
        grid.Children.Add(CreateAccountMenu("FromAccountMenuItems", 0, BuildFromAccountHeader));
        grid.Children.Add(CreateSideLabel("To", 2));
        grid.Children.Add(CreateAccountMenu("ToAccountMenuItems", 2, BuildToAccountHeader));

        var swapIcon = new PathIcon
        {
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            RenderTransform = new RotateTransform { Angle = 90 }
        };
        BindResource(swapIcon, PathIcon.DataProperty, "iconSwap");

        var swapButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 40,
            CornerRadius = new CornerRadius(10),
            Content = swapIcon
        };
        Grid.SetColumn(swapButton, 2);
        Grid.SetRow(swapButton, 0);
        // Spanning rows 0 to 2 lets the button stand beside both the From and To rows at once.
        Grid.SetRowSpan(swapButton, 3);
        swapButton.Bind(Button.CommandProperty, new Binding("SwapAccountsCommand"));
        grid.Children.Add(swapButton);

        var border = new Border
        {
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 6, 0, 0),
            Child = grid
        };
        BindResource(border, Border.BackgroundProperty, "swMenuBackgroundBrush");
        return border;
    }

    private Control BuildResultPanel()
    {
        var doneButton = new Button
        {
            Classes = { "btnAccent" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(10),
            Height = 40,
            Content = CreateButtonCaption("Done")
        };
        doneButton.Bind(Button.CommandProperty, new Binding("DoneCommand"));

        // The summary is added first and docked to the bottom, so the From and To rows and the
        // Done button sit under the result content, which fills the rest.
        var summary = new Border
        {
            CornerRadius = new CornerRadius(10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 10, 0, 0),
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(10),
                Children =
                {
                    CreateSummaryRow("From:", "FromAccountName", new Thickness(10, 20, 10, 20)),
                    CreateSummaryRow("To:", "ToAccountName", new Thickness(10, 0, 10, 20)),
                    doneButton
                }
            }
        };
        DockPanel.SetDock(summary, global::Avalonia.Controls.Dock.Bottom);
        BindResource(summary, Border.BackgroundProperty, "swWidgetBackground");

        var error = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(10),
            VerticalAlignment = VerticalAlignment.Bottom,
            MinHeight = 40,
            MaxHeight = 80,
            Child = CreateMessageContent("ErrorMessage")
        };
        DockPanel.SetDock(error, global::Avalonia.Controls.Dock.Bottom);
        // The error box is shown only when ErrorMessage is non-empty, the same rule the warning
        // uses.
        error.Bind(Visual.IsVisibleProperty, new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty });
        BindResource(error, Border.BackgroundProperty, "swErrorBackgroundBrush");
        BindResource(error, Border.BorderBrushProperty, "swStateColorErrorBrush");

        var coinIcon = new ExCoIcon
        {
            Height = 60,
            Width = 60,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        coinIcon.Bind(ExCoIcon.CurrencyProperty, new Binding("SelectedCoin.Currency"));

        var statusText = new TextBlock
        {
            Classes = { "fontH5" },
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 5)
        };
        statusText.Bind(TextBlock.TextProperty, new Binding("TransferStatusText"));

        var approximateSign = new TextBlock
        {
            Classes = { "fontH5" },
            FontSize = 15,
            Text = "≈"
        };
        // The ≈ sign sits in its own TextBlock, so hiding it leaves just the amount centered.
        approximateSign.Bind(Visual.IsVisibleProperty, new Binding("IsAmountApproximate"));

        var amountRun = new Run();
        amountRun.Bind(Run.TextProperty, new Binding("TransferredAmount"));
        var currencyRun = new Run();
        currencyRun.Bind(Run.TextProperty, new Binding("SelectedCoin.Currency"));
        BindResource(currencyRun, TextElement.ForegroundProperty, "swForegroundSecondary");

        var amountText = new TextBlock
        {
            Classes = { "fontH5" },
            FontSize = 15
        };
        // Runs keep the amount, a space and the currency inside one TextBlock, so they lay out as
        // a single line of text. Only the currency takes the secondary foreground.
        amountText.Inlines!.Add(amountRun);
        amountText.Inlines.Add(" ");
        amountText.Inlines.Add(currencyRun);

        var result = new Border
        {
            CornerRadius = new CornerRadius(10),
            Child = new DockPanel
            {
                Children =
                {
                    error,
                    new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Children =
                        {
                            coinIcon,
                            statusText,
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Children = { approximateSign, amountText }
                            }
                        }
                    }
                }
            }
        };
        BindResource(result, Border.BackgroundProperty, "swWidgetBackground");

        var panel = new DockPanel
        {
            Children = { summary, result }
        };
        // The "!" prefix negates the bound value, so this panel shows exactly when the form is
        // hidden.
        panel.Bind(Visual.IsVisibleProperty, new Binding("!IsTransferFormVisible"));
        return panel;
    }

    private static TextBlock CreateButtonCaption(string text) =>
        new TextBlock
        {
            Classes = { "fontH5" },
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 15,
            FontWeight = FontWeight.Medium,
            Text = text
        };

    /// <summary>
    /// The command and the tooltip are both bound by path, so each call site picks its own view
    /// model members, such as ShowAccountInfoCommand with AccountInfoTooltip.
    /// </summary>
    private static Button CreateInfoButton(string commandPath, string tipPath)
    {
        var button = new Button
        {
            Classes = { "infoButton" },
            Content = new PathIcon { Classes = { "infoIcon" } }
        };
        DockPanel.SetDock(button, global::Avalonia.Controls.Dock.Right);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        button.Bind(ToolTip.TipProperty, new Binding(tipPath));
        return button;
    }

    /// <summary>
    /// Used by both the warning and the error box. messagePath chooses which view model string the
    /// text shows.
    /// </summary>
    private static Control CreateMessageContent(string messagePath)
    {
        var icon = new PathIcon
        {
            Margin = new Thickness(10),
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(icon, global::Avalonia.Controls.Dock.Left);
        BindResource(icon, PathIcon.DataProperty, "iconInfo");

        var text = new TextBlock
        {
            Classes = { "fontH6", "subHeadingMargin" },
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 5, 10, 5)
        };
        text.Bind(TextBlock.TextProperty, new Binding(messagePath));

        // The icon is docked to the left and the ScrollViewer, as the last child, fills the
        // remaining width, so wrapped text stays to the right of the icon.
        return new DockPanel
        {
            Children = { icon, new ScrollViewer { Content = text } }
        };
    }

    /// <summary>
    /// The caption is docked to the left, and the right-aligned value fills the rest, so it sits
    /// against the right edge. The callers use top margins of 20 and 0 with bottom margins of 20
    /// each, so the rows are 20 apart.
    /// </summary>
    private static Control CreateSummaryRow(string label, string valuePath, Thickness margin)
    {
        var caption = new TextBlock
        {
            Classes = { "fontH5" },
            FontSize = 12,
            Text = label
        };
        DockPanel.SetDock(caption, global::Avalonia.Controls.Dock.Left);

        var value = new TextBlock
        {
            Classes = { "fontH5" },
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        value.Bind(TextBlock.TextProperty, new Binding(valuePath));

        return new DockPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = margin,
            Children = { caption, value }
        };
    }

    /// <summary>
    /// row is 0 for From and 2 for To, matching the rows of the account selector grid.
    /// </summary>
    private static Border CreateSideLabel(string text, int row)
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(10),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 5, 0),
            Child = new TextBlock
            {
                Text = text,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 5, 0, 5)
            }
        };
        Grid.SetColumn(border, 0);
        Grid.SetRow(border, row);
        BindResource(border, Border.BackgroundProperty, "swButtonBackgroundColor");
        return border;
    }

    /// <summary>
    /// Each Menu holds a single MenuItem, whose ItemsSource comes from itemsPath and whose header
    /// comes from buildHeader. The header builder runs each time the header template builds a
    /// control.
    /// </summary>
    private static Menu CreateAccountMenu(string itemsPath, int row, Func<Control> buildHeader)
    {
        var menuItem = new MenuItem
        {
            Classes = { "MenuItemWithMenuItemViewModels", "displayMenuItem" },
            VerticalAlignment = VerticalAlignment.Stretch,
            CornerRadius = new CornerRadius(10),
            HeaderTemplate = new FuncDataTemplate<object>((_, _) => buildHeader())
        };
        menuItem.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        // The width comes from the enclosing Menu's Bounds. The Menu style stretches that Menu
        // across the grid's star column, so the item matches it. The ancestor binding resolves
        // only once the item is in the visual tree.
        menuItem.Bind(Layoutable.WidthProperty, new Binding("Bounds.Width")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Menu) }
        });

        var menu = new Menu();
        Grid.SetColumn(menu, 1);
        Grid.SetRow(menu, row);
        menu.Items.Add(menuItem);
        return menu;
    }

    /// <summary>
    /// Applies to the Menu controls in the selector grid. The transparent background lets the
    /// surrounding menu-background border show through.
    /// </summary>
    private static Style CreateMenuStyle() =>
        new Style(x => x.OfType<Menu>())
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 40d),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(TemplatedControl.BackgroundProperty, TransparentWhite)
            },
            Children = { CreateDisabledStyle() }
        };

    /// <summary>
    /// This matches only MenuItems with the displayMenuItem class, which CreateAccountMenu sets, so
    /// other menu items are left alone.
    /// </summary>
    private static Style CreateMenuItemStyle() =>
        new Style(x => x.OfType<MenuItem>().Class("displayMenuItem"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("swMenuBackgroundBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("sw_ComboBoxBorderBrush"))
            },
            Children =
            {
                new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("PART_LayoutRoot"))
                {
                    // The hover color goes on the template Border named PART_LayoutRoot, not on
                    // the MenuItem itself. It takes effect only if the applied template contains a
                    // Border of that name.
                    Setters =
                    {
                        new Setter(Border.BackgroundProperty, new DynamicResourceExtension("swButtonBackgroundColor"))
                    }
                },
                CreateSelectedLayoutRootStyle(x => x.Nesting().Class(":selected")),
                CreateSelectedLayoutRootStyle(x => x.Nesting().Class(":selected").Class(":open")),
                CreateDisabledStyle()
            }
        };

    /// <summary>
    /// The state function supplies the nesting and pseudo-class part of the selector. This method
    /// appends the PART_LayoutRoot lookup, so :selected and :selected:open get the same setters.
    /// </summary>
    private static Style CreateSelectedLayoutRootStyle(Func<Selector?, Selector> state) =>
        new Style(x => state(x).Template().OfType<Border>().Name("PART_LayoutRoot"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("swButtonBackgroundColor")),
                new Setter(Border.BorderThicknessProperty, new Thickness(0)),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("sw_ComboBoxBorderBrush"))
            }
        };

    /// <summary>
    /// A new instance is built on every call, so the Menu style and the MenuItem style each own
    /// their own disabled child style.
    /// </summary>
    private static Style CreateDisabledStyle() =>
        new Style(x => x.Nesting().Class(":disabled"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("swButtonDisabledBrush")),
                new Setter(TemplatedControl.BackgroundProperty, TransparentWhite)
            }
        };

    /// <summary>
    /// Binds through a dynamic resource, so the property is looked up again whenever the resource
    /// for the key changes, rather than being read once at build time.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.Bind(property, new DynamicResourceExtension(key));
}
