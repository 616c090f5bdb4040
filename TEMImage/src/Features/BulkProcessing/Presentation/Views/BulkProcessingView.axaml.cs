/*
 * Builds the bulk-processing window in code: resource-driven chrome, local styles, then a header,
 * a card pairing the line list with sign-flip and gate tabs, and a status footer, each bound by
 * property name to the view model.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using TEMImage.Features.BulkProcessing.Presentation.ViewModels;
using TEMImage.Shared.UI.Controls;
using TEMImage.Shared.UI.WIndowSizing;
using TEMImage.Shared.UI.Windowing;
using Path = Avalonia.Controls.Shapes.Path;
using Strings = TEMImage.Lang.Resources;

namespace TEMImage.Features.BulkProcessing.Presentation.Views;

/// <summary>Modal window for applying sign flips or gate changes to selected lines of a project.</summary>
public partial class BulkProcessingView : Window, IPreShowScreenConstrainable
{
    /// <summary>
    /// Resources are added before the styles because their setters, and later layout code, look
    /// them up with FindResource.
    /// </summary>
    private void InitializeComponent()
    {
        Title = Strings.BulkProc_Title;
        this[!Layoutable.WidthProperty] = new DynamicResourceExtension(DesiredWidthResourceKey);
        this[!Layoutable.HeightProperty] = new DynamicResourceExtension(DesiredHeightResourceKey);
        this[!Layoutable.MinHeightProperty] = new DynamicResourceExtension("Window.Height.Small");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SystemDecorations = SystemDecorations.None;
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
        this[!Window.ExtendClientAreaTitleBarHeightHintProperty] = new DynamicResourceExtension("Window.Chrome.TitleBarHeightHint");
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        CanResize = true;
        SizeToContent = SizeToContent.Manual;
        ShowInTaskbar = true;
        this[!WindowChrome.EnableModalAttentionProperty] = new Binding("!IsProcessing");
        this[!TemplatedControl.BackgroundProperty] = new DynamicResourceExtension("Brush.Material.Transparent");

        Resources.Add("FourDoublesConverter", CreateFourDoublesConverter());
        Resources.Add("BulkProc.LineItemPadding", new Thickness(6, 2, 6, 2));
        Resources.Add("BulkProc.LinesListHeight", 186d);

        Styles.Add(new Style(x => x.OfType<StackPanel>().Class("bulk-processing-section-header"))
        {
            Setters =
            {
                new Setter(StackPanel.OrientationProperty, Orientation.Horizontal),
                new Setter(StackPanel.SpacingProperty, this.FindResource("Space.Small")),
                new Setter(Layoutable.MarginProperty, new MultiBinding
                {
                    Converter = this.FindResource("FourDoublesConverter") as IMultiValueConverter,
                    ConverterParameter = "Thickness",
                    Bindings =
                    {
                        new Binding { Source = this.FindResource("Space.Zero") },
                        new Binding { Source = this.FindResource("Space.Zero") },
                        new Binding { Source = this.FindResource("Space.Zero") },
                        new Binding { Source = this.FindResource("Space.Medium") },
                    },
                }),
            },
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("bulk-processing-action").Descendant().OfType<Path>())
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, this.FindResource("Size.Icon.Small")),
                new Setter(Layoutable.HeightProperty, this.FindResource("Size.Icon.Small")),
            },
        });

        Styles.Add(new Style(x => x.OfType<CheckBox>().Class("bulk-processing-line"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, this.FindResource("Space.Zero")),
                new Setter(TemplatedControl.PaddingProperty, this.FindResource("BulkProc.LineItemPadding")),
            },
        });

        Styles.Add(new Style(x => x.OfType<TabControl>().Class("bulk-processing-tabs"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, this.FindResource("Space.Zero")),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.Material.Transparent")),
                new Setter(TemplatedControl.BorderThicknessProperty, new DynamicResourceExtension("BorderThickness.None")),
                new Setter(TemplatedControl.PaddingProperty, new DynamicResourceExtension("Thickness.Padding.None")),
                new Setter(ItemsControl.ItemsPanelProperty, new FuncTemplate<Panel?>(BuildTabStripPanel)),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate(BuildTabControlTemplate)),
            },
        });

        Styles.Add(new Style(x => x.OfType<TabControl>().Class("bulk-processing-tabs").Descendant().OfType<TabItem>())
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, this.FindResource("Space.Zero")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Brush.Material.onSurfaceVariant")),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.Material.surfaceContainerHigh")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Brush.Material.outlineVariant")),
                new Setter(TemplatedControl.BorderThicknessProperty, this.FindResource("Thickness.One")),
                new Setter(TemplatedControl.CornerRadiusProperty, new DynamicResourceExtension("CornerRadius.Medium")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.PaddingProperty, new DynamicResourceExtension("Thickness.Padding.Small")),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate(BuildTabItemTemplate)),
            },
        });

        Styles.Add(new Style(x => x.OfType<TabControl>().Class("bulk-processing-tabs").Descendant().OfType<TabItem>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.Material.surfaceContainerHighest")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Brush.Material.onSurface")),
            },
        });

        var selectedTabStart = new GradientStop { Offset = 0 };
        selectedTabStart.Bind(GradientStop.ColorProperty, this.GetResourceObservable("Color.RedOrange.Start"));
        var selectedTabEnd = new GradientStop { Offset = 1 };
        selectedTabEnd.Bind(GradientStop.ColorProperty, this.GetResourceObservable("Color.RedOrange.End"));

        Styles.Add(new Style(x => x.OfType<TabControl>().Class("bulk-processing-tabs").Descendant().OfType<TabItem>().Class(":selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                    GradientStops = { selectedTabStart, selectedTabEnd },
                }),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Brush.Material.primary")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Brush.AppSelection.Foreground")),
            },
        });

        var topPanel = new WindowTopPanel
        {
            [Grid.RowProperty] = 0,
            HeaderTitle = Strings.BulkProc_Title,
            HeaderSubtitle = Strings.BulkProc_Subtitle,
            [!WindowTopPanel.CloseCommandProperty] = new Binding("CloseOrCancelCommand"),
            [!WindowTopPanel.HeaderHeightProperty] = new DynamicResourceExtension("Window.HeaderHeight.Small"),
            HeaderTitleContent = new TextBlock
            {
                Text = Strings.BulkProc_Title,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Brush.AppHeader.Foreground"),
                FontWeight = FontWeight.Bold,
                [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("FontSize.Body"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            },
            HeaderLeadingContent = new Path
            {
                Data = this.FindResource("settings_regular") as Geometry,
                [!Shape.FillProperty] = new DynamicResourceExtension("Brush.AppHeader.Foreground"),
                [!Layoutable.WidthProperty] = new DynamicResourceExtension("Size.Icon.Medium"),
                [!Layoutable.HeightProperty] = new DynamicResourceExtension("Size.Icon.Medium"),
                Stretch = Stretch.Uniform,
            },
        };

        var linesList = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Lines"),
            ItemsPanel = new FuncTemplate<Panel?>(BuildLinesPanel),
            ItemTemplate = new FuncDataTemplate<LineSelectionItemViewModel>(BuildLineItem),
        };
        linesList.AddHandler(
            InputElement.PointerPressedEvent,
            new EventHandler<PointerPressedEventArgs>(OnLineListPointerPressed),
            RoutingStrategies.Direct | RoutingStrategies.Bubble,
            false);

        var linesColumn = new Grid
        {
            [Grid.ColumnProperty] = 0,
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*"),
            RowSpacing = (double)this.FindResource("Space.ExtraSmall")!,
            Children =
            {
                new StackPanel
                {
                    [Grid.RowProperty] = 0,
                    Children =
                    {
                        new StackPanel
                        {
                            Classes = { "bulk-processing-section-header" },
                            Children =
                            {
                                new Path
                                {
                                    Classes = { "icon", "medium" },
                                    Data = this.FindResource("database_ext") as Geometry,
                                    [!Shape.FillProperty] = new DynamicResourceExtension("Brush.Icon.Red"),
                                    RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                                    RenderTransform = new ScaleTransform { ScaleY = -1 },
                                },
                                new TextBlock
                                {
                                    Classes = { "title", "section-title" },
                                    Text = Strings.BulkProc_Project,
                                },
                            },
                        },
                        new ComboBox
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Projects"),
                            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedProject"),
                            DisplayMemberBinding = new Binding("Name"),
                            Classes = { "outlined-transparent" },
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                        },
                    },
                },
                new TextBlock
                {
                    [Grid.RowProperty] = 1,
                    Text = Strings.BulkProc_SectionsSpanFilesWarning,
                    [!Visual.IsVisibleProperty] = new Binding("SectionsSpanMultipleFiles"),
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Brush.Material.error"),
                    TextWrapping = TextWrapping.Wrap,
                    Classes = { "secondary" },
                },
                new WrapPanel
                {
                    [Grid.RowProperty] = 2,
                    Margin = (Thickness)this.FindResource("Thickness.Margin.TopExtraSmall")!,
                    Children =
                    {
                        new CheckBox
                        {
                            Content = Strings.BulkProc_MomentLM,
                            [!ToggleButton.IsCheckedProperty] = new Binding("ApplyLow"),
                            Classes = { "compact", "transparent-outline" },
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        new CheckBox
                        {
                            Content = Strings.BulkProc_MomentHM,
                            [!ToggleButton.IsCheckedProperty] = new Binding("ApplyHigh"),
                            Classes = { "compact", "transparent-outline" },
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                },
                new Grid
                {
                    [Grid.RowProperty] = 3,
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = (double)this.FindResource("Space.Small")!,
                    Children =
                    {
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 0,
                            Classes = { "bulk-processing-section-header" },
                            Children =
                            {
                                new TextBlock
                                {
                                    Classes = { "title", "section-title" },
                                    Text = Strings.Lupus_Lines,
                                },
                            },
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "utility", "icon-text", "compact", "bulk-processing-action" },
                            [!Button.CommandProperty] = new Binding("ToggleSelectionCommand"),
                            HorizontalAlignment = HorizontalAlignment.Right,
                            HorizontalContentAlignment = HorizontalAlignment.Center,
                            MinWidth = (double)this.FindResource("Space.Zero")!,
                            [!TemplatedControl.PaddingProperty] = new DynamicResourceExtension("Thickness.Padding.Small"),
                            Content = new StackPanel
                            {
                                Classes = { "button-content" },
                                Children =
                                {
                                    new Path { Classes = { "icon", "check" } },
                                    new TextBlock { [!TextBlock.TextProperty] = new Binding("SelectionToggleText") },
                                },
                            },
                        },
                    },
                },
                new Border
                {
                    [Grid.RowProperty] = 4,
                    [!Border.BackgroundProperty] = new DynamicResourceExtension("Brush.Material.surfaceContainerHigh"),
                    [!Border.BorderBrushProperty] = new DynamicResourceExtension("Brush.Material.outlineVariant"),
                    BorderThickness = (Thickness)this.FindResource("Thickness.One")!,
                    CornerRadius = (CornerRadius)this.FindResource("CornerRadius.Medium")!,
                    Padding = (Thickness)this.FindResource("Thickness.Padding.Medium")!,
                    MinHeight = (double)this.FindResource("BulkProc.LinesListHeight")!,
                    Child = new Grid
                    {
                        Children =
                        {
                            new ScrollViewer
                            {
                                Classes = { "thin-scrollbar" },
                                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                Content = linesList,
                            },
                            new TextBlock
                            {
                                Text = Strings.BulkProc_NoLines,
                                [!Visual.IsVisibleProperty] = new Binding("HasNoLines"),
                                Classes = { "secondary" },
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                        },
                    },
                },
            },
        };

        var signFlipTab = new TabItem
        {
            Header = new TextBlock
            {
                Text = Strings.BulkProc_TabFlipSign,
                [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("FontSize.Body"),
            },
            Content = new Grid
            {
                RowDefinitions = new RowDefinitions("*,Auto"),
                [!Grid.RowSpacingProperty] = new DynamicResourceExtension("Space.ExtraSmall"),
                Children =
                {
                    new ScrollViewer
                    {
                        [Grid.RowProperty] = 0,
                        Classes = { "thin-scrollbar" },
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        Content = new TextBlock
                        {
                            Text = Strings.BulkProc_FlipDescription,
                            TextWrapping = TextWrapping.Wrap,
                            Classes = { "caption" },
                            [!Layoutable.MarginProperty] = new DynamicResourceExtension("Thickness.Padding.ExtraSmall"),
                        },
                    },
                    new StackPanel
                    {
                        [Grid.RowProperty] = 1,
                        Orientation = Orientation.Horizontal,
                        [!StackPanel.SpacingProperty] = new DynamicResourceExtension("Space.Small"),
                        Children =
                        {
                            new Button
                            {
                                Classes = { "action", "primary", "icon-text", "bulk-processing-action" },
                                HorizontalAlignment = HorizontalAlignment.Left,
                                MinWidth = (double)this.FindResource("Button.MinWidth")!,
                                [!Button.CommandProperty] = new Binding("ApplySignFlipCommand"),
                                Content = new StackPanel
                                {
                                    Classes = { "button-content" },
                                    Children =
                                    {
                                        new Path { Classes = { "icon", "check" } },
                                        new TextBlock { Text = Strings.BulkProc_ApplySignFlip },
                                    },
                                },
                            },
                        },
                    },
                },
            },
        };

        var gatesTab = new TabItem
        {
            Header = new TextBlock
            {
                Text = Strings.BulkProc_TabGates,
                [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("FontSize.Body"),
            },
            Content = new Grid
            {
                RowDefinitions = new RowDefinitions("*,Auto"),
                [!Grid.RowSpacingProperty] = new DynamicResourceExtension("Space.ExtraSmall"),
                Children =
                {
                    new ScrollViewer
                    {
                        [Grid.RowProperty] = 0,
                        Classes = { "thin-scrollbar" },
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        Content = new StackPanel
                        {
                            [!StackPanel.SpacingProperty] = new DynamicResourceExtension("Space.ExtraSmall"),
                            [!Layoutable.MarginProperty] = new DynamicResourceExtension("Thickness.Padding.None"),
                            Children =
                            {
                                new Button
                                {
                                    Classes = { "utility", "icon-text", "compact", "bulk-processing-action" },
                                    [!Button.CommandProperty] = new Binding("ToggleGateSelectionCommand"),
                                    HorizontalAlignment = HorizontalAlignment.Left,
                                    HorizontalContentAlignment = HorizontalAlignment.Center,
                                    MinWidth = (double)this.FindResource("Space.Zero")!,
                                    [!Layoutable.MarginProperty] = new DynamicResourceExtension("Thickness.Margin.None"),
                                    [!TemplatedControl.PaddingProperty] = new DynamicResourceExtension("Thickness.Padding.Small"),
                                    Content = new StackPanel
                                    {
                                        Classes = { "button-content" },
                                        Children =
                                        {
                                            new Path { Classes = { "icon", "check" } },
                                            new TextBlock { [!TextBlock.TextProperty] = new Binding("GateSelectionToggleText") },
                                        },
                                    },
                                },
                                new StackPanel
                                {
                                    [!StackPanel.SpacingProperty] = new DynamicResourceExtension("Space.ExtraSmall"),
                                    Children =
                                    {
                                        new StackPanel
                                        {
                                            [!StackPanel.SpacingProperty] = new DynamicResourceExtension("Space.ExtraSmall"),
                                            [!InputElement.IsEnabledProperty] = new Binding("ApplyLow"),
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    Text = Strings.BulkProc_LowGatesLabel,
                                                    FontWeight = FontWeight.SemiBold,
                                                },
                                                new ItemsControl
                                                {
                                                    [!ItemsControl.ItemsSourceProperty] = new Binding("LowGates.Chips"),
                                                    ItemsPanel = new FuncTemplate<Panel?>(BuildLowGateChipsPanel),
                                                    ItemTemplate = new FuncDataTemplate<GateChipViewModel>(BuildLowGateChip),
                                                },
                                            },
                                        },
                                        new StackPanel
                                        {
                                            [!StackPanel.SpacingProperty] = new DynamicResourceExtension("Space.ExtraSmall"),
                                            [!InputElement.IsEnabledProperty] = new Binding("ApplyHigh"),
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    Text = Strings.BulkProc_HighGatesLabel,
                                                    FontWeight = FontWeight.SemiBold,
                                                },
                                                new ItemsControl
                                                {
                                                    [!ItemsControl.ItemsSourceProperty] = new Binding("HighGates.Chips"),
                                                    ItemsPanel = new FuncTemplate<Panel?>(BuildHighGateChipsPanel),
                                                    ItemTemplate = new FuncDataTemplate<GateChipViewModel>(BuildHighGateChip),
                                                },
                                            },
                                        },
                                    },
                                },
                            },
                        },
                    },
                    new StackPanel
                    {
                        [Grid.RowProperty] = 1,
                        Orientation = Orientation.Horizontal,
                        [!StackPanel.SpacingProperty] = new DynamicResourceExtension("Space.Small"),
                        Children =
                        {
                            new Button
                            {
                                Classes = { "action", "primary" },
                                MinWidth = (double)this.FindResource("Button.MinWidth")!,
                                HorizontalContentAlignment = HorizontalAlignment.Center,
                                VerticalContentAlignment = VerticalAlignment.Center,
                                Content = Strings.BulkProc_Enable,
                                [!Button.CommandProperty] = new Binding("EnableGatesCommand"),
                            },
                            new Button
                            {
                                Classes = { "action", "primary" },
                                MinWidth = (double)this.FindResource("Button.MinWidth")!,
                                HorizontalContentAlignment = HorizontalAlignment.Center,
                                VerticalContentAlignment = VerticalAlignment.Center,
                                Content = Strings.BulkProc_Disable,
                                [!Button.CommandProperty] = new Binding("DisableGatesCommand"),
                            },
                        },
                    },
                },
            },
        };

        var tabs = new TabControl
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "bulk-processing-tabs" },
            MinHeight = 150,
            ClipToBounds = true,
            Items = { signFlipTab, gatesTab },
        };

        var settingsCard = new Border
        {
            [Grid.RowProperty] = 1,
            [!Border.BackgroundProperty] = new DynamicResourceExtension("Brush.Material.surfaceContainerLow"),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("Brush.Material.outlineVariant"),
            BorderThickness = (Thickness)this.FindResource("Thickness.One")!,
            CornerRadius = (CornerRadius)this.FindResource("CornerRadius.Medium")!,
            Padding = (Thickness)this.FindResource("Thickness.Padding.Medium")!,
            Margin = (Thickness)this.FindResource("Thickness.Margin.Large")!,
            [!InputElement.IsEnabledProperty] = new Binding("!IsProcessing"),
            ClipToBounds = true,
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                ColumnSpacing = (double)this.FindResource("Space.Large")!,
                Children = { linesColumn, tabs },
            },
        };

        var footer = new Grid
        {
            [Grid.RowProperty] = 2,
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = (Thickness)this.FindResource("Thickness.Margin.Large")!,
            Children =
            {
                new StackPanel
                {
                    [Grid.ColumnProperty] = 0,
                    Spacing = (double)this.FindResource("Space.ExtraSmall")!,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("StatusMessage"),
                            Classes = { "secondary" },
                            TextWrapping = TextWrapping.Wrap,
                            [!Visual.IsVisibleProperty] = new Binding("StatusMessage") { Converter = StringConverters.IsNotNullOrEmpty },
                        },
                        new ProgressBar
                        {
                            IsIndeterminate = true,
                            [!Visual.IsVisibleProperty] = new Binding("IsProcessing"),
                            Height = (double)this.FindResource("Space.Small")!,
                        },
                    },
                },
                new Button
                {
                    [Grid.ColumnProperty] = 1,
                    Classes = { "action", "secondary", "icon-text", "bulk-processing-action" },
                    MinWidth = (double)this.FindResource("Button.MinWidth")!,
                    [!Button.CommandProperty] = new Binding("CloseOrCancelCommand"),
                    Content = new StackPanel
                    {
                        Classes = { "button-content" },
                        Children =
                        {
                            new Path { Classes = { "icon", "close" } },
                            new TextBlock { [!TextBlock.TextProperty] = new Binding("CloseOrCancelText") },
                        },
                    },
                },
            },
        };

        Content = new Grid
        {
            Children =
            {
                new Border
                {
                    [!Border.BackgroundProperty] = new DynamicResourceExtension("Brush.Material.background"),
                    CornerRadius = (CornerRadius)this.FindResource("CornerRadius.Large")!,
                    ClipToBounds = true,
                    Child = new Grid
                    {
                        RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                        Children =
                        {
                            new Border
                            {
                                [Grid.RowProperty] = 1,
                                [Grid.RowSpanProperty] = 2,
                                [!Border.BackgroundProperty] = new DynamicResourceExtension("Brush.Material.background"),
                                [!Border.BorderBrushProperty] = new DynamicResourceExtension("Brush.Material.outlineVariant"),
                            },
                            topPanel,
                            settingsCard,
                            footer,
                        },
                    },
                },
            },
        };
    }
}
