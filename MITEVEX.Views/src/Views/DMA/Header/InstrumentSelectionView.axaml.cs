/*
 * Builds the instrument picker in code rather than markup. It lays out a left-docked
 * accounts/exchanges column, then a search row, a filter bar, a "similar instruments" list and the
 * full instrument list, all stacked top-down in one DockPanel inside a rounded border. Every
 * element binds by path to the DataContext, so the view model supplies the collections, filter
 * flags, loading state and commands. Templates are registered as resources first and later fetched
 * once with FindStaticResource, so that registration must come before any builder runs. Picking an
 * instrument goes through a pointer-release behavior that runs SelectInstrumentCommand with the
 * clicked list's SelectedItem.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Xaml.Interactions.Custom;
using Avalonia.Xaml.Interactivity;
using LoadingIndicators.Avalonia;
using MITEVEX.Core.Views.Controls;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.ViewModels.DMA.Header;
using MITEVEX.Views.Behaviors;
using DockSide = Avalonia.Controls.Dock;

namespace MITEVEX.Views.Views.DMA.Header;

public partial class InstrumentSelectionView : UserControl
{
	public InstrumentSelectionView()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Child order matters. The accounts panel docks Left first, so it spans the full height beside
	/// everything else. Each Top-docked child then takes the next slice, and the undocked main
	/// list, added last, fills the rest. "!CloseInstruments.Count" turns a count of 0 into true,
	/// which shows "No Matches". The empty state appears only when loading is false and
	/// Instruments.Count is 0. With Count 3 the negation gives false and it stays hidden.
	/// </summary>
	private void InitializeComponent()
	{
		var nameScope = new NameScope();
		NameScope.SetNameScope(this, nameScope);

		MaxWidth = 550;
		MaxHeight = 850;
		OverlayDialogHost.SetUseDefaultChrome(this, false);
		this.BindClass("dialogMode", new Binding("IsDialogMode"), null);

		Resources.Add("FavoritesEmpty", CreateFavoritesEmptyIcon());
		Resources.Add("LbTemplate", CreateInstrumentItemTemplate());
		Resources.Add("lbPearl", new FuncDataTemplate<object>((_, _) => BuildAccountItem()));

		var content = new DockPanel
		{
			VerticalSpacing = 5,
			Margin = new Thickness(10)
		};
		content.Styles.Add(CreateTextBoxStyle());

		content.Children.Add(CreateAccountsPanel());
		content.Children.Add(CreateSearchRow());
		content.Children.Add(CreateFilterPanel());
		content.Children.Add(CreateHorizontalSeparator());
		content.Children.Add(CreateSectionHeader("SIMILAR INSTRUMENTS", new Thickness(5, 0, 0, 0)));

		var closeItemsList = CreateInstrumentList("lbCloseItems", nameScope);
		closeItemsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("CloseInstruments"));
		DockPanel.SetDock(closeItemsList, DockSide.Top);
		content.Children.Add(closeItemsList);

		var noMatches = new TextBlock
		{
			Text = "No Matches",
			Margin = new Thickness(20, 0, 0, 0)
		};
		noMatches.Bind(IsVisibleProperty, new Binding("!CloseInstruments.Count"));
		noMatches.Bind(TextBlock.ForegroundProperty, DynamicResource("swForegroundSecondary2"));
		DockPanel.SetDock(noMatches, DockSide.Top);
		content.Children.Add(noMatches);

		content.Children.Add(CreateHorizontalSeparator());
		content.Children.Add(CreateSectionHeader("ALL INSTRUMENTS", new Thickness(5, 0, 0, 0)));

		var loadingIndicator = new LoadingIndicator
		{
			MinHeight = 0,
			MinWidth = 0,
			Height = 100,
			Width = 100,
			Margin = new Thickness(0, 50, 0, 20),
			HorizontalAlignment = HorizontalAlignment.Center,
			Mode = LoadingIndicatorMode.ThreeDots,
			SpeedRatio = 1.2
		};
		loadingIndicator.Bind(TemplatedControl.ForegroundProperty, DynamicResource("swForegroundSecondary2"));
		loadingIndicator.Bind(LoadingIndicator.IsActiveProperty, new Binding("IsLoadingInstruments"));
		loadingIndicator.Bind(IsVisibleProperty, new Binding("IsLoadingInstruments"));
		DockPanel.SetDock(loadingIndicator, DockSide.Top);
		content.Children.Add(loadingIndicator);

		var loadingText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
		loadingText.Bind(TextBlock.TextProperty, new Binding("FilterExchangeAccount.DisplayName")
		{
			StringFormat = "Loading {0} Instruments...",
			TargetNullValue = null
		});
		loadingText.Bind(IsVisibleProperty, new Binding("IsLoadingInstruments"));
		DockPanel.SetDock(loadingText, DockSide.Top);
		content.Children.Add(loadingText);

		var emptyState = new EmptyState
		{
			Title = "No matches",
			Description = "Try another symbol or name, or clear the search to see all instruments.",
			HorizontalAlignment = HorizontalAlignment.Center
		};
		emptyState.Classes.Add("belowCompactHeader");
		emptyState.SetValue(EmptyState.IconProperty, FindStaticResource("FavoritesEmpty"));
		DockPanel.SetDock(emptyState, DockSide.Top);
		emptyState.Bind(IsVisibleProperty, new MultiBinding
		{
			Converter = BoolConverters.And,
			Bindings =
			{
				new Binding("!IsLoadingInstruments"),
				new Binding("!Instruments.Count")
			}
		});
		content.Children.Add(emptyState);

		var itemsList = CreateInstrumentList("lbItems", nameScope);
		itemsList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedInstrument") { Mode = BindingMode.OneWay });
		itemsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Instruments"));
		itemsList.Bind(IsVisibleProperty, new Binding("!IsLoadingInstruments"));
		content.Children.Add(itemsList);

		var border = new Border
		{
			CornerRadius = new CornerRadius(10),
			BorderThickness = new Thickness(1),
			Child = content
		};
		border.Bind(Border.BorderBrushProperty, DynamicResource("sw_ComboBoxBorderBrush"));
		border.Bind(Border.BackgroundProperty, DynamicResource("sw_ComboBoxDropdownColor"));
		Content = border;

		nameScope.Complete();
	}

	/// <summary>
	/// Binding to this extension resolves the key through the control's resource scope and
	/// re-applies it when the resource changes, for example on a theme switch.
	/// </summary>
	private static DynamicResourceExtension DynamicResource(string key) => new(key);

	/// <summary>
	/// Looks up the key once, first from this control and then from the application, and returns
	/// null if neither has it. Unlike DynamicResource, the result is fixed at build time.
	/// </summary>
	private object? FindStaticResource(string key) =>
		this.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);

	/// <summary>
	/// The base setters give background and border the same widget brush, so the border blends in.
	/// The two nested styles apply the same brush to the template's PART_BorderElement on hover and
	/// focus, so the box keeps that look in those states.
	/// </summary>
	private static Style CreateTextBoxStyle() => new(x => x.OfType<TextBox>())
	{
		Children =
		{
			new Style(x => x.Nesting())
			{
				Setters =
				{
					new Setter(TemplatedControl.BackgroundProperty, DynamicResource("swWidgetBackground")),
					new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("swWidgetBackground")),
					new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1))
				}
			},
			CreateTextBoxBorderStyle(":pointerover"),
			CreateTextBoxBorderStyle(":focus")
		}
	};

	/// <summary>
	/// The pseudoClass argument is a selector class such as ":pointerover", combined with the
	/// parent TextBox selector through Nesting().
	/// </summary>
	private static Style CreateTextBoxBorderStyle(string pseudoClass) =>
		new(x => x.Nesting().Class(pseudoClass).Template().OfType<Border>().Name("PART_BorderElement"))
		{
			Setters =
			{
				new Setter(Border.BackgroundProperty, DynamicResource("swWidgetBackground")),
				new Setter(Border.BorderBrushProperty, DynamicResource("swWidgetBackground")),
				new Setter(Border.BorderThicknessProperty, new Thickness(1))
			}
		};

	/// <summary>
	/// The panel is 120 wide. LastChildFill is false so the "Load Account(s)" button, its last
	/// child, keeps its natural height instead of stretching to the bottom.
	/// </summary>
	private Control CreateAccountsPanel()
	{
		var panel = new DockPanel
		{
			LastChildFill = false,
			Margin = new Thickness(0, 0, 10, 0),
			Width = 120
		};
		DockPanel.SetDock(panel, DockSide.Left);

		// These bindings resolve against each ListBoxItem's own DataContext, which is one account.
		// For example, IsLoading false with LoadingStatus Failed gives NotEqual false, And false,
		// and a disabled item painted in swForegroundDisabled. An item that is still loading is
		// disabled the same way.
		panel.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
		{
			Setters =
			{
				new Setter(TemplatedControl.ForegroundProperty, DynamicResource("swForegroundSecondary2")),
				new Setter(TemplatedControl.BackgroundProperty, DynamicResource("swWidgetBackground")),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(4)),
				new Setter(Layoutable.MarginProperty, new Thickness(2)),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5)),
				new Setter(InputElement.IsEnabledProperty, new MultiBinding
				{
					Converter = BoolConverters.And,
					Bindings =
					{
						new Binding("!IsLoading"),
						new Binding("LoadingStatus")
						{
							Converter = ObjectConverters.NotEqual,
							ConverterParameter = SWExchangeLoadingStatus.Failed
						}
					}
				})
			},
			Children =
			{
				new Style(x => x.Nesting().PropertyEquals(InputElement.IsEnabledProperty, false))
				{
					Setters =
					{
						new Setter(TemplatedControl.ForegroundProperty, DynamicResource("swForegroundDisabled"))
					}
				},
				new Style(x => x.Nesting().Class(":selected").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
				{
					Setters =
					{
						new Setter(ContentPresenter.ForegroundProperty, DynamicResource("swForegroundLink")),
						new Setter(ContentPresenter.BackgroundProperty, FindStaticResource("swRadioButtonFillFadedBrush"))
					}
				}
			}
		});

		// The two headers bind to IsAccountAware and its negation, so exactly one of them shows.
		var accountsHeader = CreateSectionHeader("ACCOUNTS", new Thickness(10, 10, 0, 10));
		accountsHeader.Bind(IsVisibleProperty, new Binding("IsAccountAware"));
		panel.Children.Add(accountsHeader);

		var exchangesHeader = CreateSectionHeader("EXCHANGES", new Thickness(10, 10, 0, 10));
		exchangesHeader.Bind(IsVisibleProperty, new Binding("!IsAccountAware"));
		panel.Children.Add(exchangesHeader);

		var accountsList = new ListBox();
		accountsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("ExchangeAccounts"));
		// The selected account is the same FilterExchangeAccount whose DisplayName feeds the
		// "Loading {0} Instruments..." text.
		accountsList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("FilterExchangeAccount"));
		accountsList.Classes.Add("exchangeAccount");
		// "lbPearl" is available here because InitializeComponent adds it to Resources before
		// calling this builder.
		accountsList.SetValue(ItemsControl.ItemTemplateProperty, FindStaticResource("lbPearl"));
		DockPanel.SetDock(accountsList, DockSide.Top);
		panel.Children.Add(accountsList);

		var loadAccountsButton = new Button
		{
			Content = "Load Account(s)",
			Margin = new Thickness(0, 5, 0, 5),
			HorizontalAlignment = HorizontalAlignment.Stretch
		};
		loadAccountsButton.Bind(Button.CommandProperty, new Binding("LoadAccountCommand"));
		loadAccountsButton.Bind(IsVisibleProperty, new Binding("IsAccountAware"));
		loadAccountsButton.Classes.Add("btnRoundCorners");
		DockPanel.SetDock(loadAccountsButton, DockSide.Top);
		panel.Children.Add(loadAccountsButton);

		return panel;
	}

	/// <summary>
	/// In the "*,Auto" columns the search box takes whatever width the close button leaves.
	/// </summary>
	private Control CreateSearchRow()
	{
		var grid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("*,Auto"),
			Margin = new Thickness(0, 0, 0, 5),
			VerticalAlignment = VerticalAlignment.Center
		};
		DockPanel.SetDock(grid, DockSide.Top);

		var searchBox = new TextBox
		{
			Watermark = "Search for Instruments...",
			HorizontalAlignment = HorizontalAlignment.Stretch,
			CornerRadius = new CornerRadius(5),
			VerticalContentAlignment = VerticalAlignment.Center
		};
		Grid.SetColumn(searchBox, 0);
		searchBox.Classes.Add("searchBox");
		// PropertyChanged pushes every keystroke into SearchText instead of waiting for the box to
		// lose focus.
		searchBox.Bind(TextBox.TextProperty, new Binding("SearchText") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
		Interaction.GetBehaviors(searchBox).Add(new FocusOnAttachedToVisualTreeBehavior());
		grid.Children.Add(searchBox);

		var closeIcon = new PathIcon
		{
			Height = 12,
			Width = 12
		};
		closeIcon.SetValue(PathIcon.DataProperty, FindStaticResource("iconClose"));
		closeIcon.Bind(TemplatedControl.ForegroundProperty, DynamicResource("swForegroundTitle"));

		var closeButton = new Button
		{
			Margin = new Thickness(5, 0, 0, 0),
			VerticalAlignment = VerticalAlignment.Center,
			Content = closeIcon
		};
		Grid.SetColumn(closeButton, 1);
		closeButton.Classes.Add("btnRoundCorners");
		closeButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
		// The close button appears only in dialog mode, the same flag that toggles the
		// "dialogMode" class on the view.
		closeButton.Bind(IsVisibleProperty, new Binding("IsDialogMode"));
		grid.Children.Add(closeButton);

		return grid;
	}

	/// <summary>
	/// Children are added left to right: the instrument-type list, a separator, the favourites
	/// toggle, another separator, then the USDT, USDC and Other toggles.
	/// </summary>
	private Control CreateFilterPanel()
	{
		var panel = new DockPanel { HorizontalSpacing = 5 };
		DockPanel.SetDock(panel, DockSide.Top);

		panel.Styles.Add(new Style(x => x.OfType<RadioButton>())
		{
			Setters =
			{
				new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
				new Setter(TemplatedControl.ForegroundProperty, DynamicResource("swForegroundSecondary2")),
				new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(4))
			},
			Children =
			{
				new Style(x => x.Nesting().Class(":checked").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
				{
					Setters =
					{
						new Setter(ContentPresenter.ForegroundProperty, DynamicResource("swForegroundLink")),
						new Setter(ContentPresenter.BackgroundProperty, FindStaticResource("swRadioButtonFillFadedBrush"))
					}
				}
			}
		});

		// Each CreateCheckedToggleStyle targets one class, so a checked toggle is coloured by its
		// class. "otherCoins" and "favourites" use the same warning brushes.
		panel.Styles.Add(new Style(x => x.OfType<ToggleButton>())
		{
			Setters =
			{
				new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
				new Setter(TemplatedControl.ForegroundProperty, DynamicResource("swForegroundSecondary2")),
				new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(4))
			},
			Children =
			{
				CreateCheckedToggleStyle("usdc", FindStaticResource("swDebugBackgroundBrush"), DynamicResource("swForegroundSecondary2")),
				CreateCheckedToggleStyle("usdt", FindStaticResource("swGoodBackgroundBrush"), FindStaticResource("swStateColorGoodBrush")),
				CreateCheckedToggleStyle("otherCoins", FindStaticResource("swWarningBackgroundBrush"), FindStaticResource("swStateColorWarningBrush")),
				CreateCheckedToggleStyle("favourites", FindStaticResource("swWarningBackgroundBrush"), FindStaticResource("swStateColorWarningBrush"))
			}
		});

		// FilterKind is bound TwoWay, so choosing an entry from Filters writes the filter kind
		// back to the view model.
		var instrumentTypes = new ListBox
		{
			ItemsPanel = new FuncTemplate<Panel?>(() => BuildItemsPanel())
		};
		instrumentTypes.Bind(ItemsControl.ItemsSourceProperty, new Binding("Filters"));
		instrumentTypes.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("FilterKind") { Mode = BindingMode.TwoWay });
		instrumentTypes.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
		{
			Setters =
			{
				new Setter(TemplatedControl.ForegroundProperty, DynamicResource("swForegroundSecondary2")),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(4)),
				new Setter(Layoutable.MarginProperty, new Thickness(2)),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3)),
				new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold)
			}
		});
		panel.Children.Add(instrumentTypes);

		panel.Children.Add(CreateVerticalSeparator());

		var favouritesIcon = new PathIcon
		{
			Height = 12,
			Width = 12
		};
		favouritesIcon.SetValue(PathIcon.DataProperty, FindStaticResource("iconFavoritesOutline"));

		var favouritesContent = new StackPanel
		{
			Spacing = 5,
			Orientation = Orientation.Horizontal
		};
		favouritesContent.Children.Add(favouritesIcon);
		favouritesContent.Children.Add(new TextBlock
		{
			Text = "Favourites",
			VerticalAlignment = VerticalAlignment.Center
		});

		panel.Children.Add(CreateFilterToggle(favouritesContent, "FilterFavourites", "favourites"));
		panel.Children.Add(CreateVerticalSeparator());
		panel.Children.Add(CreateFilterToggle("USDT", "FilterUSDT", "usdt"));
		panel.Children.Add(CreateFilterToggle("USDC", "FilterUSDC", "usdc"));
		panel.Children.Add(CreateFilterToggle("Other", "FilterOtherCoins", "otherCoins"));

		return panel;
	}

	/// <summary>
	/// The selector matches a toggle carrying both the class and :checked, then reaches its
	/// template's PART_ContentPresenter. A brush argument is set directly. A
	/// DynamicResourceExtension argument, such as the usdc foreground, follows resource changes.
	/// </summary>
	private static Style CreateCheckedToggleStyle(string className, object? background, object? foreground) =>
		new(x => x.Nesting().Class(className).Class(":checked").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
		{
			Setters =
			{
				new Setter(ContentPresenter.BackgroundProperty, background),
				new Setter(ContentPresenter.ForegroundProperty, foreground)
			}
		};

	/// <summary>
	/// Content can be plain text or a control, as with the favourites icon-and-label panel. The
	/// class name ties the toggle to its checked style.
	/// </summary>
	private static ToggleButton CreateFilterToggle(object content, string isCheckedPath, string className)
	{
		var toggle = new ToggleButton { Content = content };
		toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(isCheckedPath));
		toggle.Classes.Add(className);
		DockPanel.SetDock(toggle, DockSide.Left);
		return toggle;
	}

	/// <summary>
	/// The header docks Top in whichever DockPanel receives it, the main content or the accounts
	/// column.
	/// </summary>
	private static TextBlock CreateSectionHeader(string text, Thickness margin)
	{
		var header = new TextBlock
		{
			Text = text,
			Margin = margin,
			FontWeight = FontWeight.SemiBold
		};
		header.Bind(TextBlock.ForegroundProperty, DynamicResource("swForegroundSecondary2"));
		DockPanel.SetDock(header, DockSide.Top);
		return header;
	}

	/// <summary>
	/// The separator is 1 pixel high and docked Top, so it spans the panel's width between stacked
	/// sections.
	/// </summary>
	private static Rectangle CreateHorizontalSeparator()
	{
		var separator = new Rectangle
		{
			Height = 1,
			HorizontalAlignment = HorizontalAlignment.Stretch
		};
		separator.Bind(Shape.FillProperty, DynamicResource("swWidgetBackground"));
		DockPanel.SetDock(separator, DockSide.Top);
		return separator;
	}

	/// <summary>
	/// The separator is 1 pixel wide and docked Left, so it divides adjacent groups in the filter
	/// row.
	/// </summary>
	private static Rectangle CreateVerticalSeparator()
	{
		var separator = new Rectangle
		{
			Width = 1,
			VerticalAlignment = VerticalAlignment.Stretch
		};
		separator.Bind(Shape.FillProperty, DynamicResource("swWidgetBackground"));
		DockPanel.SetDock(separator, DockSide.Left);
		return separator;
	}

	/// <summary>
	/// Both instrument lists come from here and share the item template, styles and behaviors.
	/// Registering the name makes the list reachable through the view's NameScope, which
	/// InitializeComponent completes afterwards.
	/// </summary>
	private ListBox CreateInstrumentList(string name, NameScope nameScope)
	{
		var list = new ListBox { Name = name };
		nameScope.Register(name, list);

		list.SetValue(ItemsControl.ItemTemplateProperty, FindStaticResource("LbTemplate"));

		list.Styles.Add(new Style(x => x.OfType<ListBox>().Class("lbInstruments"))
		{
			Setters = { new Setter(Layoutable.MarginProperty, new Thickness(0, 10, 0, 0)) }
		});
		// The 24-pixel height is applied with zero margin and padding, so rows pack tightly.
		list.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
		{
			Setters =
			{
				new Setter(Layoutable.HeightProperty, 24d),
				new Setter(Layoutable.MarginProperty, new Thickness(0)),
				// The item is 24 high: the theme's default padding would leave its text a few pixels.
				new Setter(TemplatedControl.PaddingProperty, new Thickness(0))
			}
		});
		// These selectors reach into the item template's Grid to space its Image and vertically
		// centre its text blocks.
		list.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Descendant().OfType<Grid>().Child().OfType<Image>())
		{
			Setters = { new Setter(Layoutable.MarginProperty, new Thickness(10, 0, 10, 0)) }
		});
		list.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Descendant().OfType<Grid>().Child().OfType<TextBlock>())
		{
			Setters = { new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center) }
		});
		// Each CheckBox inside a row is right-aligned and uses the "ckbStar" theme, looked up once
		// at build time.
		list.Styles.Add(new Style(x => x.OfType<CheckBox>())
		{
			Setters =
			{
				new Setter(Layoutable.MarginProperty, new Thickness(2, 0, 2, 0)),
				new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
				new Setter(ThemeProperty, FindStaticResource("ckbStar"))
			}
		});

		// The command parameter binds to this list's own SelectedItem through Source. The main
		// list's SelectedItem is only OneWay from SelectedInstrument, so a click changes the
		// control's selection without writing back, and this command is what passes the choice on.
		var selectBehavior = new ExecuteCommandOnPointerReleasedBehavior();
		selectBehavior.Bind(ExecuteCommandBehaviorBase.CommandProperty, new Binding("SelectInstrumentCommand"));
		selectBehavior.Bind(ExecuteCommandBehaviorBase.CommandParameterProperty, new Binding("SelectedItem") { Source = list });
		Interaction.GetBehaviors(list).Add(selectBehavior);
		// Added after the select behavior, it resets scrolling whenever ItemsSource is replaced,
		// for example when a new search result collection arrives.
		Interaction.GetBehaviors(list).Add(new ResetScrollOnItemsSourceChangedBehavior());

		return list;
	}
}
