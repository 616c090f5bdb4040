/*
 * Builds the line selector's visual tree in code: theme-specific resources, a set of class-based
 * styles, and a four-column grid holding a project group, a line-navigation group, an inversion
 * group and an actions group. BuildLayout runs the steps in order. It attaches resources and
 * styles, then each Create* method builds one group and registers its named elements in one shared
 * NameScope, and the scope is attached and completed last. Most sizes, brushes and spacings are
 * DynamicResource bindings, so they follow theme and resource changes; the few
 * LookupStaticResource values are read once at build time. Bindings read from the control's
 * inherited DataContext or, through ProcessingSectionAncestor, from the DataContext of the
 * enclosing ProcessingSectionView.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using FluentThemeAvalonia.Resources.Components.Controls.Inputs.SelectionNavigator;
using TEMImage.Shared.UI.Converters;
using Path = Avalonia.Controls.Shapes.Path;

namespace TEMImage.Shared.UI.Views.ProcessingSection
{
    /// <summary>
    /// LineSelectorView
    /// </summary>
    public partial class LineSelectorView : UserControl
    {
        /// <summary>
        /// Every Create* call registers its names into the same local scope. The scope is attached
        /// to this control only after the whole tree exists, and Complete is called only after all
        /// registrations are done.
        /// </summary>
        private void BuildLayout(IServiceProvider serviceProvider)
        {
            // Assigning Resources replaces the control's whole dictionary, so it holds only the
            // theme dictionaries built below.
            Resources = CreateThemeResources();
            AddStyles();

            var nameScope = new NameScope();
            // Creating the content also fills nameScope, because each group registers its named
            // panels as it is built.
            Content = CreateSelectorLayout(serviceProvider, nameScope);
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Puts one key, LineSelector.DistanceLinkBrush, in both a Light and a Dark theme
        /// dictionary. A DynamicResource on that key then picks the entry for the active theme
        /// variant and switches when the variant changes.
        /// </summary>
        private static ResourceDictionary CreateThemeResources()
        {
            var resources = new ResourceDictionary();

            var light = new ResourceDictionary();
            ((IThemeVariantProvider)light).Key = ThemeVariant.Light;
            // AddDeferred stores a factory rather than a value. XamlClosure_59.Build_1 runs only
            // when the key is first requested under the Light variant; Build_2 does the same for
            // Dark.
            light.AddDeferred("LineSelector.DistanceLinkBrush", XamlClosure_59.Build_1);
            resources.ThemeDictionaries.Add(ThemeVariant.Light, light);

            var dark = new ResourceDictionary();
            ((IThemeVariantProvider)dark).Key = ThemeVariant.Dark;
            dark.AddDeferred("LineSelector.DistanceLinkBrush", XamlClosure_59.Build_2);
            resources.ThemeDictionaries.Add(ThemeVariant.Dark, dark);

            return resources;
        }

        /// <summary>
        /// Each style is keyed by a class that the Create* methods add. CreateLabel adds ls-label,
        /// CreateDivider adds ls-divider, CreateIconButton adds line-selector-icon-button, and the
        /// groups and action columns add ls-col. Styles added later in this collection win over
        /// earlier ones at equal specificity.
        /// </summary>
        private void AddStyles()
        {
            // ls-col stacks a label above its control with zero spacing. Top alignment keeps
            // columns of different heights lined up at their labels.
            Styles.Add(new Style(x => x.OfType<StackPanel>().Class("ls-col"))
            {
                Setters =
                {
                    new Setter(StackPanel.OrientationProperty, Orientation.Vertical),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(StackPanel.SpacingProperty, DynamicResource("Space.Zero")),
                }
            });

            // Centers each direct child, so a short label sits centered over a wider combo or
            // button in the same column.
            Styles.Add(new Style(x => x.OfType<StackPanel>().Class("ls-col").Child().Is<Control>())
            {
                Setters =
                {
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                }
            });

            // NoWrap keeps every caption label on a single line; a long translation widens its
            // column instead of wrapping.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("ls-label"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, DynamicResource("FontSize.Caption")),
                    new Setter(TextBlock.ForegroundProperty, DynamicResource("Brush.Material.onSurfaceVariant")),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(TextBlock.TextWrappingProperty, TextWrapping.NoWrap),
                }
            });

            // Removing background, border, padding and minimum sizes lets the button render like
            // inline text in the distance-link brush. The hand cursor marks it as clickable.
            Styles.Add(new Style(x => x.OfType<Button>().Class("ls-distance-link"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, DynamicResource("Brush.Material.Transparent")),
                    new Setter(TemplatedControl.BorderThicknessProperty, DynamicResource("BorderThickness.None")),
                    new Setter(TemplatedControl.PaddingProperty, DynamicResource("Thickness.Padding.None")),
                    new Setter(Layoutable.MinWidthProperty, 0.0d),
                    new Setter(Layoutable.MinHeightProperty, 0.0d),
                    new Setter(TemplatedControl.FontSizeProperty, DynamicResource("FontSize.Caption")),
                    new Setter(TemplatedControl.ForegroundProperty, DynamicResource("LineSelector.DistanceLinkBrush")),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                }
            });

            // Targets the ContentPresenter inside the button template in the pointer-over state.
            // This keeps the link transparent and in its own brush on hover, in place of whatever
            // hover colours the template would apply.
            Styles.Add(new Style(x => x.OfType<Button>().Class("ls-distance-link").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, DynamicResource("Brush.Material.Transparent")),
                    new Setter(TextBlock.ForegroundProperty, DynamicResource("LineSelector.DistanceLinkBrush")),
                }
            });

            // Draws a thin vertical separator: BorderWidth.Thin wide and Size.Control.Small tall,
            // filled with the outline-variant brush.
            Styles.Add(new Style(x => x.OfType<Border>().Class("ls-divider"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, DynamicResource("BorderWidth.Thin")),
                    new Setter(Layoutable.HeightProperty, DynamicResource("Size.Control.Small")),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(Border.BackgroundProperty, DynamicResource("Brush.Material.outlineVariant")),
                }
            });

            // Sized combos are centered and capped at 160 wide. Combined with the TextBlock rule
            // further down, long item text is trimmed instead of widening the combo.
            Styles.Add(new Style(x => x.OfType<ComboBox>().Class("line-selector-sized-combo"))
            {
                Setters =
                {
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(Layoutable.MaxWidthProperty, 160.0d),
                    new Setter(Layoutable.MinHeightProperty, 0.0d),
                    new Setter(Layoutable.HeightProperty, DynamicResource("Size.Control.Small")),
                    new Setter(TemplatedControl.FontSizeProperty, DynamicResource("FontSize.Caption")),
                    new Setter(ComboBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TemplatedControl.BackgroundProperty, DynamicResource("Brush.Material.Transparent")),
                    new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("Brush.Material.outline")),
                    new Setter(TemplatedControl.BorderThicknessProperty, DynamicResource("BorderThickness.Thin")),
                }
            });

            Styles.Add(new Style(x => x.OfType<ComboBox>().Class("line-selector-line-combo"))
            {
                Setters =
                {
                    new Setter(Layoutable.MaxWidthProperty, 96.0d),
                }
            });

            // The pointer-over colours are set on the ComboBox and again on the template's Border
            // named Background. The second style only has an effect if the applied template
            // contains a Border with that name.
            Styles.Add(new Style(x => x.OfType<ComboBox>().Class("line-selector-sized-combo").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, DynamicResource("Brush.Material.outline")),
                    new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("Brush.Material.outline")),
                    new Setter(TemplatedControl.BorderThicknessProperty, DynamicResource("BorderThickness.Thin")),
                }
            });

            Styles.Add(new Style(x => x.OfType<ComboBox>().Class("line-selector-sized-combo").Class(":pointerover").Template().OfType<Border>().Name("Background"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, DynamicResource("Brush.Material.outline")),
                    new Setter(Border.BorderBrushProperty, DynamicResource("Brush.Material.outline")),
                    new Setter(Border.BorderThicknessProperty, DynamicResource("BorderThickness.Thin")),
                }
            });

            // The pressed state repeats the hover values, so a press shows the same outline fill
            // as hovering.
            Styles.Add(new Style(x => x.OfType<ComboBox>().Class("line-selector-sized-combo").Class(":pressed"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, DynamicResource("Brush.Material.outline")),
                    new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("Brush.Material.outline")),
                    new Setter(TemplatedControl.BorderThicknessProperty, DynamicResource("BorderThickness.Thin")),
                }
            });

            Styles.Add(new Style(x => x.OfType<ComboBox>().Class("line-selector-sized-combo").Class(":pressed").Template().OfType<Border>().Name("Background"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, DynamicResource("Brush.Material.outline")),
                    new Setter(Border.BorderBrushProperty, DynamicResource("Brush.Material.outline")),
                    new Setter(Border.BorderThicknessProperty, DynamicResource("BorderThickness.Thin")),
                }
            });

            // Focus changes only the template Border's outline, keeping it at the thin outline
            // brush and thickness used in the other states.
            Styles.Add(new Style(x => x.OfType<ComboBox>().Class("line-selector-sized-combo").Class(":focus").Template().OfType<Border>().Name("Background"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, DynamicResource("Brush.Material.outline")),
                    new Setter(Border.BorderThicknessProperty, DynamicResource("BorderThickness.Thin")),
                }
            });

            // Keyboard focus (focus-visible) styles a template part named HighlightBackground with
            // the same thin outline, so it matches the pointer-focus look.
            Styles.Add(new Style(x => x.OfType<ComboBox>().Class("line-selector-sized-combo").Class(":focus-visible").Template().OfType<Border>().Name("HighlightBackground"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, DynamicResource("Brush.Material.outline")),
                    new Setter(Border.BorderThicknessProperty, DynamicResource("BorderThickness.Thin")),
                }
            });

            // Applies to every TextBlock below a sized combo, including those built by its item
            // template. Text longer than the 160 cap ends in an ellipsis on one line.
            Styles.Add(new Style(x => x.OfType<ComboBox>().Class("line-selector-sized-combo").Descendant().OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
                    new Setter(TextBlock.TextWrappingProperty, TextWrapping.NoWrap),
                }
            });

            // Makes icon buttons square, with width and height both Size.Control.Small. Padding is
            // removed so the icon content fills the button, centered.
            Styles.Add(new Style(x => x.OfType<Button>().Class("line-selector-icon-button"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, DynamicResource("Size.Control.Small")),
                    new Setter(Layoutable.HeightProperty, DynamicResource("Size.Control.Small")),
                    new Setter(Layoutable.MinHeightProperty, 0.0d),
                    new Setter(TemplatedControl.PaddingProperty, DynamicResource("Thickness.Padding.None")),
                    new Setter(TemplatedControl.CornerRadiusProperty, DynamicResource("CornerRadius.MediumPlus")),
                    new Setter(TemplatedControl.BackgroundProperty, DynamicResource("Brush.Material.Transparent")),
                    new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("Brush.Material.outline")),
                    new Setter(TemplatedControl.BorderThicknessProperty, DynamicResource("BorderThickness.Thin")),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                }
            });

            // Pressed icon buttons fill with the outline brush, giving visible press feedback on
            // an otherwise transparent button.
            Styles.Add(new Style(x => x.OfType<Button>().Class("line-selector-icon-button").Class(":pressed"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, DynamicResource("Brush.Material.outline")),
                    new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("Brush.Material.outline")),
                }
            });

            // The run-inversion button carries this class in addition to
            // line-selector-icon-button. Because this style is added later, its transparent,
            // zero-thickness border overrides the outline from the icon-button style.
            Styles.Add(new Style(x => x.OfType<Button>().Class("inversion-icon-button"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, DynamicResource("Size.Control.Small")),
                    new Setter(Layoutable.HeightProperty, DynamicResource("Size.Control.Small")),
                    new Setter(Layoutable.MinWidthProperty, 0.0d),
                    new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("Brush.Material.Transparent")),
                    new Setter(TemplatedControl.BorderThicknessProperty, DynamicResource("BorderThickness.None")),
                }
            });

            // Frames the inversion image in a rounded, clipped border. The border thickness comes
            // from LookupStaticResource, so it is read once when the styles are built and does not
            // follow later resource changes.
            Styles.Add(new Style(x => x.OfType<Border>().Class("inversion-icon-frame"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, DynamicResource("Size.Icon.ExtraLarge")),
                    new Setter(Layoutable.HeightProperty, DynamicResource("Size.Icon.ExtraLarge")),
                    new Setter(Border.BorderBrushProperty, DynamicResource("Brush.Material.outline")),
                    new Setter(Border.BorderThicknessProperty, LookupStaticResource("Thickness.One")),
                    new Setter(Border.CornerRadiusProperty, DynamicResource("CornerRadius.Small")),
                    new Setter(Visual.ClipToBoundsProperty, true),
                }
            });
        }

        /// <summary>
        /// All four groups go into row 0, in columns 0 to 3 from left to right. The Auto column
        /// widths let each group take its natural width.
        /// </summary>
        private Grid CreateSelectorLayout(IServiceProvider serviceProvider, INameScope nameScope)
        {
            var layout = new Grid
            {
                Name = "SelectorLayout",
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                ColumnSpacing = 0.0d,
            };
            // Registering the grid in the shared scope lets it be found by name once the scope is
            // attached in BuildLayout.
            nameScope.Register("SelectorLayout", layout);
            // RowSpacing is a styled property, so it is bound to the resource here rather than set
            // in the initializer.
            layout.Bind(Grid.RowSpacingProperty, DynamicResource("Space.Small"));

            layout.Children.Add(CreateProjectGroup(serviceProvider, nameScope));
            layout.Children.Add(CreateLineGroup(serviceProvider, nameScope));
            layout.Children.Add(CreateInversionGroup(serviceProvider, nameScope));
            layout.Children.Add(CreateActionsGroup(nameScope));

            return layout;
        }

        /// <summary>
        /// Builds the project picker. The items come from AvailableProjects on the inherited
        /// DataContext, and the selection writes back to SelectedProject through a two-way binding.
        /// </summary>
        private StackPanel CreateProjectGroup(IServiceProvider serviceProvider, INameScope nameScope)
        {
            var projectGroup = new StackPanel { Name = "ProjectGroup" };
            nameScope.Register("ProjectGroup", projectGroup);
            projectGroup.Classes.Add("ls-col");
            Grid.SetRow(projectGroup, 0);
            Grid.SetColumn(projectGroup, 0);

            projectGroup.Children.Add(CreateLabel(TEMImage.Lang.Resources.LineSelector_LabelProject));

            var projectCombo = new ComboBox();
            projectCombo.Classes.Add("line-selector-sized-combo");
            // Together with the style's MaxWidth of 160, this keeps the combo between 72 and 160
            // wide whatever the project names are.
            projectCombo.MinWidth = 72.0d;
            projectCombo.Bind(TemplatedControl.CornerRadiusProperty, DynamicResource("CornerRadius.MediumPlus"));
            projectCombo.Bind(TemplatedControl.BorderBrushProperty, DynamicResource("Brush.Material.outline"));
            projectCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableProjects"));
            projectCombo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedProject") { Mode = BindingMode.TwoWay });
            // The tooltip is a wrapping TextBlock rather than a plain string, so a long localized
            // tooltip breaks into lines.
            ToolTip.SetTip(projectCombo, new TextBlock
            {
                Text = TEMImage.Lang.Resources.LineSelector_ProjectTooltip,
                TextWrapping = TextWrapping.Wrap,
            });
            // The template ignores its item and scope arguments and creates each item's control by
            // calling XamlClosure_59.Build_3 with the captured service provider. The combo
            // supplies each item as that control's DataContext.
            projectCombo.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)XamlClosure_59.Build_3(serviceProvider));
            projectGroup.Children.Add(projectCombo);

            return projectGroup;
        }

        /// <summary>
        /// Builds two rows. The top row holds a "show data by" caption followed by either the
        /// by-line label or the by-distance link. The bottom row holds the section navigator and
        /// the navigation-mode toggle.
        /// </summary>
        private StackPanel CreateLineGroup(IServiceProvider serviceProvider, INameScope nameScope)
        {
            var lineGroup = new StackPanel { Name = "LineGroup" };
            nameScope.Register("LineGroup", lineGroup);
            lineGroup.Classes.Add("ls-col");
            Grid.SetRow(lineGroup, 0);
            Grid.SetColumn(lineGroup, 1);

            var navigationModePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            navigationModePanel.Bind(StackPanel.SpacingProperty, DynamicResource("Space.ExtraSmall"));

            navigationModePanel.Children.Add(CreateLabel(TEMImage.Lang.Resources.LineSelector_ShowDataBy));

            var byLineLabel = CreateLabel(TEMImage.Lang.Resources.LineSelector_NavByLine);
            // The leading "!" negates the bound boolean. This label and the distance link below
            // bind the same Data.IsDistanceNavigation value in opposite senses, so exactly one of
            // them is visible.
            byLineLabel.Bind(Visual.IsVisibleProperty, new Binding("!Data.IsDistanceNavigation"));
            navigationModePanel.Children.Add(byLineLabel);

            // In distance mode the caption becomes a clickable link. Clicking it opens the flyout
            // built below, where the section interval is edited.
            var byDistanceLink = new Button { Content = TEMImage.Lang.Resources.LineSelector_NavByDistance };
            byDistanceLink.Classes.Add("ls-distance-link");
            byDistanceLink.Bind(Visual.IsVisibleProperty, new Binding("Data.IsDistanceNavigation"));
            ToolTip.SetTip(byDistanceLink, TEMImage.Lang.Resources.LineSelector_IntervalTooltip);

            var intervalPanel = new StackPanel { Orientation = Orientation.Vertical };
            intervalPanel.Bind(StackPanel.SpacingProperty, DynamicResource("Space.ExtraSmall"));
            intervalPanel.Bind(Layoutable.MarginProperty, DynamicResource("Thickness.Padding.Small"));
            intervalPanel.Children.Add(CreateLabel(TEMImage.Lang.Resources.LineSelector_IntervalLabel));

            // NumericUpDown.Value is a nullable decimal while SectionDistanceMeters is bound
            // through DoubleToNullableDecimalConverter, which converts between the two in both
            // directions.
            var intervalInput = new NumericUpDown();
            intervalInput.Bind(NumericUpDown.ValueProperty, new Binding("Data.SectionDistanceMeters")
            {
                Mode = BindingMode.TwoWay,
                Converter = DoubleToNullableDecimalConverter.Instance,
            });
            // The spinner steps by 50 from the current value, so 1 steps up to 51 and then 101.
            // The "0" format shows whole numbers only.
            intervalInput.Minimum = 1m;
            intervalInput.Increment = 50m;
            intervalInput.FormatString = "0";
            intervalInput.MinWidth = 120.0d;
            intervalPanel.Children.Add(intervalInput);

            // The flyout is attached to the link itself and opens below it when the link is
            // clicked.
            byDistanceLink.Flyout = new Flyout
            {
                Placement = PlacementMode.Bottom,
                Content = intervalPanel,
            };
            navigationModePanel.Children.Add(byDistanceLink);
            lineGroup.Children.Add(navigationModePanel);

            var sectionPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            sectionPanel.Bind(StackPanel.SpacingProperty, DynamicResource("Space.Small"));

            // Items and selection come from Data, but the previous/next commands and the
            // HasPreviousPage/HasNextPage flags are read from the DataContext root. The selection
            // area's width ranges from the Icon.Height.Big resource up to 96.
            var sectionNavigator = new SelectionNavigator();
            sectionNavigator.Bind(SelectionNavigator.ItemsSourceProperty, new Binding("Data.AvailableSections"));
            sectionNavigator.Bind(SelectionNavigator.SelectedItemProperty, new Binding("Data.SelectedSection") { Mode = BindingMode.TwoWay });
            sectionNavigator.Bind(SelectionNavigator.PreviousCommandProperty, new Binding("PrevLineCommand"));
            sectionNavigator.Bind(SelectionNavigator.NextCommandProperty, new Binding("NextLineCommand"));
            sectionNavigator.Bind(SelectionNavigator.HasPreviousProperty, new Binding("HasPreviousPage"));
            sectionNavigator.Bind(SelectionNavigator.HasNextProperty, new Binding("HasNextPage"));
            sectionNavigator.Bind(SelectionNavigator.SelectionMinWidthProperty, DynamicResource("Icon.Height.Big"));
            sectionNavigator.SelectionMaxWidth = 96.0d;
            sectionNavigator.SelectionToolTip = TEMImage.Lang.Resources.LineSelector_LineTooltip;
            sectionNavigator.PreviousToolTip = TEMImage.Lang.Resources.LineSelector_PreviousLine;
            sectionNavigator.NextToolTip = TEMImage.Lang.Resources.LineSelector_NextLine;
            // As with the project combo, each shown section is built by XamlClosure_59.Build_4
            // with the captured service provider, and the item is its DataContext.
            sectionNavigator.SelectionItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)XamlClosure_59.Build_4(serviceProvider));
            sectionPanel.Children.Add(sectionNavigator);

            // The tooltip is placed on a host Border rather than on the toggle. Its transparent
            // background makes the Border hit-testable over the toggle's area, so it can receive
            // hover even while the toggle is disabled.
            var toggleHost = new Border { VerticalAlignment = VerticalAlignment.Center };
            toggleHost.Bind(Border.BackgroundProperty, DynamicResource("Brush.Material.Transparent"));
            toggleHost.Bind(ToolTip.TipProperty, new Binding("Data.NavModeToggleTooltip"));

            var navigationModeToggle = new ToggleSwitch();
            navigationModeToggle.Classes.Add("outlined-transparent");
            // Flipping the toggle writes IsDistanceNavigation, which is the same value that
            // switches the caption above between the by-line label and the distance link.
            navigationModeToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("Data.IsDistanceNavigation") { Mode = BindingMode.TwoWay });
            // The toggle is enabled only while Data.HasLines is true.
            navigationModeToggle.Bind(InputElement.IsEnabledProperty, new Binding("Data.HasLines"));
            // Empty on and off contents leave the switch without any text beside it.
            navigationModeToggle.OffContent = "";
            navigationModeToggle.OnContent = "";
            navigationModeToggle.VerticalAlignment = VerticalAlignment.Center;
            toggleHost.Child = navigationModeToggle;
            sectionPanel.Children.Add(toggleHost);

            lineGroup.Children.Add(sectionPanel);

            return lineGroup;
        }

        /// <summary>
        /// Unlike the other groups, the inversion combo's items, selection and tooltip come from
        /// DataContext.ModelVM.Data on the nearest ProcessingSectionView ancestor. If no such
        /// ancestor exists in the tree, these bindings have no source.
        /// </summary>
        private StackPanel CreateInversionGroup(IServiceProvider serviceProvider, INameScope nameScope)
        {
            var inversionGroup = new StackPanel { Name = "InversionGroup" };
            nameScope.Register("InversionGroup", inversionGroup);
            inversionGroup.Classes.Add("ls-col");
            Grid.SetRow(inversionGroup, 0);
            Grid.SetColumn(inversionGroup, 2);

            inversionGroup.Children.Add(CreateLabel(TEMImage.Lang.Resources.LineSelector_LabelInversion));

            // The fixed width of 160 matches the sized-combo MaxWidth, so the inversion combo is
            // always at the cap; longer names are trimmed with an ellipsis.
            var inversionCombo = new ComboBox { Width = 160.0d };
            inversionCombo.Classes.Add("line-selector-sized-combo");
            inversionCombo.Bind(TemplatedControl.CornerRadiusProperty, DynamicResource("CornerRadius.MediumPlus"));
            inversionCombo.Bind(TemplatedControl.BorderBrushProperty, DynamicResource("Brush.Material.outline"));
            inversionCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("DataContext.ModelVM.Data.AvailableInversions")
            {
                RelativeSource = ProcessingSectionAncestor(),
            });
            inversionCombo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("DataContext.ModelVM.Data.SelectedInversion")
            {
                RelativeSource = ProcessingSectionAncestor(),
                Mode = BindingMode.TwoWay,
            });
            inversionCombo.Bind(ToolTip.TipProperty, new Binding("DataContext.ModelVM.Data.InversionToolTip")
            {
                RelativeSource = ProcessingSectionAncestor(),
            });
            // Each inversion item is built by XamlClosure_59.Build_5 with the captured service
            // provider.
            inversionCombo.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)XamlClosure_59.Build_5(serviceProvider));
            inversionGroup.Children.Add(inversionCombo);

            return inversionGroup;
        }

        /// <summary>
        /// Lays out five label-over-control columns separated by dividers: enable, disable,
        /// sounding plot, auxiliary plot and run inversion. The command paths resolve against the
        /// inherited DataContext; the auxiliary checkbox binds to the ProcessingSectionView
        /// ancestor instead.
        /// </summary>
        private StackPanel CreateActionsGroup(INameScope nameScope)
        {
            var actionsGroup = new StackPanel { Name = "ActionsGroup" };
            nameScope.Register("ActionsGroup", actionsGroup);
            Grid.SetRow(actionsGroup, 0);
            Grid.SetColumn(actionsGroup, 3);
            actionsGroup.Orientation = Orientation.Horizontal;
            actionsGroup.VerticalAlignment = VerticalAlignment.Top;
            actionsGroup.Bind(StackPanel.SpacingProperty, DynamicResource("Space.Small"));

            // The "as Geometry" cast yields null if the resource is missing or of another type,
            // which leaves the icon path empty instead of throwing.
            var enableIcon = new Path
            {
                Data = LookupStaticResource("plus_sign_light_ext") as Geometry,
                StrokeLineCap = PenLineCap.Round,
                Stretch = Stretch.Uniform,
            };
            enableIcon.Bind(Shape.StrokeProperty, DynamicResource("Brush.Icon.Green"));
            enableIcon.Bind(Shape.StrokeThicknessProperty, DynamicResource("StrokeThickness.Strong"));
            enableIcon.Bind(Layoutable.WidthProperty, DynamicResource("Size.Icon.ExtraSmall"));
            enableIcon.Bind(Layoutable.HeightProperty, DynamicResource("Size.Icon.ExtraSmall"));
            actionsGroup.Children.Add(CreateActionColumn(
                TEMImage.Lang.Resources.Enable,
                CreateIconButton("EnableSelectedCommand", TEMImage.Lang.Resources.Enable, enableIcon)));

            actionsGroup.Children.Add(CreateDivider());

            // Only the Width is bound for this icon. With Uniform stretch, the drawn cross keeps
            // its own aspect ratio inside that width.
            var disableIcon = new Path
            {
                Data = LookupStaticResource("close_ext") as Geometry,
                StrokeLineCap = PenLineCap.Round,
                VerticalAlignment = VerticalAlignment.Center,
                Stretch = Stretch.Uniform,
            };
            disableIcon.Bind(Shape.StrokeProperty, DynamicResource("Brush.Icon.Red"));
            disableIcon.Bind(Shape.StrokeThicknessProperty, DynamicResource("StrokeThickness.Strong"));
            disableIcon.Bind(Layoutable.WidthProperty, DynamicResource("Size.Icon.Tiny"));
            actionsGroup.Children.Add(CreateActionColumn(
                TEMImage.Lang.Resources.Disable,
                CreateIconButton("DisableSelectedCommand", TEMImage.Lang.Resources.Disable, disableIcon)));

            actionsGroup.Children.Add(CreateDivider());

            // Image sources use "as IImage", so a missing or wrongly typed resource leaves the
            // image blank.
            var soundingImage = new Image
            {
                Source = LookupStaticResource("sounding_plot") as IImage,
                Width = 100.0d,
                Height = 60.0d,
                Stretch = Stretch.Uniform,
            };
            actionsGroup.Children.Add(CreateActionColumn(
                TEMImage.Lang.Resources.LineSelector_LabelSounding,
                CreateIconButton("OpenSoundingPlotCommand", TEMImage.Lang.Resources.LineSelector_OpenSoundingPlot, soundingImage)));

            actionsGroup.Children.Add(CreateDivider());

            // The checkbox is registered by name, like the groups, so it can be found through the
            // scope attached in BuildLayout.
            var auxPlotCheckBox = new CheckBox { Name = "AuxPlotCheckBox" };
            nameScope.Register("AuxPlotCheckBox", auxPlotCheckBox);
            auxPlotCheckBox.Classes.Add("compact");
            auxPlotCheckBox.Classes.Add("transparent-outline");
            auxPlotCheckBox.HorizontalAlignment = HorizontalAlignment.Center;
            auxPlotCheckBox.MinWidth = 0.0d;
            auxPlotCheckBox.Bind(TemplatedControl.PaddingProperty, DynamicResource("Thickness.Padding.None"));
            ToolTip.SetTip(auxPlotCheckBox, TEMImage.Lang.Resources.LineSelector_AuxPlot);
            // The two-way binding means ticking the box writes ShowAuxPlot on the
            // ProcessingSectionView's DataContext, not on this control's own DataContext.
            auxPlotCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("DataContext.ShowAuxPlot")
            {
                RelativeSource = ProcessingSectionAncestor(),
                Mode = BindingMode.TwoWay,
            });
            actionsGroup.Children.Add(CreateActionColumn(TEMImage.Lang.Resources.LineSelector_AuxPlot, auxPlotCheckBox));

            actionsGroup.Children.Add(CreateDivider());

            var inversionImage = new Image
            {
                Source = LookupStaticResource("inversion_icon") as IImage,
                Stretch = Stretch.Uniform,
            };
            inversionImage.Bind(Layoutable.HeightProperty, DynamicResource("Size.Icon.LargePlus"));
            inversionImage.Bind(Layoutable.WidthProperty, DynamicResource("Size.Icon.LargePlus"));

            var inversionFrame = new Border { Child = inversionImage };
            inversionFrame.Classes.Add("inversion-icon-frame");

            // This button receives both the icon-button class and inversion-icon-button. The
            // inversion style's border and size values apply because that style is added later.
            var runInversionButton = CreateIconButton("RunInversionCommand", TEMImage.Lang.Resources.ContextMenu_RunInversion, inversionFrame);
            runInversionButton.Classes.Add("inversion-icon-button");
            actionsGroup.Children.Add(CreateActionColumn(TEMImage.Lang.Resources.LineSelector_LabelInvertData, runInversionButton));

            return actionsGroup;
        }

        /// <summary>
        /// Puts the label above the action control. The ls-col class centers both and stacks them
        /// with zero spacing.
        /// </summary>
        private static StackPanel CreateActionColumn(string label, Control action)
        {
            var column = new StackPanel();
            column.Classes.Add("ls-col");
            column.Children.Add(CreateLabel(label));
            column.Children.Add(action);
            return column;
        }

        /// <summary>
        /// The command is bound by a path string resolved against the button's inherited
        /// DataContext. A wrong path shows up only as a runtime binding failure, not as a build
        /// error.
        /// </summary>
        private static Button CreateIconButton(string commandPath, string toolTip, Control icon)
        {
            var button = new Button();
            button.Classes.Add("line-selector-icon-button");
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            ToolTip.SetTip(button, toolTip);
            button.Content = icon;
            return button;
        }

        /// <summary>
        /// The divider has no content; its size and colour come entirely from the ls-divider style.
        /// </summary>
        private static Border CreateDivider()
        {
            var divider = new Border();
            divider.Classes.Add("ls-divider");
            return divider;
        }

        /// <summary>
        /// All captions go through this method, so the ls-label style gives them the same font
        /// size, colour, centering and no-wrap rule.
        /// </summary>
        private static TextBlock CreateLabel(string text)
        {
            var label = new TextBlock();
            label.Classes.Add("ls-label");
            label.Text = text;
            return label;
        }

        /// <summary>
        /// Returns a new RelativeSource on each call. It finds the nearest ancestor of type
        /// ProcessingSectionView.
        /// </summary>
        private static RelativeSource ProcessingSectionAncestor() =>
            new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ProcessingSectionView) };

        /// <summary>
        /// Returns a binding that re-resolves the key whenever resources or the theme variant
        /// change. It is used both as a Setter value and with Bind.
        /// </summary>
        private static IBinding DynamicResource(string key) => new DynamicResourceExtension(key);

        /// <summary>
        /// Searches this control's own resources and ancestors first, then falls back to
        /// application resources when not found. If Application.Current is null, the result is
        /// null. The value is read once and never updated.
        /// </summary>
        private object? LookupStaticResource(string key) =>
            this.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);
    }
}
