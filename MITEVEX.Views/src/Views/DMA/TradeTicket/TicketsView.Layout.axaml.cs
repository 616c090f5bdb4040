/*
 * Builds the trade ticket view in code: it attaches the overlay dialog behavior, registers shared
 * styles, then stacks a header, premium banner, quantity and notional inputs with feedback,
 * quick-fill buttons, metrics, the selected ticket and its validation message. Every control binds
 * by path to the DataContext, and brushes and icons come through FindStaticResource.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Xaml.Interactivity;
using MITEVEX.Core.Views.Behaviors;
using MITEVEX.Core.Views.Controls;
using MITEVEX.Core.Views.Converters;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.ViewModels;
using MITEVEX.ViewModels.ViewModels.DMA;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket;
using MITEVEX.Views.Controls;
using MITEVEX.Views.Views.PremiumButton;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MITEVEX.Views.Views.DMA.TradeTicket;

/// <summary>
/// Ticket used to specify the values of a single order to be sent
/// </summary>
public partial class TicketsView : UserControl
{
    /// <summary>
    /// Each quick-fill button binds its Tag to a preset quantity, sends that Tag as the command
    /// parameter, and shows it with a "+" prefix only while IncrementQuantitiesOnQuickFill is true.
    /// </summary>
    private void InitializeComponent()
    {
        var dialogBehavior = new InjectOverlayDialogServiceBehavior();
        dialogBehavior.Bind(InjectServicesBehavior.ServiceTargetProperty, new Binding(), this);
        Interaction.GetBehaviors(this).Add(dialogBehavior);

        Styles.Add(new Style(x => x.Is<Control>().Class("mainParameterMargin"))
        {
            Setters = { new Setter(Layoutable.MarginProperty, new Thickness(0, 10, 0, 0)) }
        });
        Styles.Add(new Style(x => x.Is<Control>().Class("subParameterMargin"))
        {
            Setters = { new Setter(Layoutable.MarginProperty, new Thickness(10, 5, 0, 0)) }
        });
        Styles.Add(new Style(x => Selectors.Or(x.OfType<NVC>().Class("optionalNVC"), x.OfType<MITEVEX.Views.Controls.PriceNVC>().Class("optionalNVC")))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Layoutable.HeightProperty, 26d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 0, 2))
            }
        });
        Styles.Add(new Style(x => x.OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("swNumericValueControlBackgroundBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, FindStaticResource("swNumericValueControlBorderBrush")),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5))
            },
            Children =
            {
                new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("Background"))
                {
                    Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("swButtonPointerOverBrush")) }
                },
                new Style(x => x.Nesting().Class(":disabled").Template().OfType<Border>().Name("Background"))
                {
                    Setters =
                    {
                        new Setter(Border.BackgroundProperty, new DynamicResourceExtension("swNumericValueControlDisabledBackgroundBrush")),
                        new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("swNumericValueControlDisabledBackgroundBrush")),
                        new Setter(Visual.OpacityProperty, 0.3)
                    }
                }
            }
        });
        Styles.Add(new Style(x => x.OfType<ToggleSwitch>())
        {
            Setters = { new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 5, 0)) }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("subText"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("swForegroundSecondary2")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 10, 0))
            }
        });

        var rootPanel = new StackPanel();
        Content = rootPanel;

        // Header: ticket type selection and buy / sell side
        var headerPanel = new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 10),
            HorizontalSpacing = 5,
            Height = 30
        };
        rootPanel.Children.Add(headerPanel);

        var infoButton = new Button();
        Avalonia.Controls.DockPanel.SetDock(infoButton, Avalonia.Controls.Dock.Right);
        infoButton.Classes.Add("btnRoundCorners");
        infoButton.Bind(Button.CommandProperty, new Binding("ShowTicketDescriptionCommand"));
        infoButton.VerticalAlignment = VerticalAlignment.Stretch;
        infoButton.Bind(ToolTip.TipProperty, new Binding("SelectedTradeTicket.TicketDescription"));
        infoButton.Content = new PathIcon
        {
            Data = FindStaticResource("iconInformation") as Geometry,
            Height = 14
        };
        headerPanel.Children.Add(infoButton);

        var ticketComboBox = new ComboBox();
        ticketComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("TradeTickets"));
        ticketComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedTradeTicket") { Mode = BindingMode.TwoWay });
        ticketComboBox.Width = 120;
        ticketComboBox.VerticalAlignment = VerticalAlignment.Stretch;
        Avalonia.Controls.DockPanel.SetDock(ticketComboBox, Avalonia.Controls.Dock.Right);
        ticketComboBox.Styles.Add(new Style(x => x.OfType<ComboBoxItem>())
        {
            Setters =
            {
                new Setter(InputElement.IsEnabledProperty, new MultiBinding
                {
                    Converter = BoolConverters.And,
                    Bindings = { new Binding("IsTicketEnabledForPurpose"), new Binding("IsTicketEnabledForUserOnExchange") }
                }),
                new Setter(Visual.IsVisibleProperty, new Binding("IsTicketEnabledForPurpose"))
            }
        });
        ticketComboBox.ItemTemplate = TitleTemplate;
        headerPanel.Children.Add(ticketComboBox);

        var sideListBox = new ListBox();
        sideListBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("TicketData.SelectedBuySell"));
        sideListBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("BuySellOptions"));
        sideListBox.Background = FindStaticResource("swNumericValueControlBorderBrush") as IBrush;
        sideListBox.CornerRadius = new CornerRadius(5);
        sideListBox.BindClass("sell", new Binding("TicketData.SelectedBuySell") { Converter = ObjectConverters.Equal, ConverterParameter = BuySell.Sell }, null);
        sideListBox.BindClass("buy", new Binding("TicketData.SelectedBuySell") { Converter = ObjectConverters.Equal, ConverterParameter = BuySell.Buy }, null);
        sideListBox.Styles.Add(new Style(x => x.OfType<ListBox>().Class("buy").Descendant().OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("swButtonBuyBrush")) }
        });
        sideListBox.Styles.Add(new Style(x => x.OfType<ListBox>().Class("sell").Descendant().OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("swButtonSellBrush")) }
        });
        sideListBox.Styles.Add(new Style(x => x.OfType<ListBox>().Class(":disabled").Descendant().OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("swForegroundDisabled"))
            }
        });
        sideListBox.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4)),
                new Setter(Layoutable.MarginProperty, new Thickness(2)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });
        sideListBox.ItemsPanel = TicketsPanelTemplate;
        headerPanel.Children.Add(sideListBox);

        // Upgrade banner
        var premiumPanel = new Panel();
        premiumPanel.Bind(Visual.IsVisibleProperty, new Binding("!UserCanTradeTicketType"));
        var premiumBanner = new PremiumBannerView { Margin = new Thickness(0, 0, 0, 5) };
        premiumBanner.Bind(Visual.IsVisibleProperty, new Binding("!UserCanTradeTicketType"));
        premiumBanner.Bind(StyledElement.DataContextProperty, new Binding("PremiumButton"));
        premiumPanel.Children.Add(premiumBanner);
        rootPanel.Children.Add(premiumPanel);

        // Quantity and notional
        var parametersGrid = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
        parametersGrid.RowDefinitions.Add(new RowDefinition(15, GridUnitType.Pixel));
        parametersGrid.RowDefinitions.Add(new RowDefinition(30, GridUnitType.Pixel));
        parametersGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto) { MinHeight = 6 });
        parametersGrid.RowDefinitions.Add(new RowDefinition(30, GridUnitType.Pixel));
        parametersGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto) { MinHeight = 6 });
        parametersGrid.RowDefinitions.Add(new RowDefinition(25, GridUnitType.Pixel));
        rootPanel.Children.Add(parametersGrid);

        var quantityLabel = new TextBlock { Text = "Quantity" };
        Grid.SetRow(quantityLabel, 0);
        parametersGrid.Children.Add(quantityLabel);

        var quantityPanel = new DockPanel
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        Grid.SetRow(quantityPanel, 1);
        parametersGrid.Children.Add(quantityPanel);

        var quantityInput = new NVC();
        quantityInput.Bind(NVC.IncrementSizeProperty, new Binding("TicketData.IncrementSizeDefault"));
        quantityInput.Bind(NVC.SelectedItemProperty, new Binding("TicketData.CurrencyDefault"));
        quantityInput.Bind(NVC.ValueProperty, new Binding("TicketData.QuantityDefault") { Mode = BindingMode.TwoWay });
        quantityInput.Bind(NVC.WatermarkProperty, new Binding("TicketData.CurrencyDefault") { Converter = DisplayFormatConverter.SplitStringOnCaptialLetters });
        quantityInput.Bind(InputElement.IsEnabledProperty, new Binding("TicketData.IsDefaultQuantityEntryAllowed"));
        quantityInput.Bind(NVC.ShowIncrementButtonsProperty, new Binding("ShowQuantityIncrementButtons"));
        quantityInput.BindClass("isHighlighted", new Binding("TicketData.IsLastSetCurrencyDefaultCurrency"), null);
        quantityInput.BindClass("isError", new Binding("TicketData.FeedbackDefault.Status") { Converter = ObjectConverters.Equal, ConverterParameter = SWTradeQtyStatus.Error }, null);
        quantityPanel.Children.Add(quantityInput);

        parametersGrid.Children.Add(CreateFeedbackText("TicketData.FeedbackDefault", 2));

        var notionalInput = new NVC();
        Grid.SetRow(notionalInput, 3);
        notionalInput.Bind(NVC.IncrementSizeProperty, new Binding("TicketData.IncrementSizeAlternate"));
        notionalInput.ShowApproximateSign = true;
        notionalInput.Bind(NVC.ValueProperty, new Binding("TicketData.QuantityAlternate") { Mode = BindingMode.TwoWay });
        notionalInput.Bind(InputElement.IsEnabledProperty, new Binding("TicketData.IsAlternateQuantityEntryAllowed"));
        notionalInput.Bind(NVC.ItemsProperty, new Binding("TicketData.AlternateCurrencies"));
        notionalInput.ShowIncrementButtons = false;
        notionalInput.Bind(NVC.SelectedItemProperty, new Binding("TicketData.CurrencyAlternate") { Mode = BindingMode.TwoWay });
        notionalInput.Bind(NVC.WatermarkProperty, new Binding("TicketData.CurrencyAlternate") { Converter = DisplayFormatConverter.SplitStringOnCaptialLetters });
        notionalInput.BindClass("isHighlighted", new Binding("TicketData.IsLastSetCurrencyAlternateCurrency"), null);
        notionalInput.BindClass("isError", new Binding("TicketData.FeedbackAlternate.Status") { Converter = ObjectConverters.Equal, ConverterParameter = SWTradeQtyStatus.Error }, null);
        parametersGrid.Children.Add(notionalInput);

        parametersGrid.Children.Add(CreateFeedbackText("TicketData.FeedbackAlternate", 4));

        // Preset value buttons
        var quickValuesBorder = new Border
        {
            BorderBrush = FindStaticResource("swNumericValueControlBorderBrush") as IBrush,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(1)
        };
        Grid.SetRow(quickValuesBorder, 5);
        quickValuesBorder.Bind(InputElement.IsEnabledProperty, new Binding("TicketData.IsAlternateQuantityEntryAllowed"));
        quickValuesBorder.Styles.Add(new Style(x => x.OfType<Border>())
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("swNumericValueControlBackgroundBrush")) },
            Children =
            {
                new Style(x => x.Nesting().Class(":disabled"))
                {
                    Setters =
                    {
                        new Setter(Border.BackgroundProperty, new DynamicResourceExtension("swNumericValueControlDisabledBackgroundBrush")),
                        new Setter(Visual.OpacityProperty, 0.3)
                    }
                }
            }
        });
        parametersGrid.Children.Add(quickValuesBorder);

        var quickValuesGrid = new UniformGrid { Columns = 6 };
        quickValuesGrid.Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(InputElement.IsEnabledProperty, new Binding("TicketData.IsAlternateQuantityEntryAllowed"))
            },
            Children =
            {
                new Style(x => x.Nesting().Class("incrementValue"))
                {
                    Setters =
                    {
                        new Setter(ContentControl.ContentProperty, new Binding("Tag.Value")
                        {
                            RelativeSource = new RelativeSource(RelativeSourceMode.Self),
                            Converter = DisplayFormatConverter.AbbreviateDecimal,
                            StringFormat = "+{0}"
                        })
                    }
                },
                new Style(x => x.Nesting().Class("setValue"))
                {
                    Setters =
                    {
                        new Setter(ContentControl.ContentProperty, new Binding("Tag.Value")
                        {
                            RelativeSource = new RelativeSource(RelativeSourceMode.Self),
                            Converter = DisplayFormatConverter.AbbreviateDecimal
                        })
                    }
                }
            }
        });
        quickValuesBorder.Child = quickValuesGrid;

        var firstQuickValueButton = CreateQuickValueButton("TicketData.QuickFillQuantity1");
        BindCornerRadius(firstQuickValueButton, "1001");
        quickValuesGrid.Children.Add(firstQuickValueButton);
        quickValuesGrid.Children.Add(CreateQuickValueButton("TicketData.QuickFillQuantity2"));
        quickValuesGrid.Children.Add(CreateQuickValueButton("TicketData.QuickFillQuantity3"));
        quickValuesGrid.Children.Add(CreateQuickValueButton("TicketData.QuickFillQuantity4"));
        quickValuesGrid.Children.Add(CreateQuickValueButton("TicketData.QuickFillQuantity5"));

        var clearButton = new Button { Content = "CE" };
        clearButton.Bind(Button.CommandProperty, new Binding("ClearCommand"));
        BindCornerRadius(clearButton, "0110");
        quickValuesGrid.Children.Add(clearButton);

        // Metrics, selected ticket details and validation message
        var preTradeMetrics = new PreTradeMetricsView();
        preTradeMetrics.Bind(StyledElement.DataContextProperty, new Binding("TicketData.PreTradeMetrics"));
        rootPanel.Children.Add(preTradeMetrics);

        var ticketContent = new ContentControl();
        ticketContent.Bind(ContentControl.ContentProperty, new Binding("SelectedTradeTicket"));
        ticketContent.Margin = new Thickness(0, 10, 0, 10);
        ticketContent.HorizontalAlignment = HorizontalAlignment.Stretch;
        rootPanel.Children.Add(ticketContent);

        var validationText = new TextBlock();
        validationText.Bind(TextBlock.TextProperty, new Binding("SelectedTradeTicket.ValidationErrorMessage") { TargetNullValue = null });
        validationText.Foreground = FindStaticResource("swStateColorErrorBrush") as IBrush;
        validationText.Margin = new Thickness(0, 0, 0, 10);
        validationText.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings =
            {
                new Binding("SelectedTradeTicket") { Converter = ObjectConverters.IsNotNull },
                new Binding("!SelectedTradeTicket.IsTicketParametersValid")
            }
        });
        rootPanel.Children.Add(validationText);

        TextBlock CreateFeedbackText(string feedbackPath, int row)
        {
            var feedbackText = new TextBlock();
            Grid.SetRow(feedbackText, row);
            feedbackText.Bind(TextBlock.TextProperty, new Binding(feedbackPath + ".Feedback"));
            feedbackText.Margin = new Thickness(5, 0, 0, 0);
            feedbackText.Bind(Visual.IsVisibleProperty, new Binding(feedbackPath + ".Feedback") { Converter = StringConverters.IsNotNullOrEmpty });
            feedbackText.Bind(TextBlock.ForegroundProperty, new Binding(feedbackPath + ".Status")
            {
                Converter = FindStaticResource("FeedbackForegroundConverter") as IValueConverter
            });
            return feedbackText;
        }

        Button CreateQuickValueButton(string valuePath)
        {
            var button = new Button();
            button.Bind(Control.TagProperty, new Binding(valuePath));
            button.Bind(Button.CommandProperty, new Binding("QuickFillQuantityCommand"));
            button.Bind(Button.CommandParameterProperty, new Binding("Tag") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
            button.BindClass("incrementValue", new Binding("IncrementQuantitiesOnQuickFill"), null);
            button.BindClass("setValue", new Binding("!IncrementQuantitiesOnQuickFill"), null);
            return button;
        }

        void BindCornerRadius(Button button, string corners)
        {
            button.Bind(TemplatedControl.CornerRadiusProperty, new Binding("CornerRadius")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Border) },
                Converter = CornerRadiusConverter.Instance,
                ConverterParameter = corners
            });
        }
    }

    /// <summary>
    /// Searches this control's resource scope first and falls back to application resources, giving
    /// null when there is no current application.
    /// </summary>
    private object? FindStaticResource(string key) =>
        this.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);
}
