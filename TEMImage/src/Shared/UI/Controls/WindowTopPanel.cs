/*
 * A configurable window header control: styled properties hold the title, subtitle, icon,
 * caption-button flags and layout sizes, and read-only direct properties expose derived boolean
 * state for the control's markup to bind. The static constructor attaches class handlers so that
 * changing certain inputs calls the matching Update method. The instance constructor loads the
 * markup and fills any unset size or spacing from application resources. It then sets up caption
 * hit-testing and calls every Update method once, so the derived state matches the starting
 * values. Detaching from the visual tree drops the subtitle command's CanExecuteChanged
 * subscription.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TEMImage.Shared.UI.Windowing;
namespace TEMImage.Shared.UI.Controls;
public partial class WindowTopPanel : UserControl
{
    /// <summary>
    /// Falls back to the literal default text when neither markup nor code supplies a title.
    /// </summary>
    public static readonly StyledProperty<string> HeaderTitleProperty =
        AvaloniaProperty.Register<WindowTopPanel, string>(nameof(HeaderTitle), "TEMimage");

    public static readonly StyledProperty<object?> HeaderTitleContentProperty =
        AvaloniaProperty.Register<WindowTopPanel, object?>(nameof(HeaderTitleContent));

    public static readonly StyledProperty<string> HeaderSubtitleProperty =
        AvaloniaProperty.Register<WindowTopPanel, string>(nameof(HeaderSubtitle), string.Empty);

    public static readonly StyledProperty<TextWrapping> HeaderSubtitleTextWrappingProperty =
        AvaloniaProperty.Register<WindowTopPanel, TextWrapping>(nameof(HeaderSubtitleTextWrapping), TextWrapping.NoWrap);

    public static readonly StyledProperty<TextTrimming> HeaderSubtitleTextTrimmingProperty =
        AvaloniaProperty.Register<WindowTopPanel, TextTrimming>(nameof(HeaderSubtitleTextTrimming), TextTrimming.CharacterEllipsis);

    public static readonly StyledProperty<ICommand?> HeaderSubtitleCommandProperty =
        AvaloniaProperty.Register<WindowTopPanel, ICommand?>(nameof(HeaderSubtitleCommand));

    public static readonly StyledProperty<object?> HeaderSubtitleCommandParameterProperty =
        AvaloniaProperty.Register<WindowTopPanel, object?>(nameof(HeaderSubtitleCommandParameter));

    public static readonly StyledProperty<bool> IsSubtitleInlineProperty =
        AvaloniaProperty.Register<WindowTopPanel, bool>(nameof(IsSubtitleInline));

    /// <summary>
    /// The default is an avares resource URI string, resolved wherever the markup binds this value.
    /// </summary>
    public static readonly StyledProperty<string> IconSourceProperty =
        AvaloniaProperty.Register<WindowTopPanel, string>(nameof(IconSource), "avares://FluentThemeAvalonia/Assets/temimage.ico");

    /// <summary>
    /// This and the other size, padding and margin properties are registered without a default.
    /// ApplyResourceDefaults fills each one in the constructor unless it already has a value.
    /// </summary>
    public static readonly StyledProperty<double> HeaderIconSizeProperty =
        AvaloniaProperty.Register<WindowTopPanel, double>(nameof(HeaderIconSize));

    public static readonly StyledProperty<double> HeaderLogoSizeProperty =
        AvaloniaProperty.Register<WindowTopPanel, double>(nameof(HeaderLogoSize));

    public static readonly StyledProperty<CornerRadius> HeaderIconCornerRadiusProperty =
        AvaloniaProperty.Register<WindowTopPanel, CornerRadius>(nameof(HeaderIconCornerRadius));

    public static readonly StyledProperty<double> ActionButtonSizeProperty =
        AvaloniaProperty.Register<WindowTopPanel, double>(nameof(ActionButtonSize));

    /// <summary>
    /// Only the icon and close button are shown by default; the minimize and maximize buttons start
    /// hidden because a bool registered without a default is false.
    /// </summary>
    public static readonly StyledProperty<bool> ShowIconProperty =
        AvaloniaProperty.Register<WindowTopPanel, bool>(nameof(ShowIcon), true);

    public static readonly StyledProperty<bool> ShowCloseButtonProperty =
        AvaloniaProperty.Register<WindowTopPanel, bool>(nameof(ShowCloseButton), true);

    public static readonly StyledProperty<bool> ShowMinimizeButtonProperty =
        AvaloniaProperty.Register<WindowTopPanel, bool>(nameof(ShowMinimizeButton));

    public static readonly StyledProperty<bool> ShowMaximizeButtonProperty =
        AvaloniaProperty.Register<WindowTopPanel, bool>(nameof(ShowMaximizeButton));

    public static readonly StyledProperty<object?> RightActionsContentProperty =
        AvaloniaProperty.Register<WindowTopPanel, object?>(nameof(RightActionsContent));

    public static readonly StyledProperty<object?> HeaderLeadingContentProperty =
        AvaloniaProperty.Register<WindowTopPanel, object?>(nameof(HeaderLeadingContent));

    public static readonly StyledProperty<ICommand?> CloseCommandProperty =
        AvaloniaProperty.Register<WindowTopPanel, ICommand?>(nameof(CloseCommand));

    public static readonly StyledProperty<object?> CloseCommandParameterProperty =
        AvaloniaProperty.Register<WindowTopPanel, object?>(nameof(CloseCommandParameter));

    public static readonly StyledProperty<IBrush?> HeaderBackgroundProperty =
        AvaloniaProperty.Register<WindowTopPanel, IBrush?>(nameof(HeaderBackground));

    public static readonly StyledProperty<double> HeaderHeightProperty =
        AvaloniaProperty.Register<WindowTopPanel, double>(nameof(HeaderHeight));

    public static readonly StyledProperty<Thickness> HeaderPaddingProperty =
        AvaloniaProperty.Register<WindowTopPanel, Thickness>(nameof(HeaderPadding));

    public static readonly StyledProperty<Thickness> PanelMarginProperty =
        AvaloniaProperty.Register<WindowTopPanel, Thickness>(nameof(PanelMargin));

    public static readonly StyledProperty<Thickness> HeaderDragRegionMarginProperty =
        AvaloniaProperty.Register<WindowTopPanel, Thickness>(nameof(HeaderDragRegionMargin));

    /// <summary>
    /// Window dragging from the header is on unless a user of the control turns it off.
    /// </summary>
    public static readonly StyledProperty<bool> IsWindowDragEnabledProperty =
        AvaloniaProperty.Register<WindowTopPanel, bool>(nameof(IsWindowDragEnabled), true);

    public static readonly StyledProperty<bool> UseMacCaptionButtonsProperty =
        AvaloniaProperty.Register<WindowTopPanel, bool>(nameof(UseMacCaptionButtons));

    /// <summary>
    /// These direct properties register only a getter, so markup can read and bind them but cannot
    /// set them.
    /// </summary>
    public static readonly DirectProperty<WindowTopPanel, bool> HasSubtitleProperty =
        AvaloniaProperty.RegisterDirect<WindowTopPanel, bool>(
            nameof(HasSubtitle),
            static o => o.HasSubtitle);

    public static readonly DirectProperty<WindowTopPanel, bool> HasHeaderTitleContentProperty =
        AvaloniaProperty.RegisterDirect<WindowTopPanel, bool>(
            nameof(HasHeaderTitleContent),
            static o => o.HasHeaderTitleContent);

    public static readonly DirectProperty<WindowTopPanel, bool> ShowInlineSubtitleProperty =
        AvaloniaProperty.RegisterDirect<WindowTopPanel, bool>(
            nameof(ShowInlineSubtitle),
            static o => o.ShowInlineSubtitle);

    public static readonly DirectProperty<WindowTopPanel, bool> ShowStackedSubtitleProperty =
        AvaloniaProperty.RegisterDirect<WindowTopPanel, bool>(
            nameof(ShowStackedSubtitle),
            static o => o.ShowStackedSubtitle);

    public static readonly DirectProperty<WindowTopPanel, bool> IsHeaderSubtitleActionEnabledProperty =
        AvaloniaProperty.RegisterDirect<WindowTopPanel, bool>(
            nameof(IsHeaderSubtitleActionEnabled),
            static o => o.IsHeaderSubtitleActionEnabled);

    public static readonly DirectProperty<WindowTopPanel, bool> HasRightActionsContentProperty =
        AvaloniaProperty.RegisterDirect<WindowTopPanel, bool>(
            nameof(HasRightActionsContent),
            static o => o.HasRightActionsContent);

    public static readonly DirectProperty<WindowTopPanel, bool> HasHeaderLeadingContentProperty =
        AvaloniaProperty.RegisterDirect<WindowTopPanel, bool>(
            nameof(HasHeaderLeadingContent),
            static o => o.HasHeaderLeadingContent);

    /// <summary>
    /// Backing state behind the read-only direct properties. Each starts false until the
    /// constructor runs the Update methods.
    /// </summary>
    private bool _hasSubtitle;
    private bool _hasHeaderTitleContent;
    private bool _showInlineSubtitle;
    private bool _showStackedSubtitle;
    private bool _isHeaderSubtitleActionEnabled;
    private bool _hasRightActionsContent;
    private bool _hasHeaderLeadingContent;

    /// <summary>
    /// Remembers the exact command instance whose CanExecuteChanged this control handles, so the
    /// handler can be removed from that same instance later. A command's event keeps a reference to
    /// the handler, and through it to this control.
    /// </summary>
    private ICommand? _subscribedHeaderSubtitleCommand;

    public string HeaderTitle
    {
        get => GetValue(HeaderTitleProperty);
        set => SetValue(HeaderTitleProperty, value);
    }

    public object? HeaderTitleContent
    {
        get => GetValue(HeaderTitleContentProperty);
        set => SetValue(HeaderTitleContentProperty, value);
    }

    public string HeaderSubtitle
    {
        get => GetValue(HeaderSubtitleProperty);
        set => SetValue(HeaderSubtitleProperty, value);
    }

    public TextWrapping HeaderSubtitleTextWrapping
    {
        get => GetValue(HeaderSubtitleTextWrappingProperty);
        set => SetValue(HeaderSubtitleTextWrappingProperty, value);
    }

    public TextTrimming HeaderSubtitleTextTrimming
    {
        get => GetValue(HeaderSubtitleTextTrimmingProperty);
        set => SetValue(HeaderSubtitleTextTrimmingProperty, value);
    }

    public ICommand? HeaderSubtitleCommand
    {
        get => GetValue(HeaderSubtitleCommandProperty);
        set => SetValue(HeaderSubtitleCommandProperty, value);
    }

    public object? HeaderSubtitleCommandParameter
    {
        get => GetValue(HeaderSubtitleCommandParameterProperty);
        set => SetValue(HeaderSubtitleCommandParameterProperty, value);
    }

    public bool IsSubtitleInline
    {
        get => GetValue(IsSubtitleInlineProperty);
        set => SetValue(IsSubtitleInlineProperty, value);
    }

    public string IconSource
    {
        get => GetValue(IconSourceProperty);
        set => SetValue(IconSourceProperty, value);
    }

    public double HeaderIconSize
    {
        get => GetValue(HeaderIconSizeProperty);
        set => SetValue(HeaderIconSizeProperty, value);
    }

    public double HeaderLogoSize
    {
        get => GetValue(HeaderLogoSizeProperty);
        set => SetValue(HeaderLogoSizeProperty, value);
    }

    public CornerRadius HeaderIconCornerRadius
    {
        get => GetValue(HeaderIconCornerRadiusProperty);
        set => SetValue(HeaderIconCornerRadiusProperty, value);
    }

    public double ActionButtonSize
    {
        get => GetValue(ActionButtonSizeProperty);
        set => SetValue(ActionButtonSizeProperty, value);
    }

    public bool ShowIcon
    {
        get => GetValue(ShowIconProperty);
        set => SetValue(ShowIconProperty, value);
    }

    public bool ShowCloseButton
    {
        get => GetValue(ShowCloseButtonProperty);
        set => SetValue(ShowCloseButtonProperty, value);
    }

    public bool ShowMinimizeButton
    {
        get => GetValue(ShowMinimizeButtonProperty);
        set => SetValue(ShowMinimizeButtonProperty, value);
    }

    public bool ShowMaximizeButton
    {
        get => GetValue(ShowMaximizeButtonProperty);
        set => SetValue(ShowMaximizeButtonProperty, value);
    }

    /// <summary>
    /// Class handlers are registered once for the type and run for every instance when the named
    /// property changes.
    /// </summary>
    static WindowTopPanel()
    {
        // The subtitle text and the inline flag both feed UpdateSubtitleState, because whether the
        // inline or stacked subtitle shows depends on both.
        HeaderSubtitleProperty.Changed.AddClassHandler<WindowTopPanel>(static (x, _) => x.UpdateSubtitleState());
        // The parameter change is routed the same way as the command change, since
        // ICommand.CanExecute receives the parameter and its answer can change with it.
        HeaderSubtitleCommandProperty.Changed.AddClassHandler<WindowTopPanel>(static (x, _) => x.UpdateHeaderSubtitleActionState());
        HeaderSubtitleCommandParameterProperty.Changed.AddClassHandler<WindowTopPanel>(static (x, _) => x.UpdateHeaderSubtitleActionState());
        HeaderTitleContentProperty.Changed.AddClassHandler<WindowTopPanel>(static (x, _) => x.UpdateHasHeaderTitleContent());
        IsSubtitleInlineProperty.Changed.AddClassHandler<WindowTopPanel>(static (x, _) => x.UpdateSubtitleState());
        RightActionsContentProperty.Changed.AddClassHandler<WindowTopPanel>(static (x, _) => x.UpdateHasRightActionsContent());
        HeaderLeadingContentProperty.Changed.AddClassHandler<WindowTopPanel>(static (x, _) => x.UpdateHasHeaderLeadingContent());
        // Toggling the macOS-style caption buttons refreshes their style classes right away
        // instead of waiting for a layout pass.
        UseMacCaptionButtonsProperty.Changed.AddClassHandler<WindowTopPanel>(static (x, _) => x.UpdateMacCaptionButtonClasses());
    }

    /// <summary>
    /// Order matters: InitializeComponent must run first because it creates the named parts
    /// (HeaderDragRegion and the caption buttons) that the next calls use.
    /// </summary>
    public WindowTopPanel()
    {
        InitializeComponent();
        // Runs after InitializeComponent, so any value the control's own markup assigned counts as
        // set and is kept.
        ApplyResourceDefaults();
        // Hands the drag region and the three caption buttons to the shared window chrome helper,
        // which configures how pointer hits in those areas are treated.
        WindowChrome.ConfigureCaptionHitTest(HeaderDragRegion, MinimizeButton, MaximizeButton, CloseButton);
        // The default brush is only resolved when no background has been assigned. An explicit
        // brush is left as it is.
        HeaderBackground ??= ResolveDefaultHeaderBackground();
        // The class handlers fire only when a value changes, and properties still at their
        // defaults raise no change. Without these calls, the derived flags and button classes
        // would stay at their initial false state until some input changed.
        UpdateMacCaptionButtonClasses();
        UpdateSubtitleState();
        UpdateHeaderSubtitleActionState();
        UpdateHasHeaderTitleContent();
        UpdateHasRightActionsContent();
        UpdateHasHeaderLeadingContent();
    }

    /// <summary>
    /// Removes the handler so a command that outlives this control no longer holds it alive.
    /// Clearing the field records that no subscription remains.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        if (_subscribedHeaderSubtitleCommand is not null)
        {
            _subscribedHeaderSubtitleCommand.CanExecuteChanged -= OnHeaderSubtitleCommandCanExecuteChanged;
            _subscribedHeaderSubtitleCommand = null;
        }

        // The base implementation runs after the local cleanup.
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// Every block checks IsSet first, so a value already given locally wins over the resource
    /// default. SetCurrentValue fills the value in, and a later assignment by a user of the control
    /// replaces it. A missing resource key or an absent Application.Current ends in an exception
    /// from the helper lookups rather than a zero value.
    /// </summary>
    private void ApplyResourceDefaults()
    {
        if (!IsSet(HeaderHeightProperty))
        {
            // The header height is the sum of three resources. If those resolved to 32, 24 and 20,
            // the height would be 76.
            SetCurrentValue(HeaderHeightProperty,
                GetDoubleResource("Size.Control.Medium") +
                GetDoubleResource("Space.XXLargePlus") +
                GetDoubleResource("Space.XLargePlus"));
        }

        if (!IsSet(HeaderIconSizeProperty))
        {
            // The icon size reuses the medium control size, the same resource that contributes to
            // the header height above.
            SetCurrentValue(HeaderIconSizeProperty, GetDoubleResource("Size.Control.Medium"));
        }

        if (!IsSet(HeaderLogoSizeProperty))
        {
            SetCurrentValue(HeaderLogoSizeProperty, GetDoubleResource("Size.Glyph.Large"));
        }

        if (!IsSet(HeaderIconCornerRadiusProperty))
        {
            SetCurrentValue(HeaderIconCornerRadiusProperty, GetCornerRadiusResource("CornerRadius.Large"));
        }

        if (!IsSet(ActionButtonSizeProperty))
        {
            SetCurrentValue(ActionButtonSizeProperty, GetDoubleResource("Size.Control.Small"));
        }

        if (!IsSet(HeaderPaddingProperty))
        {
            // The left inset comes from a glyph-size resource while top, right and bottom share
            // one spacing resource. The left padding can therefore differ from the other three
            // sides.
            SetCurrentValue(HeaderPaddingProperty, CreateThicknessFromResources(
                "Size.Glyph.Large",
                "Space.LargePlus",
                "Space.LargePlus",
                "Space.LargePlus"));
        }

        if (!IsSet(PanelMarginProperty))
        {
            // Unlike the padding, the margins come straight from prebuilt Thickness resources
            // rather than being assembled from single numbers.
            SetCurrentValue(PanelMarginProperty, GetThicknessResource("Thickness.Margin.BottomXXLargePlus"));
        }

        if (!IsSet(HeaderDragRegionMarginProperty))
        {
            SetCurrentValue(HeaderDragRegionMarginProperty, GetThicknessResource("Thickness.Margin.None"));
        }
    }

    /// <summary>
    /// The arguments are passed to the Thickness constructor in left, top, right, bottom order, so
    /// callers must list the keys in that order.
    /// </summary>
    private static Thickness CreateThicknessFromResources(
        string leftResourceKey,
        string topResourceKey,
        string rightResourceKey,
        string bottomResourceKey)
    {
        return new Thickness(
            GetDoubleResource(leftResourceKey),
            GetDoubleResource(topResourceKey),
            GetDoubleResource(rightResourceKey),
            GetDoubleResource(bottomResourceKey));
    }

    /// <summary>
    /// The lookup goes through the application's resources, not this control's tree, so resources
    /// defined on a window or parent are not consulted. The result is unboxed directly, so the
    /// resource must be stored as a double. An integer resource throws InvalidCastException, and a
    /// missing key throws NullReferenceException.
    /// </summary>
    private static double GetDoubleResource(string resourceKey)
    {
        return (double)global::Avalonia.Application.Current!.FindResource(resourceKey)!;
    }

    private static Thickness GetThicknessResource(string resourceKey)
    {
        // The same application-level lookup as above. The resource must be a boxed Thickness, or
        // the cast throws.
        return (Thickness)global::Avalonia.Application.Current!.FindResource(resourceKey)!;
    }

    private static CornerRadius GetCornerRadiusResource(string resourceKey)
    {
        // Same pattern again. The stored value must be a CornerRadius.
        return (CornerRadius)global::Avalonia.Application.Current!.FindResource(resourceKey)!;
    }
}
