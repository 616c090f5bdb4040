/*
 * Code-behind for a custom window title bar that draws its own caption buttons and handles window
 * dragging itself. Styled properties are read and written through GetValue/SetValue. Derived flags
 * such as HasSubtitle are cached in private fields and recomputed by the Update methods, which
 * raise a change notification only when a value actually flips. Pointer presses on the header
 * start a window move and double taps toggle maximize. The caption buttons call WindowChrome on
 * the host window, and a CloseCommand can take over the close button. Presses that land on
 * buttons, menus or an enabled subtitle action are left to those controls.
 */
using System;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using TEMImage.Shared.UI.Windowing;

namespace TEMImage.Shared.UI.Controls
{
	public partial class WindowTopPanel : UserControl {
		public object? RightActionsContent
		{
			get => GetValue(RightActionsContentProperty);
			set => SetValue(RightActionsContentProperty, value);
		}

		public object? HeaderLeadingContent
		{
			get => GetValue(HeaderLeadingContentProperty);
			set => SetValue(HeaderLeadingContentProperty, value);
		}

		public ICommand? CloseCommand
		{
			get => GetValue(CloseCommandProperty);
			set => SetValue(CloseCommandProperty, value);
		}

		public object? CloseCommandParameter
		{
			get => GetValue(CloseCommandParameterProperty);
			set => SetValue(CloseCommandParameterProperty, value);
		}

		public IBrush? HeaderBackground
		{
			get => GetValue(HeaderBackgroundProperty);
			set => SetValue(HeaderBackgroundProperty, value);
		}

		public double HeaderHeight
		{
			get => GetValue(HeaderHeightProperty);
			set => SetValue(HeaderHeightProperty, value);
		}

		public Thickness HeaderPadding
		{
			get => GetValue(HeaderPaddingProperty);
			set => SetValue(HeaderPaddingProperty, value);
		}

		public Thickness PanelMargin
		{
			get => GetValue(PanelMarginProperty);
			set => SetValue(PanelMarginProperty, value);
		}

		public Thickness HeaderDragRegionMargin
		{
			get => GetValue(HeaderDragRegionMarginProperty);
			set => SetValue(HeaderDragRegionMarginProperty, value);
		}

		public bool IsWindowDragEnabled
		{
			get => GetValue(IsWindowDragEnabledProperty);
			set => SetValue(IsWindowDragEnabledProperty, value);
		}

		public bool UseMacCaptionButtons
		{
			get => GetValue(UseMacCaptionButtonsProperty);
			set => SetValue(UseMacCaptionButtonsProperty, value);
		}

		/// <summary>
		/// These read-only flags return cached fields that only the Update methods change, so
		/// bindings see an update only through their RaisePropertyChanged calls.
		/// </summary>
		public bool HasSubtitle => _hasSubtitle;

		public bool HasHeaderTitleContent => _hasHeaderTitleContent;

		public bool ShowInlineSubtitle => _showInlineSubtitle;

		public bool ShowStackedSubtitle => _showStackedSubtitle;

		public bool IsHeaderSubtitleActionEnabled => _isHeaderSubtitleActionEnabled;

		public bool HasRightActionsContent => _hasRightActionsContent;

		public bool HasHeaderLeadingContent => _hasHeaderLeadingContent;

		/// <summary>
		/// The gradient runs left to right, from the start color at offset 0 to the end color at
		/// offset 1. If either resource is missing it returns null rather than building a one-color
		/// gradient.
		/// </summary>
		private static IBrush? ResolveDefaultHeaderBackground()
		{
			var topColor = ResolveColorResource("Color.RedOrange.Start");
			var bottomColor = ResolveColorResource("Color.RedOrange.End");
			if (topColor == null || bottomColor == null)
				return null;

			return new LinearGradientBrush
			{
				StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
				EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
				GradientStops =
				{
					new GradientStop(topColor.Value, 0),
					new GradientStop(bottomColor.Value, 1)
				}
			};
		}

		/// <summary>
		/// The lookup uses the application's current theme variant. It accepts a Color or the color
		/// of a solid brush. It returns null when there is no application, the key is absent, or
		/// the resource is of any other type.
		/// </summary>
		private static Color? ResolveColorResource(string key)
		{
			var app = Application.Current;
			if (app == null ||
				!app.TryFindResource(key, app.ActualThemeVariant, out var resource))
			{
				return null;
			}

			return resource switch
			{
				Color color => color,
				ISolidColorBrush brush => brush.Color,
				_ => null
			};
		}

		/// <summary>
		/// The caption buttons are reordered after their classes change, so the order always
		/// matches the current mode.
		/// </summary>
		private void UpdateMacCaptionButtonClasses() {
			SetClass(this.MinimizeButton, "mac-caption-button", UseMacCaptionButtons);
			SetClass(this.MaximizeButton, "mac-caption-button", UseMacCaptionButtons);
			SetClass(this.CloseButton, "mac-caption-button", UseMacCaptionButtons);
			SetClass(this.MinimizeButton, "mac-caption-minimize", UseMacCaptionButtons);
			SetClass(this.MaximizeButton, "mac-caption-maximize", UseMacCaptionButtons);
			SetClass(this.CloseButton, "mac-caption-close", UseMacCaptionButtons);
			this.ArrangeCaptionButtons();
		}

