/*
 * Builds the updater dialog's whole visual tree in code. The window is borderless, transparent,
 * fixed-width and as tall as its content, and holds a top panel, a scrollable card with a version
 * section and a status section, and a footer. InitializeComponent sets the window properties,
 * registers the margin converter, adds class-based styles and then assembles the tree through the
 * Build* methods, each of which places its result in a fixed grid row or column. Theme values come
 * from resources, either bound dynamically (BindResource) or read once (StaticResource). All
 * changing state comes from path bindings on the DataContext (BindData).
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using TEMImage.Features.Updater.Presentation.ViewModels;
using TEMImage.Shared.UI.Controls;
using TEMImage.Shared.UI.Converters;
using TEMImage.Shared.Utilities.UIConverters;
using TEMImage.Shared.UI.Windowing;
using Path = Avalonia.Controls.Shapes.Path;
using Strings = TEMImage.Lang.Resources;

namespace TEMImage.Features.Updater.Presentation.Views;

public partial class UpdateDialogView : Window
{
    /// <summary>
    /// The tree is built synchronously here, so every data binding exists before a DataContext is
    /// assigned and resolves once one is.
    /// </summary>
    public UpdateDialogView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The window draws its own chrome: system decorations are off, the client area extends under
    /// the title bar and transparency is requested, so the rounded frame and the WindowTopPanel
    /// stand in for the native frame. Width comes from a resource, and SizeToContent.Height lets
    /// the height follow the content. The "!" prefix binds the modal-attention flag to the negation
    /// of IsDownloading.
    /// </summary>
    private void InitializeComponent()
    {
        Title = Strings.Updater_DialogTitle;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SystemDecorations = SystemDecorations.None;
        BindResource(this, WidthProperty, "Window.Width.ExtraSmall");
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
        BindResource(this, ExtendClientAreaTitleBarHeightHintProperty, "Window.Chrome.TitleBarHeightHint");
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        BindData(this, WindowChrome.EnableModalAttentionProperty, "!IsDownloading");
        BindResource(this, BackgroundProperty, "Brush.Material.Transparent");

        Resources.Add("FourDoublesConverter", new FourDoublesConverter());

        AddStyles();

        var root = new Grid();
        root.Children.Add(BuildDialogFrame());
        Content = root;
    }

    /// <summary>
    /// These styles live in the window's own Styles, so they only match controls inside this
    /// dialog, selected by the classes the builders set. Values read with StaticResource are fixed
    /// at this point, while the DynamicResourceExtension setters follow later resource changes.
    /// </summary>
    private void AddStyles()
    {
        // The version section's header is a StackPanel with this class. It shares its margin with
        // the status section's Grid header, but each style gets its own MultiBinding instance.
        Styles.Add(new Style(x => x.OfType<StackPanel>().Class("section-header"))
        {
            Setters =
            {
                new Setter(StackPanel.OrientationProperty, Orientation.Horizontal),
                new Setter(StackPanel.SpacingProperty, StaticResource("Space.Small")),
                new Setter(MarginProperty, CreateSectionHeaderMargin())
            }
        });

        // The status section's header is a Grid, so it needs column spacing rather than StackPanel
        // spacing to separate the icon column from the text column.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("section-header"))
        {
            Setters =
            {
                new Setter(Grid.ColumnSpacingProperty, StaticResource("Space.Small")),
                new Setter(MarginProperty, CreateSectionHeaderMargin())
            }
        });

        // This sizes every Path nested anywhere inside a footer button carrying
        // "update-footer-action", such as the close icon in BuildFooter, and keeps it undistorted
        // with Uniform stretch.
        Styles.Add(new Style(x => x.OfType<Button>().Class("update-footer-action").Descendant().OfType<Path>())
        {
            Setters =
            {
                new Setter(WidthProperty, StaticResource("Size.Icon.Small")),
                new Setter(HeightProperty, StaticResource("Size.Icon.Small")),
                new Setter(Path.StretchProperty, Stretch.Uniform)
            }
        });

        // Min sizes are set to zero so the small Width and Height here are not raised by a larger
        // minimum from other button styles. Transparent brushes and zero border leave only the
        // glyph visible.
        Styles.Add(new Style(x => x.OfType<Button>().Class("release-notes-info-button"))
        {
            Setters =
            {
                new Setter(WidthProperty, StaticResource("Size.Control.Small")),
                new Setter(HeightProperty, StaticResource("Size.Control.Small")),
                new Setter(MinWidthProperty, 0d),
                new Setter(MinHeightProperty, 0d),
                new Setter(Button.PaddingProperty, StaticResource("Thickness.Padding.None")),
                new Setter(MarginProperty, StaticResource("Thickness.Margin.Left.Small")),
                new Setter(Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Button.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(Button.BackgroundProperty, new DynamicResourceExtension("Brush.Material.Transparent")),
                new Setter(Button.BorderBrushProperty, new DynamicResourceExtension("Brush.Material.Transparent")),
                new Setter(Button.BorderThicknessProperty, StaticResource("BorderThickness.None"))
            }
        });

        // CreateReleaseNotesInfoButton only sets the icon's Data, so its size and light-blue fill
        // come entirely from this style.
        Styles.Add(new Style(x => x.OfType<Button>().Class("release-notes-info-button").Descendant().OfType<Path>())
        {
            Setters =
            {
                new Setter(WidthProperty, StaticResource("Size.Glyph.Small")),
                new Setter(HeightProperty, StaticResource("Size.Glyph.Small")),
                new Setter(Path.StretchProperty, Stretch.Uniform),
                new Setter(Path.FillProperty, new DynamicResourceExtension("Brush.Icon.LightBlue"))
            }
        });
    }

    /// <summary>
    /// The margin is made from four one-time resource lookups passed, in this order, to
    /// FourDoublesConverter with the parameter "Thickness". Three slots use Space.Zero and the last
    /// uses Space.Medium. Because the sources are read once, the margin does not follow later
    /// changes to those resources.
    /// </summary>
    private MultiBinding CreateSectionHeaderMargin()
    {
        return new MultiBinding
        {
            Converter = StaticResource("FourDoublesConverter") as IMultiValueConverter,
            ConverterParameter = "Thickness",
            Bindings =
            {
                new Binding { Source = StaticResource("Space.Zero") },
                new Binding { Source = StaticResource("Space.Zero") },
                new Binding { Source = StaticResource("Space.Zero") },
                new Binding { Source = StaticResource("Space.Medium") }
            }
        };
    }

    /// <summary>
    /// The outer Border rounds the corners and clips its children to them. The body grid has three
    /// Auto rows: the top panel at 0, the content at 1 and the footer at 2, each row set inside its
    /// builder. bodyBackground spans rows 1–2 and is added first, so it is drawn beneath the
    /// content and the footer.
    /// </summary>
    private Border BuildDialogFrame()
    {
        var frame = new Border();
        BindResource(frame, Border.BackgroundProperty, "Brush.Material.background");
        frame.SetValue(Border.CornerRadiusProperty, StaticResource("CornerRadius.Large"));
        frame.ClipToBounds = true;

        var body = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto") };

        var bodyBackground = new Border();
        Grid.SetRow(bodyBackground, 1);
        Grid.SetRowSpan(bodyBackground, 2);
        BindResource(bodyBackground, Border.BackgroundProperty, "Brush.Material.background");
        BindResource(bodyBackground, Border.BorderBrushProperty, "Brush.Material.outlineVariant");
        body.Children.Add(bodyBackground);

        body.Children.Add(BuildTopPanel());
        body.Children.Add(BuildContentArea());
        body.Children.Add(BuildFooter());

        frame.Child = body;
        return frame;
    }

    /// <summary>
    /// The subtitle shows StatusMessage and wraps instead of trimming, so a long status makes the
    /// header taller, and the window grows through SizeToContent.Height. The close action binds the
    /// same CloseCommand as the footer's close button.
    /// </summary>
    private WindowTopPanel BuildTopPanel()
    {
        var topPanel = new WindowTopPanel
        {
            HeaderTitle = Strings.Updater_DialogTitle
        };
        Grid.SetRow(topPanel, 0);
        BindData(topPanel, WindowTopPanel.HeaderSubtitleProperty, "StatusMessage");
        topPanel.HeaderSubtitleTextWrapping = TextWrapping.Wrap;
        topPanel.HeaderSubtitleTextTrimming = TextTrimming.None;
        BindData(topPanel, WindowTopPanel.CloseCommandProperty, "CloseCommand");
        BindResource(topPanel, WindowTopPanel.HeaderHeightProperty, "Window.HeaderHeight.Tiny");
        BindResource(topPanel, WindowTopPanel.HeaderPaddingProperty, "Thickness.Padding.Header.Tiny");
        BindResource(topPanel, WindowTopPanel.HeaderIconSizeProperty, "Size.Icon.XXLarge");
        BindResource(topPanel, WindowTopPanel.HeaderIconCornerRadiusProperty, "CornerRadius.Medium");
        BindResource(topPanel, WindowTopPanel.ActionButtonSizeProperty, "Size.Icon.ExtraLarge");

        var headerTitle = new TextBlock { Text = Strings.Updater_DialogTitle };
        BindResource(headerTitle, TextBlock.ForegroundProperty, "Brush.AppHeader.Foreground");
        headerTitle.FontWeight = FontWeight.Bold;
        BindResource(headerTitle, TextBlock.FontSizeProperty, "FontSize.Body");
        headerTitle.TextTrimming = TextTrimming.CharacterEllipsis;
        topPanel.HeaderTitleContent = headerTitle;

        // The header uses the same "update_ext" geometry as the check button and the update status
        // icons, mirrored the same way so they all face one direction.
        var headerIcon = new Path();
        headerIcon.SetValue(Path.DataProperty, StaticResource("update_ext"));
        BindResource(headerIcon, Path.FillProperty, "Brush.AppHeader.Foreground");
        BindResource(headerIcon, Path.StrokeProperty, "Brush.Material.Transparent");
        BindResource(headerIcon, WidthProperty, "Size.Icon.Medium");
        BindResource(headerIcon, HeightProperty, "Size.Icon.Medium");
        headerIcon.Stretch = Stretch.Uniform;
        MirrorHorizontally(headerIcon);
        topPanel.HeaderLeadingContent = headerIcon;

        // The check button is shown only while IsUpdateAvailable is false, through the "!"
        // negation in the path.
        var checkButton = new Button { Classes = { "window-action-button" } };
        ToolTip.SetTip(checkButton, Strings.Updater_CheckForUpdateButton);
        BindData(checkButton, Button.CommandProperty, "CheckForUpdatesCommand");
        BindData(checkButton, Visual.IsVisibleProperty, "!IsUpdateAvailable");

        var checkIcon = new Path();
        checkIcon.SetValue(Path.DataProperty, StaticResource("update_ext"));
        BindResource(checkIcon, Path.FillProperty, "Brush.AppHeader.Foreground");
        BindResource(checkIcon, Path.StrokeProperty, "Brush.Material.Transparent");
        BindResource(checkIcon, WidthProperty, "Size.Glyph.Small");
        BindResource(checkIcon, HeightProperty, "Size.Glyph.Small");
        checkIcon.Stretch = Stretch.Uniform;
        checkIcon.HorizontalAlignment = HorizontalAlignment.Center;
        checkIcon.VerticalAlignment = VerticalAlignment.Center;
        MirrorHorizontally(checkIcon);
        checkButton.Content = checkIcon;

        topPanel.RightActionsContent = checkButton;
        return topPanel;
    }

    /// <summary>
    /// With horizontal scrolling disabled, the card is measured at the viewer's width, so trimming
    /// and wrapping inside it take effect instead of the content scrolling sideways. A vertical bar
    /// appears only when the content is taller than the space given.
    /// </summary>
    private ScrollViewer BuildContentArea()
    {
        var scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetRow(scrollViewer, 1);
        scrollViewer.SetValue(MarginProperty, StaticResource("Thickness.Margin.Large"));

        var card = new Border();
        BindResource(card, Border.BackgroundProperty, "Brush.Material.surfaceContainerLow");
        BindResource(card, Border.BorderBrushProperty, "Brush.Material.outlineVariant");
        card.SetValue(Border.BorderThicknessProperty, StaticResource("Thickness.One"));
        card.SetValue(Border.CornerRadiusProperty, StaticResource("CornerRadius.Medium"));
        card.SetValue(Border.PaddingProperty, StaticResource("Thickness.Padding.Large"));

        // The version section goes into row 0 and the status section into row 1; each builder sets
        // its own row.
        var cardContent = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
        cardContent.SetValue(Grid.RowSpacingProperty, StaticResource("Space.Medium"));
        cardContent.Children.Add(BuildVersionSection());
        cardContent.Children.Add(BuildStatusSection());

        card.Child = cardContent;
        scrollViewer.Content = card;
        return scrollViewer;
    }

    /// <summary>
    /// The version grid has three rows. The current version in row 0 is always present. The
    /// available update in row 1 and the published-but-unavailable version in row 2 are each hidden
    /// unless their own flag is true.
    /// </summary>
    private StackPanel BuildVersionSection()
    {
        var section = new StackPanel();
        Grid.SetRow(section, 0);

        var header = new StackPanel { Classes = { "section-header" } };
        var headerIcon = new Path { Classes = { "icon", "medium" } };
        headerIcon.SetValue(Path.DataProperty, StaticResource("info_regular"));
        BindResource(headerIcon, Path.FillProperty, "Brush.Icon.Red");
        header.Children.Add(headerIcon);
        header.Children.Add(new TextBlock
        {
            Classes = { "title", "section-title" },
            Text = Strings.Updater_VersionText
        });
        section.Children.Add(header);

        var versionBox = new Border();
        BindResource(versionBox, Border.BackgroundProperty, "Brush.Material.surfaceContainerHigh");
        BindResource(versionBox, Border.BorderBrushProperty, "Brush.Material.outlineVariant");
        versionBox.SetValue(Border.BorderThicknessProperty, StaticResource("Thickness.One"));
        versionBox.SetValue(Border.CornerRadiusProperty, StaticResource("CornerRadius.Medium"));
        versionBox.SetValue(Border.PaddingProperty, StaticResource("Thickness.Padding.Medium"));

        var versionGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
        };
        versionGrid.SetValue(Grid.ColumnSpacingProperty, StaticResource("Space.Medium"));
        versionGrid.SetValue(Grid.RowSpacingProperty, StaticResource("Space.Small"));

        var currentLabel = new TextBlock
        {
            Classes = { "secondary" },
            VerticalAlignment = VerticalAlignment.Center,
            Text = Strings.Updater_CurrentVersionText
        };
        Grid.SetRow(currentLabel, 0);
        Grid.SetColumn(currentLabel, 0);
        versionGrid.Children.Add(currentLabel);

        var currentValue = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetRow(currentValue, 0);
        Grid.SetColumn(currentValue, 1);
        var currentVersionText = new TextBlock();
        BindData(currentVersionText, TextBlock.TextProperty, "CurrentVersion");
        currentVersionText.FontWeight = FontWeight.SemiBold;
        currentVersionText.TextTrimming = TextTrimming.CharacterEllipsis;
        currentVersionText.VerticalAlignment = VerticalAlignment.Center;
        currentValue.Children.Add(currentVersionText);
        // The current-version info button passes CurrentVersion as the command parameter, just as
        // the link rows pass their own version paths.
        currentValue.Children.Add(CreateReleaseNotesInfoButton("CurrentVersion", "HasCurrentVersionReleaseNotes"));
        versionGrid.Children.Add(currentValue);

        AddVersionLinkRow(versionGrid, 1, "LatestAvailableVersionLabel", "HasAvailableUpdate",
            "ShowAvailableUpdateCommand", "AvailableUpdateVersion", "Brush.Icon.Green",
            "HasAvailableVersionReleaseNotes");

        AddVersionLinkRow(versionGrid, 2, "LatestPublishedVersionLabel", "HasUnavailableUpdate",
            "ShowUnavailableUpdateCommand", "LatestPublishedVersion", "Brush.Material.error",
            "HasLatestPublishedVersionReleaseNotes");

        versionBox.Child = versionGrid;
        section.Children.Add(versionBox);
        return section;
    }

    /// <summary>
    /// Builds one label/value row. The label text itself is bound, not fixed, and the label and the
    /// value cell share one visibility path, so the row appears and hides as a unit. For example,
    /// row 1 shows LatestAvailableVersionLabel next to AvailableUpdateVersion in green, runs
    /// ShowAvailableUpdateCommand when clicked, and is visible only while HasAvailableUpdate is
    /// true.
    /// </summary>
    private void AddVersionLinkRow(Grid grid, int row, string labelPath, string visibilityPath,
        string commandPath, string versionPath, string foregroundKey, string releaseNotesVisibilityPath)
    {
        var label = new TextBlock
        {
            Classes = { "secondary" },
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(label, row);
        Grid.SetColumn(label, 0);
        BindData(label, TextBlock.TextProperty, labelPath);
        BindData(label, Visual.IsVisibleProperty, visibilityPath);
        grid.Children.Add(label);

        // Two Auto columns keep the info button right beside the version link instead of pushing
        // it to the far edge of the star column.
        var value = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto") };
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 1);
        BindData(value, Visual.IsVisibleProperty, visibilityPath);

        var linkButton = new Button { Classes = { "text-link" } };
        Grid.SetColumn(linkButton, 0);
        BindData(linkButton, Button.CommandProperty, commandPath);
        linkButton.VerticalAlignment = VerticalAlignment.Center;

        var linkText = new TextBlock();
        BindData(linkText, TextBlock.TextProperty, versionPath);
        linkText.FontWeight = FontWeight.SemiBold;
        BindResource(linkText, TextBlock.ForegroundProperty, foregroundKey);
        linkText.TextTrimming = TextTrimming.CharacterEllipsis;
        linkText.VerticalAlignment = VerticalAlignment.Center;
        linkButton.Content = linkText;
        value.Children.Add(linkButton);

        // The info button gets the same versionPath as the link text, so the release-notes command
        // receives the exact version string shown in this row.
        var infoButton = CreateReleaseNotesInfoButton(versionPath, releaseNotesVisibilityPath);
        Grid.SetColumn(infoButton, 1);
        value.Children.Add(infoButton);

        grid.Children.Add(value);
    }

    /// <summary>
    /// Every info button binds the one ShowReleaseNotesForVersionCommand and differs only in its
    /// CommandParameter and visibility flag. Its look comes from the "release-notes-info-button"
    /// styles in AddStyles.
    /// </summary>
    private Button CreateReleaseNotesInfoButton(string versionPath, string visibilityPath)
    {
        var button = new Button { Classes = { "release-notes-info-button" } };
        BindData(button, Button.CommandProperty, "ShowReleaseNotesForVersionCommand");
        BindData(button, Button.CommandParameterProperty, versionPath);
        BindData(button, Visual.IsVisibleProperty, visibilityPath);
        button.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(button, Strings.Startup_ReleaseNotesTitle);

        var icon = new Path();
        icon.SetValue(Path.DataProperty, StaticResource("info_regular"));
        button.Content = icon;
        return button;
    }

    /// <summary>
    /// The header's four status icons all sit in column 0, each bound to its own flag. When more
    /// than one flag is true they are drawn on top of one another. The status text takes the star
    /// column and wraps.
    /// </summary>
    private StackPanel BuildStatusSection()
    {
        var section = new StackPanel();
        Grid.SetRow(section, 1);
        section.SetValue(StackPanel.SpacingProperty, StaticResource("Space.Small"));

        var header = new Grid
        {
            Classes = { "section-header" },
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };

        // These local Width and Height values take priority over any size the "icon medium"
        // classes set through styles.
        var upToDateIcon = CreateStatusIcon("check_small_ext", "Brush.Icon.Green", "Brush.Material.Transparent");
        upToDateIcon.SetValue(WidthProperty, StaticResource("Size.Icon.Small"));
        upToDateIcon.SetValue(HeightProperty, StaticResource("Size.Icon.Small"));
        BindData(upToDateIcon, Visual.IsVisibleProperty, "ShowUpToDateStatusIcon");
        header.Children.Add(upToDateIcon);

        var updateAvailableIcon = CreateStatusIcon("update_ext", "Brush.Icon.LightBlue", "Brush.Material.Transparent");
        BindData(updateAvailableIcon, Visual.IsVisibleProperty, "ShowUpdateAvailableStatusIcon");
        MirrorHorizontally(updateAvailableIcon);
        header.Children.Add(updateAvailableIcon);

        var unavailableUpdateIcon = CreateStatusIcon("update_ext", "Brush.Material.error", "Brush.Material.Transparent");
        BindData(unavailableUpdateIcon, Visual.IsVisibleProperty, "ShowUnavailableUpdateStatusIcon");
        MirrorHorizontally(unavailableUpdateIcon);
        header.Children.Add(unavailableUpdateIcon);

        // This icon is drawn with its stroke rather than its fill: fill is transparent, stroke is
        // red with a strong thickness and round caps, and the size is set explicitly to
        // Size.Icon.Tiny.
        var checkFailedIcon = CreateStatusIcon("close_ext", "Brush.Material.Transparent", "Brush.Icon.Red");
        BindResource(checkFailedIcon, Path.StrokeThicknessProperty, "StrokeThickness.Strong");
        checkFailedIcon.StrokeLineCap = PenLineCap.Round;
        BindResource(checkFailedIcon, WidthProperty, "Size.Icon.Tiny");
        BindResource(checkFailedIcon, HeightProperty, "Size.Icon.Tiny");
        checkFailedIcon.Stretch = Stretch.Uniform;
        BindData(checkFailedIcon, Visual.IsVisibleProperty, "ShowUpdateCheckFailedStatusIcon");
        header.Children.Add(checkFailedIcon);

        var statusText = new TextBlock { Classes = { "title", "section-title" } };
        Grid.SetColumn(statusText, 1);
        BindData(statusText, TextBlock.TextProperty, "StatusMessage");
        statusText.TextWrapping = TextWrapping.Wrap;
        header.Children.Add(statusText);

        section.Children.Add(header);

        // The three error texts appear in this vertical order, each shown only while its own flag
        // is true.
        section.Children.Add(CreateErrorMessage("UnavailableUpdateMessage", "HasUnavailableUpdate"));
        section.Children.Add(CreateErrorMessage("UpdateCheckFailedMessage", "UpdateCheckFailed"));
        section.Children.Add(CreateErrorMessage("InstallFailureMessage", "HasInstallFailure"));

        // With Minimum 0 and Maximum 100, DownloadProgress is read on a 0–100 scale: a value of 25
        // fills a quarter of the bar, and ShowProgressText shows the value on the bar.
        var downloadProgress = new ProgressBar();
        BindData(downloadProgress, Visual.IsVisibleProperty, "IsDownloading");
        BindData(downloadProgress, ProgressBar.ValueProperty, "DownloadProgress");
        downloadProgress.Minimum = 0d;
        downloadProgress.Maximum = 100d;
        downloadProgress.SetValue(HeightProperty, StaticResource("Size.Control.ProgressBar.Small"));
        downloadProgress.SetValue(ProgressBar.CornerRadiusProperty, StaticResource("CornerRadius.Pill"));
        downloadProgress.ShowProgressText = true;
        section.Children.Add(downloadProgress);

        // While IsChecking is true, the bar animates without a value, since there is no measurable
        // progress to show. Its height reuses the small spacing resource.
        var checkingProgress = new ProgressBar();
        BindData(checkingProgress, Visual.IsVisibleProperty, "IsChecking");
        checkingProgress.IsIndeterminate = true;
        checkingProgress.SetValue(ProgressBar.CornerRadiusProperty, StaticResource("CornerRadius.Pill"));
        checkingProgress.SetValue(HeightProperty, StaticResource("Space.Small"));
        section.Children.Add(checkingProgress);

        return section;
    }

    /// <summary>
    /// Places the icon in column 0 of the status header, with dynamic fill and stroke so theme
    /// changes recolor it. Callers override size, stroke width or transform where one state needs
    /// it.
    /// </summary>
    private Path CreateStatusIcon(string dataKey, string fillKey, string strokeKey)
    {
        var icon = new Path { Classes = { "icon", "medium" } };
        Grid.SetColumn(icon, 0);
        icon.SetValue(Path.DataProperty, StaticResource(dataKey));
        BindResource(icon, Path.FillProperty, fillKey);
        BindResource(icon, Path.StrokeProperty, strokeKey);
        return icon;
    }

    /// <summary>
    /// This can be static because it uses only the static binding helpers and never calls the
    /// instance StaticResource lookup.
    /// </summary>
    private static TextBlock CreateErrorMessage(string textPath, string visibilityPath)
    {
        var message = new TextBlock();
        BindData(message, TextBlock.TextProperty, textPath);
        message.Classes.Add("secondary");
        BindResource(message, TextBlock.ForegroundProperty, "Brush.Material.error");
        message.TextWrapping = TextWrapping.Wrap;
        BindData(message, Visual.IsVisibleProperty, visibilityPath);
        return message;
    }

    /// <summary>
    /// The footer's Auto column holds the release-notes button at the left. The star column holds
    /// the right-aligned actions panel, so the close button stays at the right edge whether or not
    /// release notes are shown.
    /// </summary>
    private Grid BuildFooter()
    {
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetRow(footer, 2);
        footer.SetValue(MarginProperty, StaticResource("Thickness.Margin.Large"));

        var releaseNotesButton = new Button { Classes = { "action", "secondary", "update-footer-action" } };
        Grid.SetColumn(releaseNotesButton, 0);
        releaseNotesButton.SetValue(MinWidthProperty, StaticResource("Button.MinWidth"));
        BindData(releaseNotesButton, Button.CommandProperty, "ShowReleaseNotesCommand");
        BindData(releaseNotesButton, Visual.IsVisibleProperty, "HasReleaseNotes");
        releaseNotesButton.HorizontalAlignment = HorizontalAlignment.Left;
        releaseNotesButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        releaseNotesButton.Content = new TextBlock
        {
            Text = Strings.Startup_ReleaseNotesTitle,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        footer.Children.Add(releaseNotesButton);

        var actions = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Orientation = Orientation.Horizontal
        };
        Grid.SetColumn(actions, 1);
        actions.SetValue(StackPanel.SpacingProperty, StaticResource("Space.MediumPlus"));

        // The "update-footer-action" class makes the AddStyles rule size this button's nested Path
        // icon to Size.Icon.Small.
        var closeButton = new Button { Classes = { "action", "secondary", "icon-text", "update-footer-action" } };
        closeButton.SetValue(MinWidthProperty, StaticResource("Button.MinWidth"));
        BindData(closeButton, Button.CommandProperty, "CloseCommand");
        closeButton.Content = new StackPanel
        {
            Classes = { "button-content" },
            Children =
            {
                new Path { Classes = { "icon", "close" } },
                new TextBlock { Text = Strings.Button_Close }
            }
        };
        actions.Children.Add(closeButton);

        footer.Children.Add(actions);
        return footer;
    }

    /// <summary>
    /// Scaling X by -1 flips the drawing, and the relative origin (0.5, 0.5) keeps the flip
    /// centered, so the visual stays in its own slot. Around the default corner origin the flipped
    /// drawing would land outside its slot. RenderTransform changes only rendering, so layout size
    /// and position are unchanged.
    /// </summary>
    private static void MirrorHorizontally(Visual visual)
    {
        visual.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
        visual.RenderTransform = new ScaleTransform { ScaleX = -1d };
    }

    /// <summary>
    /// Looks the key up once, at the moment of the call, starting from this window. The value is
    /// then copied into properties and does not follow later resource changes, unlike BindResource.
    /// </summary>
    private object? StaticResource(string key) => this.FindResource(key);

    /// <summary>
    /// A dynamic resource binding keeps the property tied to the key, so replacing the resource,
    /// for example on a theme change, updates the property.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        target.Bind(property, new DynamicResourceExtension(key));
    }

    /// <summary>
    /// The path resolves against the inherited DataContext, and a leading "!" binds the boolean
    /// negation of the value.
    /// </summary>
    private static void BindData(AvaloniaObject target, AvaloniaProperty property, string path)
    {
        target.Bind(property, new Binding(path));
    }
}
