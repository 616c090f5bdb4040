/*
 * Builds the licence dialog's whole visual tree in code: a borderless, transparent window holding
 * a rounded frame with a header, a body of licence sections and a footer of actions.
 * InitializeComponent sets the window properties, installs window resources and styles, then
 * creates the content while registering two named controls in a new name scope, which it completes
 * last. Most visual values come from resource keys: BindResource and DynamicSetter follow resource
 * changes such as a theme switch, while StaticResource and StaticSetter copy the value found at
 * construction. Everything the dialog shows comes through bindings to properties and commands on
 * the DataContext.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using TEMImage.Shared.UI.Controls;
using TEMImage.Shared.UI.Windowing;
using TEMImage.Shared.Utilities.UIConverters;
using LangResources = TEMImage.Lang.Resources;
using Path = Avalonia.Controls.Shapes.Path;

namespace TEMImage.Features.License.Presentation.Views;

public partial class LicenseDialogView : Window, IDisposable
{
    /// <summary>
    /// Assigned in CreateStatusSection while InitializeComponent runs, and registered under the
    /// same name in the window's name scope; it is null before that.
    /// </summary>
    internal Button CopySupportRequestButton;
    /// <summary>
    /// Assigned in CreateDetailsExpander; the same Expander is placed in the body and registered by
    /// name.
    /// </summary>
    internal Expander LicenseDetailsExpander;

    public LicenseDialogView()
    {
        // Builds the tree and assigns CopySupportRequestButton, so it has to run before the
        // handler below is attached to that field.
        InitializeComponent();

        // With handledEventsToo set to true, CopySupportRequestButton_OnClick runs for a bubbling
        // Click even after another handler has marked it handled.
        CopySupportRequestButton.AddHandler(
            Button.ClickEvent,
            CopySupportRequestButton_OnClick,
            RoutingStrategies.Bubble,
            handledEventsToo: true);
    }

    /// <summary>
    /// The order of steps matters. The name scope is attached before any control registers in it.
    /// Resources are assigned before AddStyles and CreateContent, which look up keys and
    /// FourDoublesConverter through StaticResource. Complete runs only after both names are
    /// registered. The window shows no system decorations, extends its client area with no chrome
    /// and asks for transparency with a transparent background, so the rounded frame built in
    /// CreateContent supplies the visible edge and WindowTopPanel supplies the title bar.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        NameScope.SetNameScope(this, nameScope);

        Title = LangResources.License_DialogTitle;
        BindResource(this, WidthProperty, "Window.Width.Small");
        BindResource(this, MinHeightProperty, "Window.Height.Small");
        BindResource(this, HeightProperty, "Window.Height.Small");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SystemDecorations = SystemDecorations.None;
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
        BindResource(this, ExtendClientAreaTitleBarHeightHintProperty, "Window.Chrome.TitleBarHeightHint");
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        SizeToContent = SizeToContent.Manual;
        CanResize = false;
        this.Bind(WindowChrome.EnableModalAttentionProperty, new Binding("!IsLicenseOperationRunning"));
        BindResource(this, TemplatedControl.BackgroundProperty, "Brush.Material.Transparent");

        Resources = CreateResources();
        AddStyles();

        Content = CreateContent(nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Window-level resources: two theme dictionaries that define the same two brush keys, plus the
    /// shared multi-value converter.
    /// </summary>
    private ResourceDictionary CreateResources()
    {
        var resources = new ResourceDictionary();
        // A lookup of these keys chooses the Light or Dark dictionary by the window's actual theme
        // variant, so the dynamic setters in AddStyles switch brushes when the theme changes.
        resources.ThemeDictionaries.Add(ThemeVariant.Light, new ResourceDictionary
        {
            ["Brush.License.ActiveContainer"] = CreateActiveContainerBrush(ThemeVariant.Light),
            ["Brush.License.OnActiveContainer"] = CreateOnActiveContainerBrush(ThemeVariant.Light)
        });
        // Both variants define identical keys, so either theme resolves the healthy banner's
        // background and text brushes.
        resources.ThemeDictionaries.Add(ThemeVariant.Dark, new ResourceDictionary
        {
            ["Brush.License.ActiveContainer"] = CreateActiveContainerBrush(ThemeVariant.Dark),
            ["Brush.License.OnActiveContainer"] = CreateOnActiveContainerBrush(ThemeVariant.Dark)
        });
        // Stored here so CreateThicknessBinding can read it back through StaticResource. If that
        // helper ran before Resources were assigned, the lookup would return UnsetValue and the
        // cast to IMultiValueConverter there would throw.
        resources["FourDoublesConverter"] = CreateFourDoublesConverter();
        return resources;
    }

    /// <summary>
    /// The active-licence card: a pale green container with dark green text in the light theme,
    /// the same greens swapped in the dark theme.
    /// </summary>
    private static IBrush CreateActiveContainerBrush(ThemeVariant variant) =>
        new SolidColorBrush(Color.Parse(variant == ThemeVariant.Dark ? "#FF1B5E20" : "#FFE8F5E9"));

    /// <summary>
    /// Text brush paired with CreateActiveContainerBrush; in the Dark variant it uses the same
    /// color string that the Light container uses.
    /// </summary>
    private static IBrush CreateOnActiveContainerBrush(ThemeVariant variant) =>
        new SolidColorBrush(Color.Parse(variant == ThemeVariant.Dark ? "#FFE8F5E9" : "#FF0B3D0B"));

    /// <summary>
    /// One instance shared by every thickness binding, read back under the key
    /// "FourDoublesConverter".
    /// </summary>
    private static IMultiValueConverter CreateFourDoublesConverter() => new FourDoublesConverter();

    /// <summary>
    /// Later styles in the same collection take precedence for the same property, so the base
    /// statusBanner background comes first and the healthy and error variants after it override it.
    /// </summary>
    private void AddStyles()
    {
        Styles.Add(CreateStyle(
            x => x.OfType<Border>().Class("statusBanner"),
            DynamicSetter(Border.BackgroundProperty, "Brush.Material.surfaceContainerHigh")));
        // Example: when IsLicenseActive is true the banner carries statusBanner and healthy, so it
        // takes the ActiveContainer background, and the next style turns every TextBlock inside it
        // to OnActiveContainer.
        Styles.Add(CreateStyle(
            x => x.OfType<Border>().Class("statusBanner").Class("healthy"),
            DynamicSetter(Border.BackgroundProperty, "Brush.License.ActiveContainer")));
        Styles.Add(CreateStyle(
            x => x.OfType<Border>().Class("statusBanner").Class("healthy").Descendant().OfType<TextBlock>(),
            DynamicSetter(TextBlock.ForegroundProperty, "Brush.License.OnActiveContainer")));
        // Applies when IsLicenseActive is false, because CreateStatusSection binds the error class
        // to the negated value.
        Styles.Add(CreateStyle(
            x => x.OfType<Border>().Class("statusBanner").Class("error"),
            DynamicSetter(Border.BackgroundProperty, "Brush.Material.errorContainer")));
        Styles.Add(CreateStyle(
            x => x.OfType<Border>().Class("statusBanner").Class("error").Descendant().OfType<TextBlock>(),
            DynamicSetter(TextBlock.ForegroundProperty, "Brush.Material.onErrorContainer")));
        // The margin's four space values go to FourDoublesConverter in the order given. Only the
        // last one is Space.Medium, and the other three are Space.Zero.
        Styles.Add(CreateStyle(
            x => x.OfType<StackPanel>().Class("section-header"),
            new Setter(StackPanel.OrientationProperty, Orientation.Horizontal),
            StaticSetter(StackPanel.SpacingProperty, "Space.Small"),
            new Setter(MarginProperty, CreateThicknessBinding("Space.Zero", "Space.Zero", "Space.Zero", "Space.Medium"))));
        // Sizes only the Path icons inside footer buttons marked license-footer-action, which here
        // means the Close button's icon.
        Styles.Add(CreateStyle(
            x => x.OfType<Button>().Class("license-footer-action").Descendant().OfType<Path>(),
            StaticSetter(WidthProperty, "Size.Icon.Small"),
            StaticSetter(HeightProperty, "Size.Icon.Small"),
            new Setter(Shape.StretchProperty, Stretch.Uniform)));
        // Gives the details Expander the look of an input field.
        Styles.Add(CreateStyle(
            x => x.OfType<Expander>().Class("license-details-expander"),
            DynamicSetter(TemplatedControl.BackgroundProperty, "Input.Field.BackgroundBrush"),
            DynamicSetter(TemplatedControl.BorderBrushProperty, "Input.Field.BorderBrush"),
            StaticSetter(TemplatedControl.BorderThicknessProperty, "Input.Field.BorderThickness"),
            StaticSetter(TemplatedControl.CornerRadiusProperty, "Input.Field.CornerRadius")));
        // The Template() step reaches the PART_Border inside the Expander's control template.
        // Without it the template's own border could draw its default look over the field look set
        // on the Expander.
        Styles.Add(CreateStyle(
            x => x.OfType<Expander>().Class("license-details-expander").Template().OfType<Border>().Name("PART_Border"),
            DynamicSetter(Border.BackgroundProperty, "Input.Field.BackgroundBrush"),
            DynamicSetter(Border.BorderBrushProperty, "Input.Field.BorderBrush"),
            StaticSetter(Border.BorderThicknessProperty, "Input.Field.BorderThickness"),
            StaticSetter(Border.CornerRadiusProperty, "Input.Field.CornerRadius")));
        // Matched by every button made through CreateTextActionButton, so their labels sit in the
        // center of the button.
        Styles.Add(CreateStyle(
            x => x.OfType<Button>().Class("license-text-action"),
            new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)));
        // Centers the label TextBlock and resets its margin from a resource, so the label text
        // stays centered at any button width.
        Styles.Add(CreateStyle(
            x => x.OfType<Button>().Class("license-text-action").Descendant().OfType<TextBlock>(),
            StaticSetter(MarginProperty, "Thickness.Margin.None"),
            new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Center),
            new Setter(VerticalAlignmentProperty, VerticalAlignment.Center),
            new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center)));
    }

    /// <summary>
    /// Three rows: header (Auto), body (*), footer (Auto). The body takes whatever height the
    /// fixed-size window leaves.
    /// </summary>
    private Control CreateContent(NameScope nameScope)
    {
        // The backdrop spans rows 1 and 2 behind the body and footer. It is added first, so it is
        // drawn beneath them.
        var backdrop = new Border();
        Grid.SetRow(backdrop, 1);
        Grid.SetRowSpan(backdrop, 2);
        BindResource(backdrop, Border.BackgroundProperty, "Brush.Material.background");
        BindResource(backdrop, Border.BorderBrushProperty, "Brush.Material.outlineVariant");

        // Row indexes come from Grid.SetRow in CreateHeader (0), CreateBody (1) and CreateFooter
        // (2).
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        layout.Children.Add(backdrop);
        layout.Children.Add(CreateHeader());
        layout.Children.Add(CreateBody(nameScope));
        layout.Children.Add(CreateFooter());

        // ClipToBounds together with the large corner radius keeps the children from drawing past
        // the rounded corners.
        var frame = new Border { ClipToBounds = true, Child = layout };
        BindResource(frame, Border.BackgroundProperty, "Brush.Material.background");
        frame.SetValue(Border.CornerRadiusProperty, StaticResource("CornerRadius.Large"));

        // The extra Grid only hosts the frame as the window's Content.
        var root = new Grid();
        root.Children.Add(frame);
        return root;
    }

    /// <summary>
    /// Title bar: title text, shield icon, a refresh button and a close command, all held by
    /// WindowTopPanel.
    /// </summary>
    private Control CreateHeader()
    {
        var title = new TextBlock
        {
            Text = LangResources.License_DialogTitle,
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        BindResource(title, TextBlock.ForegroundProperty, "Brush.AppHeader.Foreground");
        BindResource(title, TextBlock.FontSizeProperty, "FontSize.Title");

        // An outline icon: the fill is transparent and the stroke uses the header foreground.
        var icon = new Path { Stretch = Stretch.Uniform };
        icon.SetValue(Path.DataProperty, StaticResource("license_shield_ext"));
        BindResource(icon, Shape.FillProperty, "Brush.Material.Transparent");
        BindResource(icon, Shape.StrokeProperty, "Brush.AppHeader.Foreground");
        BindResource(icon, Shape.StrokeThicknessProperty, "StrokeThickness.Standard");
        BindResource(icon, WidthProperty, "Size.Icon.Large");
        BindResource(icon, HeightProperty, "Size.Icon.Large");
        icon.Bind(MarginProperty, CreateThicknessBinding("Space.ExtraSmall", "Space.Zero", "Space.Zero", "Space.Zero"));

        // Filled with the header foreground; see CreateRefreshIcon.
        var refreshIcon = CreateRefreshIcon("Brush.AppHeader.Foreground");
        refreshIcon.HorizontalAlignment = HorizontalAlignment.Center;

        var refreshButton = new Button { Classes = { "window-action-button" }, Content = refreshIcon };
        ToolTip.SetTip(refreshButton, LangResources.License_Refresh);
        // Runs the same RefreshCommand as the refresh button in the details expander header.
        refreshButton.Bind(Button.CommandProperty, new Binding("RefreshCommand"));

        var header = new WindowTopPanel
        {
            HeaderTitle = LangResources.License_DialogTitle,
            HeaderTitleContent = title,
            HeaderLeadingContent = icon,
            RightActionsContent = refreshButton
        };
        Grid.SetRow(header, 0);
        // The subtitle repeats LicenseStatus, the same text shown in the status banner.
        header.Bind(WindowTopPanel.HeaderSubtitleProperty, new Binding("LicenseStatus"));
        header.Bind(WindowTopPanel.CloseCommandProperty, new Binding("CloseCommand"));
        BindResource(header, WindowTopPanel.HeaderHeightProperty, "Window.HeaderHeight.Small");
        BindResource(header, WindowTopPanel.HeaderPaddingProperty, "Thickness.Padding.XXLargePlus");
        return header;
    }

    /// <summary>
    /// Stacks the four sections. Each section except the status one hides itself through its own
    /// visibility binding, and the spacing applies only between visible children.
    /// </summary>
    private Control CreateBody(NameScope nameScope)
    {
        var sections = new StackPanel();
        sections.SetValue(StackPanel.SpacingProperty, StaticResource("Space.Medium"));
        sections.Children.Add(CreateStatusSection(nameScope));
        sections.Children.Add(CreateProductKeySection());
        sections.Children.Add(CreatePermittedInstrumentsSection());
        sections.Children.Add(CreateDetailsExpander(nameScope));

        // Clips the sections to the medium rounded corners of this panel.
        var body = new Border { ClipToBounds = true, Child = sections };
        Grid.SetRow(body, 1);
        BindResource(body, Border.BackgroundProperty, "Brush.Material.surfaceContainerLow");
        BindResource(body, Border.BorderBrushProperty, "Brush.Material.outlineVariant");
        body.SetValue(Border.BorderThicknessProperty, StaticResource("Thickness.One"));
        body.SetValue(Border.CornerRadiusProperty, StaticResource("CornerRadius.Medium"));
        body.SetValue(MarginProperty, StaticResource("Thickness.Margin.Large"));
        body.SetValue(Border.PaddingProperty, StaticResource("Thickness.Padding.Large"));
        return body;
    }

    /// <summary>
    /// Status block: a banner colored by licence state, an optional remote check-in help card with
    /// support actions, and an optional override button.
    /// </summary>
    private Control CreateStatusSection(NameScope nameScope)
    {
        var statusText = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(statusText, 0);
        // Status text. ShowStatusDetails decides whether the second line is visible.
        statusText.Bind(TextBlock.TextProperty, new Binding("LicenseStatus"));

        var statusMessage = new TextBlock { Classes = { "secondary" }, TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(statusMessage, 1);
        statusMessage.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        statusMessage.Bind(IsVisibleProperty, new Binding("ShowStatusDetails"));

        var statusGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
        statusGrid.SetValue(Grid.RowSpacingProperty, StaticResource("Space.Small"));
        statusGrid.Children.Add(statusText);
        statusGrid.Children.Add(statusMessage);

        var statusBanner = new Border { Classes = { "statusBanner" }, Child = statusGrid };
        // The two classes are bound to a value and its negation, so for a boolean IsLicenseActive
        // the banner carries exactly one of healthy or error.
        statusBanner.BindClass("healthy", new Binding("IsLicenseActive"), null);
        statusBanner.BindClass("error", new Binding("!IsLicenseActive"), null);
        // Adds border, corners and padding only; the banner's background comes from the
        // statusBanner styles.
        ApplyCardFrame(statusBanner);

        // Stored in the field so the constructor can attach CopySupportRequestButton_OnClick after
        // the tree exists.
        CopySupportRequestButton = CreateTextActionButton(
            "secondary",
            new TextBlock { Text = LangResources.License_CopySupportRequest });
        CopySupportRequestButton.Name = "CopySupportRequestButton";
        nameScope.Register("CopySupportRequestButton", CopySupportRequestButton);
        // Disabled while a licence operation runs, like the other support buttons and the override
        // button.
        CopySupportRequestButton.Bind(IsEnabledProperty, new Binding("!IsLicenseOperationRunning"));
        CopySupportRequestButton.Click += CopySupportRequestButton_OnClick;

        var contactSupportButton = CreateTextActionButton(
            "secondary",
            new TextBlock { Text = LangResources.Menu_ContactSupport });
        contactSupportButton.Bind(IsEnabledProperty, new Binding("!IsLicenseOperationRunning"));
        // Unlike the copy button, this one acts only through a bound command.
        contactSupportButton.Bind(Button.CommandProperty, new Binding("OpenSupportEmailCommand"));

        var supportActions = new StackPanel { Orientation = Orientation.Horizontal };
        supportActions.SetValue(StackPanel.SpacingProperty, StaticResource("Space.Small"));
        supportActions.Children.Add(CopySupportRequestButton);
        supportActions.Children.Add(contactSupportButton);

        var remoteCheckinContent = new StackPanel();
        remoteCheckinContent.SetValue(StackPanel.SpacingProperty, StaticResource("Space.Small"));
        remoteCheckinContent.Children.Add(new TextBlock
        {
            Text = LangResources.License_RemoteCheckinTitle,
            FontWeight = FontWeight.SemiBold
        });
        remoteCheckinContent.Children.Add(new TextBlock
        {
            Text = LangResources.License_RemoteCheckinDescription,
            Classes = { "secondary" },
            TextWrapping = TextWrapping.Wrap
        });
        remoteCheckinContent.Children.Add(supportActions);

        // The whole help card, including both support buttons, is shown only when
        // ShowRemoteCheckinHelp is true.
        var remoteCheckinHelp = new Border { Child = remoteCheckinContent };
        remoteCheckinHelp.Bind(IsVisibleProperty, new Binding("ShowRemoteCheckinHelp"));
        remoteCheckinHelp.SetValue(MarginProperty, StaticResource("Thickness.Margin.Top.Small"));
        BindResource(remoteCheckinHelp, Border.BackgroundProperty, "Brush.Material.surfaceContainerHigh");
        ApplyCardFrame(remoteCheckinHelp);

        var overrideButton = CreateTextActionButton(
            "secondary",
            new TextBlock { Text = LangResources.License_OverrideWithoutReleasing });
        overrideButton.SetValue(MarginProperty, StaticResource("Thickness.Margin.Top.Small"));
        overrideButton.HorizontalAlignment = HorizontalAlignment.Left;
        overrideButton.Bind(IsEnabledProperty, new Binding("!IsLicenseOperationRunning"));
        // Visibility and enabled state are separate bindings: the button can be visible but greyed
        // out while an operation runs.
        overrideButton.Bind(IsVisibleProperty, new Binding("ShowOverrideWithoutReleasing"));
        overrideButton.Bind(Button.CommandProperty, new Binding("OverrideWithoutReleasingCommand"));

        var section = new StackPanel();
        // The status icon is the only one drawn as a red outline with the standard stroke
        // thickness; the other section icons are filled with a transparent stroke.
        section.Children.Add(CreateSectionHeader(
            "license_shield_ext",
            "Brush.Material.Transparent",
            "Brush.Icon.Red",
            LangResources.LicenseDialog_StatusLabel,
            standardStroke: true));
        section.Children.Add(statusBanner);
        section.Children.Add(remoteCheckinHelp);
        section.Children.Add(overrideButton);
        return section;
    }

    /// <summary>
    /// Product key entry. Whether the section shows and whether the field can be edited are
    /// separate bindings.
    /// </summary>
    private Control CreateProductKeySection()
    {
        var productKey = new TextBox { Classes = { "field" } };
        productKey.Bind(TextBox.TextProperty, new Binding("ProductKey"));
        productKey.Bind(IsEnabledProperty, new Binding("IsProductKeyEditable"));
        // The watermark uses a dynamic resource lookup, unlike the literal texts taken directly
        // from LangResources.
        BindResource(productKey, TextBox.WatermarkProperty, "LicenseDialog_ProductKeyWatermark");

        var section = new StackPanel();
        // The whole section, header included, disappears when CanChangeProductKey is false.
        section.Bind(IsVisibleProperty, new Binding("CanChangeProductKey"));
        section.Children.Add(CreateSectionHeader(
            "key_ext",
            "Brush.Icon.LightBlue",
            "Brush.Material.Transparent",
            LangResources.LicenseDialog_ProductKeyLabel));
        section.Children.Add(productKey);
        return section;
    }

    /// <summary>
    /// Read-only text listing permitted instruments, inside a card, shown only when
    /// ShowPermittedInstruments is true.
    /// </summary>
    private Control CreatePermittedInstrumentsSection()
    {
        var instruments = new TextBlock { Classes = { "caption" }, TextWrapping = TextWrapping.Wrap };
        instruments.Bind(TextBlock.TextProperty, new Binding("PermittedInstruments"));

        var instrumentsFrame = new Border { Child = instruments };
        BindResource(instrumentsFrame, Border.BackgroundProperty, "Brush.Material.surfaceContainerHigh");
        ApplyCardFrame(instrumentsFrame);

        var section = new StackPanel();
        section.Bind(IsVisibleProperty, new Binding("ShowPermittedInstruments"));
        section.Children.Add(CreateSectionHeader(
            "settings_regular",
            "Brush.Icon.Green",
            "Brush.Material.Transparent",
            LangResources.License_PermittedInstruments));
        section.Children.Add(instrumentsFrame);
        return section;
    }

    /// <summary>
    /// Collapsible details: the header holds a title and a refresh button, and the content lists up
    /// to five labelled values in a scroll area.
    /// </summary>
    private Control CreateDetailsExpander(NameScope nameScope)
    {
        var refreshContent = new StackPanel { Orientation = Orientation.Horizontal };
        refreshContent.SetValue(StackPanel.SpacingProperty, StaticResource("Space.ExtraSmall"));
        refreshContent.Children.Add(CreateRefreshIcon("Brush.Material.onSurfaceVariant"));
        refreshContent.Children.Add(new TextBlock
        {
            Text = LangResources.License_Refresh,
            VerticalAlignment = VerticalAlignment.Center
        });

        // A transparent, borderless button so it blends into the expander header.
        var refreshButton = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = refreshContent
        };
        refreshButton.SetValue(TemplatedControl.PaddingProperty, StaticResource("Thickness.Padding.XSmall"));
        // This tooltip uses a different text from the one on the header refresh button, although
        // both run RefreshCommand.
        ToolTip.SetTip(refreshButton, LangResources.License_RequestDetails);
        refreshButton.Bind(Button.CommandProperty, new Binding("RefreshCommand"));

        var expanderHeader = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        expanderHeader.SetValue(StackPanel.SpacingProperty, StaticResource("Space.Medium"));
        expanderHeader.Children.Add(new TextBlock
        {
            Text = LangResources.License_DetailsHeader,
            VerticalAlignment = VerticalAlignment.Center
        });
        expanderHeader.Children.Add(refreshButton);

        var details = new StackPanel();
        details.SetValue(StackPanel.SpacingProperty, StaticResource("Space.Medium"));
        // Only the licence type row stays visible when its value is empty; the other four rows
        // hide. Activations and offline validity stay on one line and do not wrap.
        details.Children.Add(CreateDetailRow(LangResources.License_DetailType, "LicenseType", hideWhenEmpty: false, wrap: true));
        details.Children.Add(CreateDetailRow(LangResources.License_DetailIdentifier, "LicenseIdentifier", hideWhenEmpty: true, wrap: true));
        details.Children.Add(CreateDetailRow(LangResources.License_DetailActivations, "Activations", hideWhenEmpty: true, wrap: false));
        details.Children.Add(CreateDetailRow(LangResources.License_DetailOfflineValidity, "OfflineValidity", hideWhenEmpty: true, wrap: false));
        details.Children.Add(CreateDetailRow(LangResources.License_DetailActiveUsers, "ActiveUsers", hideWhenEmpty: true, wrap: true));

        // Past 180 units of height the list scrolls vertically. Horizontal scrolling is disabled,
        // so the wrapping rows wrap to the available width.
        var scroller = new ScrollViewer
        {
            Classes = { "thin-scrollbar" },
            MaxHeight = 180,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = details
        };

        var detailsFrame = new Border { Child = scroller };
        BindResource(detailsFrame, Border.BackgroundProperty, "Input.Field.BackgroundBrush");
        BindResource(detailsFrame, Border.BorderBrushProperty, "Input.Field.BorderBrush");
        detailsFrame.SetValue(Border.BorderThicknessProperty, StaticResource("Input.Field.BorderThickness"));
        detailsFrame.SetValue(Border.CornerRadiusProperty, StaticResource("Input.Field.CornerRadius"));
        detailsFrame.SetValue(Border.PaddingProperty, StaticResource("Thickness.Padding.Medium"));

        // Stored in the field and registered by name so the code-behind can reach the same
        // instance.
        LicenseDetailsExpander = new Expander
        {
            Name = "LicenseDetailsExpander",
            Classes = { "license-details-expander" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Header = expanderHeader,
            Content = detailsFrame
        };
        nameScope.Register("LicenseDetailsExpander", LicenseDetailsExpander);
        // TwoWay, so when the user expands or collapses the list the new state is written back to
        // AreDetailsExpanded, and changes from the view model open or close it.
        LicenseDetailsExpander.Bind(
            Expander.IsExpandedProperty,
            new Binding("AreDetailsExpanded") { Mode = BindingMode.TwoWay });
        // The whole expander, header and refresh button included, is hidden when HasDetails is
        // false.
        LicenseDetailsExpander.Bind(IsVisibleProperty, new Binding("HasDetails"));
        return LicenseDetailsExpander;
    }

    /// <summary>
    /// Footer: Close on the left, check-in and check-out on the right, separated by a star column.
    /// </summary>
    private Control CreateFooter()
    {
        var closeContent = new StackPanel { Classes = { "button-content" } };
        closeContent.Children.Add(new Path { Classes = { "icon", "close" } });
        closeContent.Children.Add(new TextBlock { Text = LangResources.Button_Close });

        var closeButton = new Button
        {
            Classes = { "action", "secondary", "icon-text", "license-footer-action" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = closeContent
        };
        // Column 0 of Auto,*,Auto. The * column between the two Auto columns pushes licenseActions
        // to the right edge.
        Grid.SetColumn(closeButton, 0);
        closeButton.SetValue(MinWidthProperty, StaticResource("Button.MinWidth"));
        closeButton.Bind(Button.CommandProperty, new Binding("CloseCommand"));

        // Both action labels come from bindings, so the view model controls their text.
        var checkinButton = CreateTextActionButton("secondary", CreateBoundLabel("CheckinButtonText"));
        checkinButton.SetValue(MinWidthProperty, StaticResource("Button.MinWidth"));
        checkinButton.Bind(Button.CommandProperty, new Binding("CheckinCommand"));

        var checkoutButton = CreateTextActionButton("primary", CreateBoundLabel("CheckoutButtonText"));
        checkoutButton.SetValue(MinWidthProperty, StaticResource("Button.MinWidth"));
        // IsDefault lets the Enter key trigger the check-out command.
        checkoutButton.IsDefault = true;
        checkoutButton.Bind(Button.CommandProperty, new Binding("CheckoutCommand"));

        var licenseActions = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(licenseActions, 2);
        licenseActions.SetValue(StackPanel.SpacingProperty, StaticResource("Space.MediumPlus"));
        licenseActions.Children.Add(checkinButton);
        licenseActions.Children.Add(checkoutButton);

        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        Grid.SetRow(footer, 2);
        footer.SetValue(MarginProperty, StaticResource("Thickness.Margin.Large"));
        footer.Children.Add(closeButton);
        footer.Children.Add(licenseActions);
        return footer;
    }

    /// <summary>
    /// Icon plus title row. fillKey and strokeKey choose a filled or an outlined icon.
    /// standardStroke applies only the stroke thickness resource, and only the status section asks
    /// for it.
    /// </summary>
    private Control CreateSectionHeader(string iconKey, string fillKey, string strokeKey, string title, bool standardStroke = false)
    {
        var icon = new Path { Classes = { "icon", "medium" } };
        // Path data is looked up once by key. A missing key gives UnsetValue rather than a
        // geometry.
        icon.SetValue(Path.DataProperty, StaticResource(iconKey));
        BindResource(icon, Shape.FillProperty, fillKey);
        BindResource(icon, Shape.StrokeProperty, strokeKey);
        if (standardStroke)
        {
            BindResource(icon, Shape.StrokeThicknessProperty, "StrokeThickness.Standard");
        }

        var header = new StackPanel { Classes = { "section-header" } };
        header.Children.Add(icon);
        header.Children.Add(new TextBlock { Classes = { "title", "section-title" }, Text = title });
        return header;
    }

    /// <summary>
    /// Label and value stacked in one row. valuePath is used both for the text and, when
    /// hideWhenEmpty is set, for the row's visibility.
    /// </summary>
    private static Control CreateDetailRow(string label, string valuePath, bool hideWhenEmpty, bool wrap)
    {
        var value = new TextBlock { Classes = { "caption" } };
        value.Bind(TextBlock.TextProperty, new Binding(valuePath));
        if (wrap)
        {
            value.TextWrapping = TextWrapping.Wrap;
        }

        var row = new StackPanel();
        if (hideWhenEmpty)
        {
            // Example: when LicenseIdentifier is null or "", IsNotNullOrEmpty yields false and the
            // row, label included, is hidden; once a value arrives, the row appears.
            row.Bind(IsVisibleProperty, new Binding(valuePath) { Converter = StringConverters.IsNotNullOrEmpty });
        }
        row.Children.Add(new TextBlock { Text = label, Classes = { "secondary" } });
        row.Children.Add(value);
        return row;
    }

    /// <summary>
    /// Refresh glyph filled with the given brush and drawn with a transparent stroke.
    /// </summary>
    private Path CreateRefreshIcon(string fillKey)
    {
        // ScaleY = -1 mirrors the glyph vertically. A render transform does not change layout, so
        // the icon keeps its measured glyph size.
        var icon = new Path
        {
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = new ScaleTransform { ScaleY = -1 }
        };
        icon.SetValue(Path.DataProperty, StaticResource("refresh_ext"));
        BindResource(icon, Shape.FillProperty, fillKey);
        BindResource(icon, Shape.StrokeProperty, "Brush.Material.Transparent");
        BindResource(icon, WidthProperty, "Size.Glyph.Small");
        BindResource(icon, HeightProperty, "Size.Glyph.Small");
        return icon;
    }

    /// <summary>
    /// TextBlock whose text comes only from the given binding path.
    /// </summary>
    private static TextBlock CreateBoundLabel(string path)
    {
        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding(path));
        return label;
    }

    /// <summary>
    /// Classes "action", the emphasis ("primary" or "secondary" here) and license-text-action, the
    /// last of which picks up the centering styles from AddStyles.
    /// </summary>
    private static Button CreateTextActionButton(string emphasis, TextBlock label) =>
        new Button { Classes = { "action", emphasis, "license-text-action" }, Content = label };

    /// <summary>
    /// Shared card look: outline border, medium corners and padding. The caller sets the background
    /// or leaves it to styles.
    /// </summary>
    private void ApplyCardFrame(Border border)
    {
        BindResource(border, Border.BorderBrushProperty, "Brush.Material.outlineVariant");
        border.SetValue(Border.BorderThicknessProperty, StaticResource("Thickness.One"));
        border.SetValue(Border.CornerRadiusProperty, StaticResource("CornerRadius.Medium"));
        border.SetValue(Border.PaddingProperty, StaticResource("Thickness.Padding.Medium"));
    }

    /// <summary>
    /// Each key is resolved once through StaticResource and wrapped as a fixed Source binding, so
    /// later resource changes do not update the result. The converter comes from window resources,
    /// so CreateResources must already have run.
    /// </summary>
    private MultiBinding CreateThicknessBinding(params string[] spaceKeys)
    {
        var binding = new MultiBinding
        {
            Converter = (IMultiValueConverter?)StaticResource("FourDoublesConverter"),
            ConverterParameter = "Thickness"
        };
        foreach (var key in spaceKeys)
        {
            binding.Bindings.Add(new Binding { Source = StaticResource(key) });
        }
        return binding;
    }

    /// <summary>
    /// Avalonia calls the selector function with null to build the root selector; the setters are
    /// then added in the order given.
    /// </summary>
    private static Style CreateStyle(Func<Selector?, Selector> selector, params Setter[] setters)
    {
        var style = new Style(selector);
        foreach (var setter in setters)
        {
            style.Setters.Add(setter);
        }
        return style;
    }

    /// <summary>
    /// The value follows the resource, so theme-dependent brushes change when the theme changes.
    /// </summary>
    private static Setter DynamicSetter(AvaloniaProperty property, string key) =>
        new Setter(property, new DynamicResourceExtension(key));

    /// <summary>
    /// Unlike DynamicSetter, the value is looked up once, when AddStyles builds the style.
    /// </summary>
    private Setter StaticSetter(AvaloniaProperty property, string key) =>
        new Setter(property, StaticResource(key));

    /// <summary>
    /// Binds through a dynamic resource, so the target updates when the resource under the key
    /// changes.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.Bind(property, new DynamicResourceExtension(key));

    /// <summary>
    /// One-time lookup from this window's resources upward. A missing key returns
    /// AvaloniaProperty.UnsetValue rather than null.
    /// </summary>
    private object? StaticResource(string key) =>
        this.TryFindResource(key, out var value) ? value : AvaloniaProperty.UnsetValue;
}
