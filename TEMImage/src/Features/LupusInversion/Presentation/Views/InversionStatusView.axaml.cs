/*
 * Builds the whole status window in code. It sets the window's size bindings and chrome, registers
 * class-based styles, then builds a two-column body (scrollable status groups on the left, a
 * misfit plot card on the right) and a footer with a note and action buttons, all hosted in
 * CustomWindowChrome. Nearly every shown value, command and visibility flag is a binding by
 * property name against the DataContext, so the view keeps no state of its own. Theme values
 * arrive either as dynamic resource bindings, which follow later resource changes, or as one-time
 * FindResource lookups made while building. Local helper functions at the end of BuildLayout
 * create the repeated label, value, icon, button and Thickness pieces.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Plot.SkiaHost;
using TEMImage.Shared.UI.Windowing;
using CustomWindowChrome = TEMImage.Shared.UI.Components.CustomWindowChrome.CustomWindowChrome;
using GroupBox = TEMImage.Shared.UI.GroupBox.GroupBox;
using GroupBoxMode = TEMImage.Shared.UI.GroupBox.GroupBoxMode;
using Strings = TEMImage.Lang.Resources;
using Path = Avalonia.Controls.Shapes.Path;

namespace TEMImage.Features.LupusInversion.Presentation.Views
{
	public partial class InversionStatusView : Avalonia.Controls.Window, TEMImage.Shared.UI.WIndowSizing.IPreShowScreenConstrainable
	{
		/// <summary>
		/// Delegates entirely to BuildLayout, so the window's whole visual tree comes from the code
		/// below.
		/// </summary>
		private void InitializeComponent() => BuildLayout();

		private void BuildLayout()
		{
			// Names are registered here while the tree is built, and the scope is attached to the
			// window and completed only at the very end.
			var nameScope = new NameScope();

			Title = Strings.Lupus_InversionStatus;
			// Width and Height follow resource keys dynamically, so they update when a resource
			// under that key is added or changed.
			this.Bind(WidthProperty, Dynamic(DesiredWidthResourceKey));
			this.Bind(HeightProperty, Dynamic(DesiredHeightResourceKey));
			this.Bind(MinWidthProperty, Dynamic("Window.Width.Medium"));
			this.Bind(MinHeightProperty, Dynamic("Window.Height.Small"));
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			// With native decorations removed, the CustomWindowChrome set as Content near the end
			// provides the title area.
			SystemDecorations = SystemDecorations.None;
			ExtendClientAreaToDecorationsHint = false;
			ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
			// Requests a transparent window surface and, with the transparent brush below, leaves
			// the window itself with no opaque background.
			TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
			CanResize = true;
			WindowChrome.SetEnableModalAttention(this, true);
			this.Bind(BackgroundProperty, Dynamic("Brush.Material.Transparent"));

			// Adding the height key to the window's own Resources puts it first in the lookup,
			// ahead of any same-key resource higher up. The dynamic Height binding above then
			// picks up 700.
			Resources.Add(DesiredHeightResourceKey, 700.0);
			Resources.Add("FourDoublesConverter", StatusTemplates.CreateFourDoublesConverter());
			// The converter is registered as a resource and then read back, so every FourDoubles
			// binding shares this one instance. The as-cast yields null if the resource is not an
			// IMultiValueConverter.
			var fourDoublesConverter = this.FindResource("FourDoublesConverter") as IMultiValueConverter;

			// FooterButton adds this class to every footer button, so their Path icons are sized
			// to Size.Icon.Small, a value looked up once at build time.
			Styles.Add(new Style(x => x.OfType<Button>().Class("inversion-status-footer-action").Descendant().OfType<Path>())
			{
				Setters =
				{
					new Setter(WidthProperty, StaticResource("Size.Icon.Small")),
					new Setter(HeightProperty, StaticResource("Size.Icon.Small")),
				}
			});
			Styles.Add(new Style(x => x.OfType<Button>().Class("inversion-status-footer-action"))
			{
				Setters =
				{
					new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
					new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
				}
			});
			// Only the delete button gets this class. At rest its border, text and icon use the
			// error brush, and the pointer-over styles below invert this to an error fill with
			// onError text and icon.
			Styles.Add(new Style(x => x.OfType<Button>().Class("inversion-status-delete-action"))
			{
				Setters =
				{
					new Setter(TemplatedControl.BorderBrushProperty, Dynamic("Brush.Material.error")),
				}
			});
			Styles.Add(new Style(x => x.OfType<Button>().Class("inversion-status-delete-action").Descendant().OfType<TextBlock>())
			{
				Setters =
				{
					new Setter(TextBlock.ForegroundProperty, Dynamic("Brush.Material.error")),
				}
			});
			Styles.Add(new Style(x => x.OfType<Button>().Class("inversion-status-delete-action").Descendant().OfType<Path>())
			{
				Setters =
				{
					new Setter(WidthProperty, StaticResource("Size.Icon.Small")),
					new Setter(HeightProperty, StaticResource("Size.Icon.Small")),
					new Setter(Shape.FillProperty, Dynamic("Brush.Material.error")),
					new Setter(Shape.StrokeProperty, Dynamic("Brush.Material.error")),
				}
			});
			// Template() reaches into the button's control template and matches only a
			// ContentPresenter named PART_ContentPresenter. If the active Button theme names it
			// differently, this style matches nothing.
			Styles.Add(new Style(x => x.OfType<Button>().Class("inversion-status-delete-action").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
			{
				Setters =
				{
					new Setter(ContentPresenter.BackgroundProperty, Dynamic("Brush.Material.error")),
					new Setter(ContentPresenter.BorderBrushProperty, Dynamic("Brush.Material.error")),
				}
			});
			Styles.Add(new Style(x => x.OfType<Button>().Class("inversion-status-delete-action").Class(":pointerover").Descendant().OfType<TextBlock>())
			{
				Setters =
				{
					new Setter(TextBlock.ForegroundProperty, Dynamic("Brush.Material.onError")),
				}
			});
			Styles.Add(new Style(x => x.OfType<Button>().Class("inversion-status-delete-action").Class(":pointerover").Descendant().OfType<Path>())
			{
				Setters =
				{
					new Setter(Shape.FillProperty, Dynamic("Brush.Material.onError")),
					new Setter(Shape.StrokeProperty, Dynamic("Brush.Material.onError")),
				}
			});
			// FourDoubles takes left, top, right, bottom, so this gives the status column only a
			// right margin of Space.Medium.
			Styles.Add(new Style(x => x.OfType<StackPanel>().Class("inversion-status-scroll-content"))
			{
				Setters =
				{
					new Setter(MarginProperty, FourDoubles("Space.Zero", "Space.Zero", "Space.Medium", "Space.Zero")),
				}
			});
			Styles.Add(new Style(x => x.OfType<ItemsControl>().Class("inversion-status-lines"))
			{
				Setters =
				{
					new Setter(MarginProperty, StaticResource("Thickness.Padding.None")),
				}
			});
			// Each item presenter in the sections list gets a bottom margin of Space.Small, which
			// spaces the rows apart.
			Styles.Add(new Style(x => x.OfType<ItemsControl>().Class("inversion-status-lines").Descendant().OfType<ContentPresenter>())
			{
				Setters =
				{
					new Setter(MarginProperty, FourDoubles("Space.Zero", "Space.Zero", "Space.Zero", "Space.Small")),
				}
			});
			// Long names are cut with an ellipsis instead of wrapping.
			Styles.Add(new Style(x => x.OfType<TextBlock>().Class("inversion-status-name"))
			{
				Setters =
				{
					new Setter(TextBlock.ForegroundProperty, Dynamic("Brush.Material.onSurface")),
					new Setter(TextBlock.FontSizeProperty, Dynamic("FontSize.Body")),
					new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
					new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
				}
			});
			Styles.Add(new Style(x => x.OfType<TextBlock>().Class("inversion-status-value"))
			{
				Setters =
				{
					new Setter(TextBlock.ForegroundProperty, Dynamic("Brush.Material.onSurface")),
					new Setter(TextBlock.FontSizeProperty, Dynamic("FontSize.Body")),
					new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
					new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
				}
			});
			Styles.Add(new Style(x => x.OfType<TextBlock>().Class("inversion-status-metric-label"))
			{
				Setters =
				{
					new Setter(TextBlock.ForegroundProperty, Dynamic("Brush.Material.onSurfaceVariant")),
					new Setter(TextBlock.FontSizeProperty, Dynamic("FontSize.Caption")),
					new Setter(VerticalAlignmentProperty, VerticalAlignment.Center),
				}
			});

			var nameText = new TextBlock();
			nameText.Bind(TextBlock.TextProperty, new Binding("InversionName"));
			nameText.Classes.Add("inversion-status-name");

			// With a range of 0 to 100, ProgressPercentage is read as a percentage. The name is
			// registered in nameScope so FindControl can find the bar once the scope is attached.
			var statusProgressBar = new ProgressBar { Name = "StatusProgressBar", Minimum = 0.0, Maximum = 100.0 };
			nameScope.Register("StatusProgressBar", statusProgressBar);
			Grid.SetRow(statusProgressBar, 0);
			statusProgressBar.Bind(RangeBase.ValueProperty, new Binding("ProgressPercentage"));
			statusProgressBar.Bind(ProgressBar.IsIndeterminateProperty, new Binding("IsProgressIndeterminate"));
			// Tag carries IsFailed. The second indicator style below keys on this Tag value to
			// repaint the bar in the error brush.
			statusProgressBar.Bind(TagProperty, new Binding("IsFailed"));
			statusProgressBar.Bind(HeightProperty, Dynamic("Size.Control.Small"));
			statusProgressBar.Bind(TemplatedControl.CornerRadiusProperty, Dynamic("CornerRadius.Small"));
			statusProgressBar.Styles.Add(new Style(x => x.OfType<ProgressBar>().Template().OfType<Border>().Name("PART_Indicator"))
			{
				Setters =
				{
					new Setter(Border.BackgroundProperty, Dynamic("Brush.Material.primary")),
				}
			});
			// This style is added after the primary-brush style, so it takes precedence when both
			// match a failed run.
			statusProgressBar.Styles.Add(new Style(x => x.OfType<ProgressBar>().PropertyEquals(TagProperty, "True").Template().OfType<Border>().Name("PART_Indicator"))
			{
				Setters =
				{
					new Setter(Border.BackgroundProperty, Dynamic("Brush.Material.error")),
				}
			});

			var statusMessage = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
			Grid.SetRow(statusMessage, 1);
			statusMessage.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
			statusMessage.Classes.Add("inversion-status-value");

			// Two auto rows: the bar on top and the centered status message below it.
			var progressGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
			progressGrid.Bind(Grid.RowSpacingProperty, Dynamic("Space.Small"));
			progressGrid.Children.Add(statusProgressBar);
			progressGrid.Children.Add(statusMessage);

			var errorText = new TextBlock { TextWrapping = TextWrapping.Wrap };
			errorText.Bind(TextBlock.TextProperty, new Binding("ErrorText"));
			errorText.Bind(TextBlock.ForegroundProperty, Dynamic("Brush.Material.onErrorContainer"));

			var errorBorder = new Border { Child = errorText };
			// IsNotNullOrEmpty hides the error box for both null and empty ErrorText.
			errorBorder.Bind(IsVisibleProperty, new Binding("ErrorText") { Converter = StringConverters.IsNotNullOrEmpty });
			errorBorder.Bind(Border.BackgroundProperty, Dynamic("Brush.Material.errorContainer"));
			errorBorder.Bind(Border.CornerRadiusProperty, Dynamic("CornerRadius.Small"));
			errorBorder.Bind(Decorator.PaddingProperty, Dynamic("Thickness.Padding.Medium"));

			// Labels stay in the stretching "*" column and values in the Auto column, because
			// Value sets column 1 while Label keeps the default column 0.
			var timesGrid = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("*,Auto"),
				RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
			};
			timesGrid.Bind(Grid.RowSpacingProperty, Dynamic("Space.Small"));
			timesGrid.Bind(Grid.ColumnSpacingProperty, Dynamic("Space.LargePlus"));
			timesGrid.Children.Add(Label(Strings.Lupus_CurrentIterationTime, "setting-label", 0));
			timesGrid.Children.Add(Value("CurrentIterationTime", 0));
			timesGrid.Children.Add(Label(Strings.Lupus_PreviousIterationTime, "setting-label", 1));
			timesGrid.Children.Add(Value("PreviousIterationTime", 1));
			var totalTimeLabel = Label(Strings.Lupus_TotalInversionTime, "setting-label", 2);
			// FontWeight set directly as a local value outranks style setters, so the total row
			// stays Bold despite the SemiBold value style.
			totalTimeLabel.FontWeight = FontWeight.Bold;
			timesGrid.Children.Add(totalTimeLabel);
			var totalTimeValue = Value("TotalInversionTime", 2);
			totalTimeValue.FontWeight = FontWeight.Bold;
			timesGrid.Children.Add(totalTimeValue);

			var iterationContent = new StackPanel();
			iterationContent.Bind(StackPanel.SpacingProperty, Dynamic("Space.MediumPlus"));
			iterationContent.Children.Add(progressGrid);
			iterationContent.Children.Add(errorBorder);
			iterationContent.Children.Add(timesGrid);

			var iterationGroup = new GroupBox { Header = Strings.Lupus_GroupIteration, Mode = GroupBoxMode.Normal, Content = iterationContent };
			iterationGroup.Classes.Add("card-group");

			// Items are taken from the DataContext's Sections collection.
			var sectionsList = new ItemsControl();
			sectionsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Sections"));
			sectionsList.Classes.Add("inversion-status-lines");
			// The panel comes from StatusTemplates.CreateItemsPanel, and each PlotSection item is built by
			// StatusTemplates.CreateStatusRow.
			sectionsList.ItemsPanel = new FuncTemplate<Panel?>(StatusTemplates.CreateItemsPanel);
			sectionsList.Bind(MarginProperty, FourDoubles("Space.Zero", "Space.Zero", "Space.Medium", "Space.Zero"));
			// FuncDataTemplate<PlotSection> matches only PlotSection items. The factory ignores
			// its arguments, so each row binds to its item through the DataContext it inherits.
			sectionsList.ItemTemplate = new FuncDataTemplate<PlotSection>((_, _) => StatusTemplates.CreateStatusRow());

			// Beyond 220 pixels the list scrolls vertically. Horizontal scrolling is disabled, so
			// rows get the viewport width and must fit or trim.
			var sectionsScroll = new ScrollViewer
			{
				MaxHeight = 220.0,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
				Content = sectionsList,
			};
			sectionsScroll.Classes.Add("thin-scrollbar");

			var dataModelsGroup = new GroupBox { Header = Strings.Lupus_GroupDataModels, Mode = GroupBoxMode.Normal, Content = sectionsScroll };
			dataModelsGroup.Classes.Add("card-group");
			dataModelsGroup.Bind(IsVisibleProperty, new Binding("ShowDataModelsSection"));

			// Seven auto rows, one per metric, filled by row index 0 to 6 below.
			var metricsGrid = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("*,Auto"),
				RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
			};
			metricsGrid.Bind(Grid.RowSpacingProperty, Dynamic("Space.Small"));
			metricsGrid.Bind(Grid.ColumnSpacingProperty, Dynamic("Space.LargePlus"));
			metricsGrid.Children.Add(Label(Strings.Lupus_MetricIteration, "inversion-status-metric-label", 0));
			metricsGrid.Children.Add(Value("IterationDisplay", 0));
			metricsGrid.Children.Add(Label(Strings.Lupus_MetricDataMisfit, "inversion-status-metric-label", 1));
			// F4 gives fixed four decimals, so 0.123456 shows as 0.1235.
			metricsGrid.Children.Add(Value("DataMisfit", 1, "{0:F4}"));
			metricsGrid.Children.Add(Label(Strings.Lupus_MetricPrior, "inversion-status-metric-label", 2));
			metricsGrid.Children.Add(Value("Prior", 2, "{0:F4}"));
			metricsGrid.Children.Add(Label(Strings.Lupus_MetricVertical, "inversion-status-metric-label", 3));
			metricsGrid.Children.Add(Value("Vertical", 3, "{0:F4}"));
			metricsGrid.Children.Add(Label(Strings.Lupus_MetricLateral, "inversion-status-metric-label", 4));
			metricsGrid.Children.Add(Value("Lateral", 4, "{0:F4}"));
			metricsGrid.Children.Add(Label(Strings.Lupus_MetricRelativeChange, "inversion-status-metric-label", 5));
			// P4 multiplies by 100 and adds a culture-dependent percent sign, so 0.0123 shows as
			// about 1.2300 %.
			metricsGrid.Children.Add(Value("RelativeChange", 5, "{0:P4}"));
			metricsGrid.Children.Add(Label(Strings.Lupus_MetricTotalAbsolute, "inversion-status-metric-label", 6));
			metricsGrid.Children.Add(Value("TotalAbs", 6, "{0:F4}"));

			// The metrics group is collapsible and starts collapsed.
			var metricsGroup = new GroupBox { Header = Strings.Lupus_GroupMetrics, Mode = GroupBoxMode.Collapsible, IsExpanded = false, Content = metricsGrid };
			metricsGroup.Classes.Add("card-group");

			// Selectable so the path can be copied by hand. NoWrap keeps a long path on one line,
			// which the horizontal scroller below then exposes.
			var runFolderText = new SelectableTextBlock { TextWrapping = TextWrapping.NoWrap };
			runFolderText.Bind(TextBlock.TextProperty, new Binding("RunFolderPath"));

			var runFolderScroll = new ScrollViewer
			{
				HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
				VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
				AllowAutoHide = false,
				Content = runFolderText,
			};
			runFolderScroll.Classes.Add("thin-scrollbar");

			var openFolderButton = new Button { Content = Strings.Lupus_OpenFolder };
			openFolderButton.Classes.Add("action");
			openFolderButton.Classes.Add("secondary");
			openFolderButton.Bind(Button.CommandProperty, new Binding("OpenFolderCommand"));

			var copyPathButton = new Button { Content = Strings.Lupus_CopyPath };
			copyPathButton.Classes.Add("action");
			copyPathButton.Classes.Add("secondary");
			copyPathButton.Bind(Button.CommandProperty, new Binding("CopyPathCommand"));

			var folderActions = new StackPanel { Orientation = Orientation.Horizontal };
			folderActions.Bind(StackPanel.SpacingProperty, Dynamic("Space.Small"));
			folderActions.Children.Add(openFolderButton);
			folderActions.Children.Add(copyPathButton);

			var copyPathFeedback = new TextBlock();
			copyPathFeedback.Bind(TextBlock.TextProperty, new Binding("CopyPathFeedback"));
			copyPathFeedback.Classes.Add("secondary");
			// The feedback line takes no space while CopyPathFeedback is null or empty.
			copyPathFeedback.Bind(IsVisibleProperty, new Binding("CopyPathFeedback") { Converter = StringConverters.IsNotNullOrEmpty });

			var runFolderContent = new StackPanel();
			runFolderContent.Bind(StackPanel.SpacingProperty, Dynamic("Space.MediumPlus"));
			runFolderContent.Children.Add(runFolderScroll);
			runFolderContent.Children.Add(folderActions);
			runFolderContent.Children.Add(copyPathFeedback);

			var runFolderGroup = new GroupBox { Header = Strings.Lupus_GroupRunFolder, Mode = GroupBoxMode.Normal, Content = runFolderContent };
			runFolderGroup.Classes.Add("card-group");
			// The whole run-folder group is hidden until RunFolderPath has text.
			runFolderGroup.Bind(IsVisibleProperty, new Binding("RunFolderPath") { Converter = StringConverters.IsNotNullOrEmpty });

			// A monospaced family keeps log columns aligned.
			var logText = new TextBlock { FontFamily = new FontFamily("Consolas") };
			logText.Bind(TextBlock.TextProperty, new Binding("LogText"));

			var logScroll = new ScrollViewer
			{
				MaxHeight = 140.0,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
				Content = logText,
			};
			logScroll.Classes.Add("thin-scrollbar");

			var logGroup = new GroupBox { Header = Strings.Lupus_GroupLog, Mode = GroupBoxMode.Collapsible, IsExpanded = false, Content = logScroll };
			logGroup.Classes.Add("card-group");
			// The log group appears only when LogText has text, and it starts collapsed even then.
			logGroup.Bind(IsVisibleProperty, new Binding("LogText") { Converter = StringConverters.IsNotNullOrEmpty });

			// The order of Add calls below is the top-to-bottom order in the status column.
			var scrollContent = new StackPanel();
			scrollContent.Classes.Add("inversion-status-scroll-content");
			scrollContent.Bind(StackPanel.SpacingProperty, Dynamic("Space.LargePlus"));
			scrollContent.Children.Add(nameText);
			scrollContent.Children.Add(iterationGroup);
			scrollContent.Children.Add(dataModelsGroup);
			scrollContent.Children.Add(metricsGroup);
			scrollContent.Children.Add(runFolderGroup);
			scrollContent.Children.Add(logGroup);

			var statusScroll = new ScrollViewer
			{
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
				Content = scrollContent,
			};
			Grid.SetColumn(statusScroll, 0);
			statusScroll.Classes.Add("thin-scrollbar");

			// The transparent plot background lets the card's own background show behind the plot.
			var misfitPlot = new SkiaPlotView { Background = new ImmutableSolidColorBrush(Colors.Transparent) };
			misfitPlot.Bind(SkiaPlotView.ModelProperty, new Binding("MisfitPlotModel"));

			// ClipToBounds keeps the plot's drawing inside the card.
			var plotCard = new Border { ClipToBounds = true, Child = misfitPlot };
			Grid.SetColumn(plotCard, 1);
			plotCard.Classes.Add("card");
			plotCard.Bind(Decorator.PaddingProperty, Dynamic("Thickness.Padding.Large"));

			// The status column is fixed at 360 pixels and the plot card takes the rest of the
			// width.
			var bodyGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("360,*") };
			Grid.SetRow(bodyGrid, 0);
			bodyGrid.Bind(Grid.ColumnSpacingProperty, Dynamic("Space.LargePlus"));
			// The bottom margin is zero because footerGrid supplies the spacing below the body.
			bodyGrid.Bind(MarginProperty, FourDoubles("Space.XXXLarge", "Space.XXLarge", "Space.XXXLarge", "Space.Zero"));
			bodyGrid.Children.Add(statusScroll);
			bodyGrid.Children.Add(plotCard);

			var closingNote = new TextBlock
			{
				Text = Strings.Lupus_InversionStatusClosingNote,
				VerticalAlignment = VerticalAlignment.Center,
				TextWrapping = TextWrapping.Wrap,
			};
			Grid.SetColumn(closingNote, 0);
			closingNote.Classes.Add("secondary");
			// The leading "!" negates the bound value, so the note shows only while IsFinished is
			// false.
			closingNote.Bind(IsVisibleProperty, new Binding("!IsFinished"));

			// Delete and Rerun are shown only when IsFailed is true, and Cancel only when
			// ShowCancelButton is true. Close and Done both run CloseCommand but have separate
			// visibility flags and styles.
			var deleteButton = FooterButton("secondary", "IsFailed", "DeleteCommand", DataIcon("delete_regular"), Strings.Button_Delete);
			deleteButton.Classes.Add("inversion-status-delete-action");

			var rerunIcon = DataIcon("refresh_ext");
			rerunIcon.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
			// ScaleY -1 flips the refresh icon vertically. The 0.5, 0.5 origin makes it flip about
			// its own center and stay in place, rather than flipping about its top edge.
			rerunIcon.RenderTransform = new ScaleTransform { ScaleY = -1.0 };

			var footerActions = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				HorizontalAlignment = HorizontalAlignment.Right,
				VerticalAlignment = VerticalAlignment.Top,
			};
			Grid.SetColumn(footerActions, 1);
			// Unlike the other spacings, this one is a one-time static lookup, so it does not
			// follow later resource changes.
			footerActions.SetValue(StackPanel.SpacingProperty, StaticResource("Space.MediumPlus"));
			footerActions.Children.Add(deleteButton);
			footerActions.Children.Add(FooterButton("secondary", "IsFailed", "RerunCommand", rerunIcon, Strings.Button_Rerun));
			footerActions.Children.Add(FooterButton("secondary", "ShowCancelButton", "CancelCommand", DataIcon("stop_ext"), Strings.Button_Cancel));
			footerActions.Children.Add(FooterButton("secondary", "ShowMinimizeButton", "CloseCommand", ClassIcon("close"), Strings.Button_Close));
			footerActions.Children.Add(FooterButton("primary", "ShowDoneButton", "CloseCommand", ClassIcon("check"), Strings.Button_Done));

			var footerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
			Grid.SetRow(footerGrid, 1);
			footerGrid.Bind(Grid.ColumnSpacingProperty, Dynamic("Space.LargePlus"));
			footerGrid.Bind(MarginProperty, FourDoubles("Space.XXXLarge", "Space.XXLarge", "Space.XXXLarge", "Space.XXXLarge"));
			footerGrid.Children.Add(closingNote);
			footerGrid.Children.Add(footerActions);

			// The body row fills the remaining height and the footer row sizes to its content at
			// the bottom.
			var rootGrid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
			rootGrid.Bind(Panel.BackgroundProperty, Dynamic("Brush.Material.background"));
			rootGrid.Children.Add(bodyGrid);
			rootGrid.Children.Add(footerGrid);

			Content = new CustomWindowChrome { Title = Strings.Lupus_InversionStatus, Content = rootGrid };

			// The scope is attached and completed only after every Register call, so all
			// registered names resolve once the window is shown.
			NameScope.SetNameScope(this, nameScope);
			nameScope.Complete();

			// Resolves the key once, at the moment of the call, by looking up from this window.
			object? StaticResource(string key) => this.FindResource(key);

			// Returns a binding that re-resolves whenever the resource under the key changes, for
			// example on a theme switch.
			IBinding Dynamic(object key) => new DynamicResourceExtension(key);

			// Each of the four keys is looked up once and passed as a constant-source binding into
			// the shared converter, with "Thickness" as the parameter. For example,
			// Space.XXXLarge, Space.XXLarge, Space.XXXLarge, Space.Zero yields left, top, right
			// and bottom margins in that order. The values do not update later.
			MultiBinding FourDoubles(string left, string top, string right, string bottom) => new MultiBinding
			{
				Converter = fourDoublesConverter,
				ConverterParameter = "Thickness",
				Bindings =
				{
					new Binding { Source = StaticResource(left) },
					new Binding { Source = StaticResource(top) },
					new Binding { Source = StaticResource(right) },
					new Binding { Source = StaticResource(bottom) },
				},
			};

			// Leaves the column at its default of 0, which is the label column of the times and
			// metrics grids.
			TextBlock Label(string text, string cssClass, int row)
			{
				var label = new TextBlock { Text = text };
				Grid.SetRow(label, row);
				label.Classes.Add(cssClass);
				return label;
			}

			// Places the value in column 1 of the given row. With stringFormat null, the bound
			// value is shown without formatting.
			TextBlock Value(string path, int row, string? stringFormat = null)
			{
				var value = new TextBlock();
				Grid.SetRow(value, row);
				Grid.SetColumn(value, 1);
				value.Bind(TextBlock.TextProperty, new Binding(path) { StringFormat = stringFormat });
				value.Classes.Add("inversion-status-value");
				return value;
			}

			// Takes its geometry straight from a resource and adds no classes, so size and fill
			// come from the footer and delete button styles.
			Path DataIcon(string geometryKey)
			{
				var icon = new Path();
				icon.SetValue(Path.DataProperty, StaticResource(geometryKey));
				return icon;
			}

			// Sets no geometry itself and leaves it to any style matching the "icon" class plus
			// the given class.
			Path ClassIcon(string iconClass)
			{
				var icon = new Path();
				icon.Classes.Add("icon");
				icon.Classes.Add(iconClass);
				return icon;
			}

			// variant is a style class such as "primary" or "secondary". IsVisible and Command
			// bind to the given property paths, and the icon sits before the text in a
			// "button-content" panel.
			Button FooterButton(string variant, string visibilityPath, string commandPath, Path icon, string text)
			{
				var button = new Button();
				button.Classes.Add("action");
				button.Classes.Add(variant);
				button.Classes.Add("icon-text");
				button.Classes.Add("inversion-status-footer-action");
				button.Bind(MinWidthProperty, Dynamic("Button.MinWidth"));
				button.Bind(IsVisibleProperty, new Binding(visibilityPath));
				button.Bind(Button.CommandProperty, new Binding(commandPath));

				var content = new StackPanel();
				content.Classes.Add("button-content");
				content.Children.Add(icon);
				content.Children.Add(new TextBlock { Text = text });
				button.Content = content;
				return button;
			}
		}
	}
}