		/// <summary>
		/// All three buttons are removed first, so re-adding them gives a fixed order whatever the
		/// panel held before. Mac mode yields Maximize, Minimize, Close; otherwise the order is
		/// Minimize, Maximize, Close.
		/// </summary>
		private void ArrangeCaptionButtons() {
			this.ActionButtonsPanel.Children.Remove(this.MinimizeButton);
			this.ActionButtonsPanel.Children.Remove(this.MaximizeButton);
			this.ActionButtonsPanel.Children.Remove(this.CloseButton);

			if (this.UseMacCaptionButtons) {
				this.ActionButtonsPanel.Children.Add(this.MaximizeButton);
				this.ActionButtonsPanel.Children.Add(this.MinimizeButton);
				this.ActionButtonsPanel.Children.Add(this.CloseButton);
				return;
			}

			this.ActionButtonsPanel.Children.Add(this.MinimizeButton);
			this.ActionButtonsPanel.Children.Add(this.MaximizeButton);
			this.ActionButtonsPanel.Children.Add(this.CloseButton);
		}

		private static void SetClass(Control control, string className, bool enabled) {
			// The Contains check keeps repeated calls from adding the class twice.
			if (enabled) {
				if (!control.Classes.Contains(className))
					control.Classes.Add(className);
				return;
			}

			control.Classes.Remove(className);
		}

		/// <summary>
		/// HasSubtitle must be refreshed first, because both the inline and stacked flags read it.
		/// </summary>
		private void UpdateSubtitleState() {
			UpdateHasSubtitle();
			UpdateShowInlineSubtitle();
			UpdateShowStackedSubtitle();
		}

		private void UpdateHasHeaderTitleContent() {
			var value = HeaderTitleContent != null;
			if (value == _hasHeaderTitleContent) return;

			var oldValue = _hasHeaderTitleContent;
			_hasHeaderTitleContent = value;
			RaisePropertyChanged(HasHeaderTitleContentProperty, oldValue, _hasHeaderTitleContent);
		}

		private void UpdateHasSubtitle() 
		{
			// A subtitle made only of whitespace, such as "  ", counts as absent.
			bool value = !string.IsNullOrWhiteSpace(HeaderSubtitle);
			if (value == _hasSubtitle) return;

			var oldValue = _hasSubtitle;
			_hasSubtitle = value;
			RaisePropertyChanged(HasSubtitleProperty, oldValue, _hasSubtitle);
		}

		private void UpdateShowInlineSubtitle()
		{
			// When a subtitle exists, exactly one of the inline and stacked flags is true, chosen
			// by IsSubtitleInline. Without a subtitle, both are false.
			var value = HasSubtitle && IsSubtitleInline;
			if (value == _showInlineSubtitle) return;

			var oldValue = _showInlineSubtitle;
			_showInlineSubtitle = value;
			RaisePropertyChanged(ShowInlineSubtitleProperty, oldValue, _showInlineSubtitle);
		}

		private void UpdateShowStackedSubtitle()
		{
			var value = HasSubtitle && !IsSubtitleInline;
			if (value == _showStackedSubtitle) return;

			var oldValue = _showStackedSubtitle;
			_showStackedSubtitle = value;
			RaisePropertyChanged(ShowStackedSubtitleProperty, oldValue, _showStackedSubtitle);
		}

		private void UpdateHeaderSubtitleActionState()
		{
			// The subscription is updated before the enabled state is computed, so later
			// CanExecuteChanged events come from the current command.
			SubscribeToHeaderSubtitleCommand();
			UpdateIsHeaderSubtitleActionEnabled();
		}

		private void SubscribeToHeaderSubtitleCommand()
		{
			var command = HeaderSubtitleCommand;
			// The same instance is kept as is, which avoids attaching the handler a second time.
			if (ReferenceEquals(_subscribedHeaderSubtitleCommand, command))
				return;

			// Detaching from the replaced command stops its CanExecuteChanged events from updating
			// this control.
			if (_subscribedHeaderSubtitleCommand != null)
				_subscribedHeaderSubtitleCommand.CanExecuteChanged -= OnHeaderSubtitleCommandCanExecuteChanged;

			_subscribedHeaderSubtitleCommand = command;

			if (_subscribedHeaderSubtitleCommand != null)
				_subscribedHeaderSubtitleCommand.CanExecuteChanged += OnHeaderSubtitleCommandCanExecuteChanged;
		}

		private void OnHeaderSubtitleCommandCanExecuteChanged(object? sender, EventArgs e)
		{
			UpdateIsHeaderSubtitleActionEnabled();
		}

