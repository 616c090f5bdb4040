/*
 * Builds the whole import dialog in code: window chrome settings, a few local styles, and then a
 * bordered grid that holds a title bar, a scrollable form card and a button footer. Almost every
 * control takes its text, visibility and enabled state from bindings to DataContext properties by
 * name, so this view holds no import logic and all state lives in the bound model. Theme values
 * arrive in two ways. BindResource follows a resource key and updates when that resource changes,
 * while SetStaticResource and the style setters read a key once, when the control is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using TEMImage.Shared.ApplicationSettings.Presentation.ViewLocator;
using TEMImage.Shared.UI.Controls;
using TEMImage.Shared.UI.Converters;
using TEMImage.Shared.Utilities.UIConverters;
using TEMImage.Shared.UI.Windowing;
using ShapePath = Avalonia.Controls.Shapes.Path;
using Strings = TEMImage.Lang.Resources;

namespace TEMImage.Features.FileImport.Presentation.Views;

public partial class DataImportDialogView : Window
{
    public DataImportDialogView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Order matters here. The FourDoublesConverter must be in Resources before Content is built,
    /// because CreateSectionHeader and CreateInstrumentSection call CreateThicknessBinding, which
    /// looks the converter up by key at that moment.
    /// </summary>
    private void InitializeComponent()
    {
        Title = Strings.Import_DialogTitle;
        BindResource(this, WidthProperty, "Window.Width.Small");
        BindResource(this, MaxHeightProperty, "Window.Height.Medium");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SystemDecorations = SystemDecorations.BorderOnly;
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
        BindResource(this, ExtendClientAreaTitleBarHeightHintProperty, "Window.Chrome.TitleBarHeightHint");
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        this.Bind(WindowChrome.EnableModalAttentionProperty, new Binding("IsNotImporting"));
        BindResource(this, BackgroundProperty, "Brush.Material.Transparent");

        Resources.Add("FourDoublesConverter", new FourDoublesConverter());

        Styles.Add(new Style(x => x.OfType<StackPanel>().Class("section-header"))
        {
            Setters =
            {
                new Setter(StackPanel.OrientationProperty, Orientation.Horizontal),
                new Setter(StackPanel.SpacingProperty, this.FindResource("Space.Small")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("import-footer-action").Descendant().OfType<ShapePath>())
        {
            Setters =
            {
                new Setter(WidthProperty, this.FindResource("Size.Icon.Small")),
                new Setter(HeightProperty, this.FindResource("Size.Icon.Small")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("import-minimize-action"))
        {
            Setters =
            {
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("import-minimize-action").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(MarginProperty, this.FindResource("Thickness.Margin.None")),
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center),
            },
        });

        Content = new Grid { Children = { CreateDialogBorder() } };
    }

    /// <summary>
    /// ClipToBounds keeps every child inside the large corner radius, so the square corners of the
    /// backdrop and scroll area cannot poke past the rounded edge.
    /// </summary>
    private Border CreateDialogBorder()
    {
        var border = new Border { ClipToBounds = true };
        BindResource(border, Border.BackgroundProperty, "Brush.Material.background");
        SetStaticResource(border, Border.CornerRadiusProperty, "CornerRadius.Large");

        // The backdrop spans rows 1 and 2 (form and footer) but not row 0, so only the top panel
        // sits on the bare outer background. It is the first child, so it renders beneath the
        // controls in those rows.
        var backdrop = new Border();
        Grid.SetRow(backdrop, 1);
        Grid.SetRowSpan(backdrop, 2);
        BindResource(backdrop, Border.BackgroundProperty, "Brush.Material.background");
        BindResource(backdrop, Border.BorderBrushProperty, "Brush.Material.outlineVariant");

        // The top panel and footer take their natural height, and the star row gives whatever
        // height is left to the scroll area.
        border.Child = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Children = { backdrop, CreateTopPanel(), CreateScrollArea(), CreateFooter() },
        };
        return border;
    }

    private WindowTopPanel CreateTopPanel()
    {
        var title = new TextBlock
        {
            Text = Strings.Import_DialogTitle,
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        BindResource(title, TextBlock.ForegroundProperty, "Brush.AppHeader.Foreground");
        BindResource(title, TextBlock.FontSizeProperty, "FontSize.Title");

        var icon = new ShapePath { Stretch = Stretch.Uniform, RenderTransformOrigin = RelativePoint.Center };
        SetStaticResource(icon, ShapePath.DataProperty, "import_to");
        BindResource(icon, ShapePath.FillProperty, "Brush.AppHeader.Foreground");
        BindResource(icon, WidthProperty, "Size.Icon.Large");
        BindResource(icon, HeightProperty, "Size.Icon.Large");

        // The title string is passed both as HeaderTitle and inside the HeaderTitleContent
        // TextBlock, and the icon fills the leading slot.
        var panel = new WindowTopPanel
        {
            HeaderTitle = Strings.Import_DialogTitle,
            HeaderSubtitle = Strings.Import_FolderWatermark,
            HeaderTitleContent = title,
            HeaderLeadingContent = icon,
        };
        Grid.SetRow(panel, 0);
        // The panel's close action runs the same CloseCommand that the footer close, minimize and
        // done buttons use.
        panel.Bind(WindowTopPanel.CloseCommandProperty, new Binding("CloseCommand"));
        BindResource(panel, WindowTopPanel.HeaderHeightProperty, "Window.HeaderHeight.Small");
        BindResource(panel, WindowTopPanel.HeaderPaddingProperty, "Thickness.Padding.XXLargePlus");
        return panel;
    }

    private ScrollViewer CreateScrollArea()
    {
        var card = new Border { Child = CreateFormGrid() };
        BindResource(card, Border.BackgroundProperty, "Brush.Material.surfaceContainerLow");
        BindResource(card, Border.BorderBrushProperty, "Brush.Material.outlineVariant");
        SetStaticResource(card, Border.BorderThicknessProperty, "Thickness.One");
        SetStaticResource(card, Border.CornerRadiusProperty, "CornerRadius.Medium");
        SetStaticResource(card, Border.PaddingProperty, "Thickness.Padding.Large");

        // Horizontal scrolling is disabled so the card is measured to the viewer's width. Wrapping
        // text such as the license warning and the distance description then wraps instead of
        // widening the card.
        var scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = card,
        };
        Grid.SetRow(scrollViewer, 1);
        SetStaticResource(scrollViewer, MarginProperty, "Thickness.Margin.Large");
        return scrollViewer;
    }

    private Grid CreateFormGrid()
    {
        // Eight auto rows hold one section each, in a star column for fields and an auto column
        // for browse buttons. Rows map as: 0 project name, 1 instrument, 2 folder, 3 status, 4
        // line file, 5 line file errors, 6 distance, 7 progress.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
        };
        SetStaticResource(grid, Grid.RowSpacingProperty, "Space.Medium");

        grid.Children.Add(Place(CreateProjectNameSection(), 0, 0, 2));
        grid.Children.Add(Place(CreateInstrumentSection(), 1, 0, 2));

        var folderBox = new TextBox { Watermark = Strings.Import_FolderWatermark };
        folderBox.Classes.Add("field");
        folderBox.Bind(TextBox.TextProperty, new Binding("SelectedFolder"));
        folderBox.Bind(IsEnabledProperty, new Binding("IsNotImporting"));
        // The tooltip repeats SelectedFolder so a long path cut off in the box can still be read
        // in full on hover.
        folderBox.Bind(ToolTip.TipProperty, new Binding("SelectedFolder"));
        grid.Children.Add(Place(folderBox, 2, 0));
        grid.Children.Add(Place(CreateBrowseButton("PickFolderCommand"), 2, 1));

        grid.Children.Add(Place(CreateStatusSection(), 3, 0, 2));
        grid.Children.Add(Place(CreateLineFileSection(), 4, 0));

        var lineFileButton = CreateBrowseButton("PickLineFileCommand");
        // The line file section stacks a header above its text box. Bottom alignment puts the
        // button level with the box rather than the header, and it shares the section's
        // IsLineFileRequired visibility.
        lineFileButton.VerticalAlignment = VerticalAlignment.Bottom;
        lineFileButton.Bind(IsVisibleProperty, new Binding("IsLineFileRequired"));
        grid.Children.Add(Place(lineFileButton, 4, 1));

        grid.Children.Add(Place(CreateLineFileErrorsSection(), 5, 0, 2));
        grid.Children.Add(Place(CreateDistanceSection(), 6, 0, 2));
        grid.Children.Add(Place(CreateProgressSection(), 7, 0, 2));
        return grid;
    }

    private StackPanel CreateProjectNameSection()
    {
        var icon = CreateSectionIcon("database_ext");
        BindResource(icon, ShapePath.FillProperty, "Brush.Icon.Red");
        icon.RenderTransformOrigin = RelativePoint.Center;
        // Scaling Y by -1 around the center flips the database icon vertically in place without
        // shifting it.
        icon.RenderTransform = new ScaleTransform { ScaleY = -1 };

        var nameBox = new TextBox { Watermark = Strings.Import_ProjectNamePlaceholder };
        nameBox.Classes.Add("field");
        nameBox.Bind(TextBox.TextProperty, new Binding("ProjectName"));
        // The leading ! negates the bound boolean. For either value of ImportToExisting, exactly
        // one of the editable box and the read-only nameText is visible.
        nameBox.Bind(IsVisibleProperty, new Binding("!ImportToExisting"));
        nameBox.Bind(IsEnabledProperty, new Binding("IsNotImporting"));

        var nameText = new TextBlock();
        nameText.Classes.Add("field");
        nameText.Bind(TextBlock.TextProperty, new Binding("ProjectName"));
        nameText.Bind(IsVisibleProperty, new Binding("ImportToExisting"));

        var errorText = new TextBlock();
        errorText.Classes.Add("secondary");
        errorText.Bind(TextBlock.TextProperty, new Binding("ProjectNameError"));
        BindResource(errorText, TextBlock.ForegroundProperty, "Brush.Material.error");
        // IsNotNull hides the error line only for null. An empty ProjectNameError string still
        // makes the line visible, just with no text.
        errorText.Bind(IsVisibleProperty, new Binding("ProjectNameError") { Converter = ObjectConverters.IsNotNull });
        SetStaticResource(errorText, MarginProperty, "Thickness.Margin.TopExtraSmall");

        return new StackPanel
        {
            Children =
            {
                CreateSectionHeader(icon, CreateSectionTitle(Strings.Import_ProjectNameLabel)),
                nameBox,
                nameText,
                errorText,
            },
        };
    }

    private StackPanel CreateInstrumentSection()
    {
        var instrumentText = new TextBlock();
        instrumentText.Classes.Add("Body");
        instrumentText.Bind(TextBlock.TextProperty, new Binding("Instrument") { StringFormat = Strings.Import_InstrumentTypeFormat });
        // The thickness binding adds only a bottom gap (Space.ExtraSmall) between the instrument
        // line and the license warning.
        instrumentText.Bind(MarginProperty, CreateThicknessBinding("Space.Zero", "Space.Zero", "Space.Zero", "Space.ExtraSmall"));

        var licenseText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        licenseText.Classes.Add("secondary");
        licenseText.Bind(TextBlock.TextProperty, new Binding("LicenseWarning"));
        BindResource(licenseText, TextBlock.ForegroundProperty, "Brush.Material.error");
        licenseText.Bind(IsVisibleProperty, new Binding("LicenseWarning") { Converter = ObjectConverters.IsNotNull });

        var section = new StackPanel { Children = { instrumentText, licenseText } };
        // The whole section, license warning included, is hidden when Instrument is null or empty,
        // even if LicenseWarning has a value.
        section.Bind(IsVisibleProperty, new Binding("Instrument") { Converter = StringConverters.IsNotNullOrEmpty });
        return section;
    }

    /// <summary>
    /// The grid is visible only while HasFilesToImport is false. Inside it, IsImportComplete
    /// chooses between the two texts: true shows the success message, false shows the no-files
    /// notice.
    /// </summary>
    private Grid CreateStatusSection()
    {
        var successText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        successText.Classes.Add("secondary");
        successText.Bind(TextBlock.TextProperty, new Binding("ImportSuccessMessage"));
        BindResource(successText, TextBlock.ForegroundProperty, "Brush.Material.primary");
        SetStaticResource(successText, MarginProperty, "Thickness.Margin.Medium");
        successText.Bind(IsVisibleProperty, new Binding("IsImportComplete"));

        var noFilesText = new TextBlock
        {
            Text = Strings.Import_NoStbFilesFound,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        noFilesText.Classes.Add("secondary");
        SetStaticResource(noFilesText, MarginProperty, "Thickness.Margin.Medium");
        noFilesText.Bind(IsVisibleProperty, new Binding("!IsImportComplete"));

        var statusGrid = new Grid
        {
            Children = { new StackPanel { Children = { successText, noFilesText } } },
        };
        statusGrid.Bind(IsVisibleProperty, new Binding("!HasFilesToImport"));
        return statusGrid;
    }

    private StackPanel CreateLineFileSection()
    {
        var icon = CreateSectionIcon("document_regular");
        // A transparent fill with a green stroke draws the document icon as an outline only.
        BindResource(icon, ShapePath.FillProperty, "Brush.Material.Transparent");
        BindResource(icon, ShapePath.StrokeProperty, "Brush.Icon.Green");
        SetStaticResource(icon, ShapePath.StrokeThicknessProperty, "BorderWidth.Thin");

        var fileBox = new TextBox { Watermark = Strings.Import_LinefileWatermark };
        fileBox.Classes.Add("field");
        fileBox.Bind(IsEnabledProperty, new Binding("IsNotImporting"));
        fileBox.Bind(TextBox.TextProperty, new Binding("SelectedFile"));
        fileBox.Bind(ToolTip.TipProperty, new Binding("SelectedFile"));

        var section = new StackPanel
        {
            Children =
            {
                CreateSectionHeader(icon, CreateSectionTitle(Strings.Import_SelectLineFile)),
                fileBox,
            },
        };
        section.Bind(IsVisibleProperty, new Binding("IsLineFileRequired"));
        return section;
    }

    private StackPanel CreateLineFileErrorsSection()
    {
        // The error details exist only in the tooltip of the underlined hint text. The visible
        // label just reports that errors exist.
        var errorsText = new TextBlock { Text = Strings.Import_LineFileErrors };
        errorsText.Classes.Add("secondary");
        BindResource(errorsText, TextBlock.ForegroundProperty, "Brush.Material.error");

        var detailsText = new TextBlock
        {
            Text = Strings.Import_HoverForDetails,
            TextDecorations = TextDecorations.Underline,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        detailsText.Classes.Add("secondary");
        BindResource(detailsText, TextBlock.ForegroundProperty, "Brush.SystemAccentColor");
        detailsText.Bind(ToolTip.TipProperty, new Binding("LineFileErrors"));

        var section = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { errorsText, detailsText },
        };
        BindResource(section, StackPanel.SpacingProperty, "Space.ExtraSmall");
        // The row appears whenever LineFileErrors is non-null, whatever its content.
        section.Bind(IsVisibleProperty, new Binding("LineFileErrors") { Converter = ObjectConverters.IsNotNull });
        return section;
    }

    private StackPanel CreateDistanceSection()
    {
        var icon = CreateSectionIcon("ruler_regular");
        BindResource(icon, ShapePath.FillProperty, "Brush.Icon.LightBlue");

        // Passing null leaves Text unset, so the binding on the next line supplies the label from
        // the setting.
        var title = CreateSectionTitle(null);
        title.Bind(TextBlock.TextProperty, new Binding("SoundingDistanceSetting.DisplayLabel"));

        var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
        description.Bind(TextBlock.TextProperty, new Binding("SoundingDistanceSetting.Description"));
        description.Classes.Add("secondary");
        description.Bind(IsVisibleProperty, new Binding("SoundingDistanceSetting.Description") { Converter = ObjectConverters.IsNotNull });

        var setting = new ContentControl();
        setting.Bind(ContentControl.ContentProperty, new Binding("SoundingDistanceSetting"));
        // SettingViewLocator acts as a data template, so the ContentControl chooses a view for
        // whatever setting object SoundingDistanceSetting holds.
        setting.DataTemplates.Add(new SettingViewLocator());

        var section = new StackPanel
        {
            Children = { CreateSectionHeader(icon, title), description, setting },
        };
        BindResource(section, StackPanel.SpacingProperty, "Space.ExtraSmall");
        section.Bind(IsVisibleProperty, new Binding("IsLineFileRequired"));
        // Disabling the whole section while importing also disables the templated setting editor
        // inside it.
        section.Bind(IsEnabledProperty, new Binding("IsNotImporting"));
        return section;
    }

    private StackPanel CreateProgressSection()
    {
        var messageText = new TextBlock();
        messageText.Bind(TextBlock.TextProperty, new Binding("ProgressMessage"));
        SetStaticResource(messageText, OpacityProperty, "Opacity.Text.Meta");

        // The bar runs from 0 to 1, so ProgressPercentage is shown on that scale. For example, 0.4
        // fills 40% of the bar.
        var progressBar = new ProgressBar { Minimum = 0, Maximum = 1 };
        progressBar.Bind(RangeBase.ValueProperty, new Binding("ProgressPercentage"));
        SetStaticResource(progressBar, HeightProperty, "Space.Small");

        var section = new StackPanel { Children = { messageText, progressBar } };
        SetStaticResource(section, StackPanel.SpacingProperty, "Space.Small");
        section.Bind(IsVisibleProperty, new Binding("StatusBarShouldBeDisplayed"));
        return section;
    }

    /// <summary>
    /// All six footer buttons sit in one row, and their visibility bindings pick which are shown.
    /// IsImporting shows cancel and the text-only minimize button, which runs CloseCommand.
    /// IsNotImporting shows close, and the import and done buttons follow their own flags.
    /// </summary>
    private Grid CreateFooter()
    {
        var projectText = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(projectText, 0);
        projectText.Classes.Add("secondary");
        // FallbackValue is used only when the binding cannot resolve ProjectName, for example with
        // no DataContext. It is not used when ProjectName is null.
        projectText.Bind(TextBlock.TextProperty, new Binding("ProjectName") { FallbackValue = Strings.Import_NoProjectName });

        var cancelButton = CreateFooterButton("CancelCommand", "IsImporting",
            CreateButtonContent("close", CreateBoundText("CancelButtonText")),
            "action", "secondary", "icon-text", "import-footer-action");

        var closeButton = CreateFooterButton("CloseCommand", "IsNotImporting",
            CreateButtonContent("close", CreateBoundText("CloseButtonText")),
            "action", "secondary", "icon-text", "import-footer-action");

        var minimizeButton = CreateFooterButton("CloseCommand", "IsImporting",
            CreateBoundText("CloseButtonText"),
            "action", "secondary", "import-footer-action", "import-minimize-action");

        var importButton = CreateFooterButton("ImportFolderCommand", "ShowImportButton",
            CreateButtonContent("check", CreateBoundText("ImportButtonText")),
            "action", "primary", "icon-text", "import-footer-action");
        // Both import buttons are marked default, and CanImport gates both. Which one appears
        // depends on ShowImportButton and ShowImportToExistingButton.
        importButton.IsDefault = true;
        importButton.Bind(IsEnabledProperty, new Binding("CanImport"));

        var importToExistingButton = CreateFooterButton("ImportIntoExistingProjectCommand", "ShowImportToExistingButton",
            CreateButtonContent("check", CreateBoundText("ImportButtonText")),
            "action", "primary", "icon-text", "import-footer-action");
        importToExistingButton.IsDefault = true;
        importToExistingButton.Bind(IsEnabledProperty, new Binding("CanImport"));

        var doneButton = CreateFooterButton("CloseCommand", "IsImportComplete",
            CreateButtonContent("check", new TextBlock { Text = Strings.Button_Done }),
            "action", "primary", "icon-text");

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { cancelButton, closeButton, minimizeButton, importButton, importToExistingButton, doneButton },
        };
        Grid.SetColumn(buttons, 1);
        SetStaticResource(buttons, StackPanel.SpacingProperty, "Space.MediumPlus");

        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { projectText, buttons },
        };
        Grid.SetRow(footer, 2);
        SetStaticResource(footer, MarginProperty, "Thickness.Margin.Large");
        return footer;
    }

    /// <summary>
    /// Every footer button gets the shared minimum width plus command and visibility bindings by
    /// path name. The caller's classes select the look and the style rules defined in
    /// InitializeComponent.
    /// </summary>
    private Button CreateFooterButton(string commandPath, string visibilityPath, object content, params string[] classes)
    {
        var button = new Button { Content = content };
        button.Classes.AddRange(classes);
        SetStaticResource(button, MinWidthProperty, "Button.MinWidth");
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        button.Bind(IsVisibleProperty, new Binding(visibilityPath));
        return button;
    }

    private static Button CreateBrowseButton(string commandPath)
    {
        var button = new Button
        {
            Content = CreateButtonContent("folder-open", new TextBlock { Text = Strings.Import_Browse }),
        };
        button.Classes.AddRange(new[] { "utility", "icon-text" });
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        // CommandParameter is bound to the nearest ancestor Window, so the pick command receives
        // this dialog instance rather than a value from the model.
        button.Bind(Button.CommandParameterProperty, new Binding { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) } });
        return button;
    }

    /// <summary>
    /// No geometry is set here. The icon's shape and size come from styles that match the "icon"
    /// class and the given icon class.
    /// </summary>
    private static StackPanel CreateButtonContent(string iconClass, TextBlock text)
    {
        var icon = new ShapePath();
        icon.Classes.AddRange(new[] { "icon", iconClass });

        var content = new StackPanel { Children = { icon, text } };
        content.Classes.Add("button-content");
        return content;
    }

    private static TextBlock CreateBoundText(string path)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private StackPanel CreateSectionHeader(Control icon, Control title)
    {
        var header = new StackPanel { Children = { icon, title } };
        header.Classes.Add("section-header");
        // Three zero sides and Space.Medium at the bottom give a gap only between the header and
        // the field below it.
        header.Bind(MarginProperty, CreateThicknessBinding("Space.Zero", "Space.Zero", "Space.Zero", "Space.Medium"));
        return header;
    }

    /// <summary>
    /// The geometry comes from a resource looked up once by key, and the "icon" and "medium"
    /// classes leave the sizing to styles.
    /// </summary>
    private ShapePath CreateSectionIcon(string geometryKey)
    {
        var icon = new ShapePath();
        icon.Classes.AddRange(new[] { "icon", "medium" });
        SetStaticResource(icon, ShapePath.DataProperty, geometryKey);
        return icon;
    }

    private static TextBlock CreateSectionTitle(string? text)
    {
        var title = new TextBlock();
        title.Classes.AddRange(new[] { "title", "section-title" });
        if (text != null)
        {
            title.Text = text;
        }
        return title;
    }

    /// <summary>
    /// Each side is a resource value looked up once and wrapped as a binding Source. The four are
    /// passed to FourDoublesConverter in left, top, right, bottom order, with "Thickness" as the
    /// parameter, and the converted result is what gets bound.
    /// </summary>
    private MultiBinding CreateThicknessBinding(string left, string top, string right, string bottom) => new()
    {
        Converter = (IMultiValueConverter?)this.FindResource("FourDoublesConverter"),
        ConverterParameter = "Thickness",
        Bindings =
        {
            new Binding { Source = this.FindResource(left) },
            new Binding { Source = this.FindResource(top) },
            new Binding { Source = this.FindResource(right) },
            new Binding { Source = this.FindResource(bottom) },
        },
    };

    /// <summary>
    /// Returns the same control typed as T, so it can be passed straight to Children.Add. The span
    /// is set only when it differs from 1, which is the Grid default.
    /// </summary>
    private static T Place<T>(T control, int row, int column, int columnSpan = 1) where T : Control
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        if (columnSpan != 1)
        {
            Grid.SetColumnSpan(control, columnSpan);
        }
        return control;
    }

    /// <summary>
    /// Resolves the key once at call time, starting from this window's resources, and stores the
    /// value. Later changes to that resource are not picked up.
    /// </summary>
    private void SetStaticResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.SetValue(property, this.FindResource(key));

    /// <summary>
    /// Subscribes to the resource from the target control itself, so the property follows the
    /// resource whenever it changes, for example on a theme switch.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));
}