		private void UpdateIsHeaderSubtitleActionEnabled()
		{
			// A null command gives false, so the subtitle action is disabled when no command is
			// set.
			var value = HeaderSubtitleCommand?.CanExecute(HeaderSubtitleCommandParameter) ?? false;
			if (value == _isHeaderSubtitleActionEnabled) return;

			var oldValue = _isHeaderSubtitleActionEnabled;
			_isHeaderSubtitleActionEnabled = value;
			RaisePropertyChanged(IsHeaderSubtitleActionEnabledProperty, oldValue, _isHeaderSubtitleActionEnabled);
		}

		private void UpdateHasRightActionsContent()
		{
			var value = RightActionsContent != null;
			if (value == _hasRightActionsContent) return;

			var oldValue = _hasRightActionsContent;
			_hasRightActionsContent = value;
			RaisePropertyChanged(HasRightActionsContentProperty, oldValue, _hasRightActionsContent);
		}

		private void UpdateHasHeaderLeadingContent()
		{
			var value = HeaderLeadingContent != null;
			if (value == _hasHeaderLeadingContent) return;

			var oldValue = _hasHeaderLeadingContent;
			_hasHeaderLeadingContent = value;
			RaisePropertyChanged(HasHeaderLeadingContentProperty, oldValue, _hasHeaderLeadingContent);
		}

		private Window? GetHostWindow() => TopLevel.GetTopLevel(this) as Window;

		/// <summary>
		/// A drag starts only when dragging is enabled, the left button is down, the press is not
		/// on an interactive element, and a host Window exists.
		/// </summary>
		private void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
		{
			if (!IsWindowDragEnabled)
				return;

			if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
				return;

			if (IsInteractiveSource(e.Source))
				return;

			var hostWindow = GetHostWindow();
			if (hostWindow == null)
				return;

			hostWindow.BeginMoveDrag(e);
			// Marking the event handled stops it from being routed further once the window has
			// taken over the move.
			e.Handled = true;
		}

		private void OnHeaderDoubleTapped(object? sender, RoutedEventArgs e)
		{
			// A double tap does nothing while the maximize button is hidden. When it does act, it
			// always toggles maximize, even in mac mode, where the button toggles full screen
			// instead.
			if (!ShowMaximizeButton)
				return;

			if (IsInteractiveSource(e.Source))
				return;

			var hostWindow = GetHostWindow();
			if (hostWindow == null)
				return;

			WindowChrome.ToggleMaximize(hostWindow);
			e.Handled = true;
		}

		private void OnHeaderSubtitleTapped(object? sender, RoutedEventArgs e)
		{
			// If the command is missing or cannot execute, the tap stays unhandled and keeps
			// routing.
			if (HeaderSubtitleCommand is not { } command || !command.CanExecute(HeaderSubtitleCommandParameter))
				return;

			command.Execute(HeaderSubtitleCommandParameter);
			e.Handled = true;
		}

		private void OnMinimizeButtonClick(object? sender, RoutedEventArgs e)
		{
			var hostWindow = GetHostWindow();
			if (hostWindow == null)
				return;

			WindowChrome.Minimize(hostWindow);
			e.Handled = true;
		}

		private void OnMaximizeButtonClick(object? sender, RoutedEventArgs e)
		{
			var hostWindow = GetHostWindow();
			if (hostWindow == null)
				return;

			// Full screen is used only when running on macOS with mac caption buttons. Every other
			// case toggles maximize.
			if (OperatingSystem.IsMacOS() && UseMacCaptionButtons)
				WindowChrome.ToggleFullScreen(hostWindow);
			else
				WindowChrome.ToggleMaximize(hostWindow);
			e.Handled = true;
		}

		private void OnCloseButtonClick(object? sender, RoutedEventArgs e)
		{
			// A set CloseCommand fully replaces closing the window. If CanExecute is false,
			// nothing happens at all.
			if (CloseCommand is { } command)
			{
				if (command.CanExecute(CloseCommandParameter))
					command.Execute(CloseCommandParameter);

				return;
			}


			var hostWindow = GetHostWindow();
			if (hostWindow == null)
				return;

			WindowChrome.Close(hostWindow);
			e.Handled = true;
		}

		/// <summary>
		/// The walk starts at the source itself and climbs its visual ancestors. Any Button, Menu
		/// or MenuItem in that chain makes the source interactive. The two subtitle action elements
		/// count only while the action is enabled, so a disabled subtitle still lets the header
		/// drag and double-tap. A source that is not a Visual returns false.
		/// </summary>
		private bool IsInteractiveSource(object? source)
		{
			return source is Visual visual &&
			       visual.GetSelfAndVisualAncestors().OfType<Control>().Any(control =>
				       control is Button ||
				       control is Menu ||
				       control is MenuItem ||
				       (IsHeaderSubtitleActionEnabled &&
				        (ReferenceEquals(control, InlineSubtitleAction) ||
				         ReferenceEquals(control, StackedSubtitleAction))));
        }
	}
}
