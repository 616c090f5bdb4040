/*
 * Header-and-content control whose mode, active flag, expanded flag and header tooltip are styled
 * properties for styles and the template. Once its template is applied, it listens for pointer
 * presses on the template part named TopBorder. In Collapsible mode each press flips IsExpanded,
 * and in other modes a press changes nothing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace TEMImage.Shared.UI.GroupBox; 

public class GroupBox : HeaderedContentControl {
    
    public static readonly StyledProperty<GroupBoxMode> ModeProperty =
        AvaloniaProperty.Register<GroupBox, GroupBoxMode>(nameof(Mode), GroupBoxMode.Normal);
    
    public static readonly StyledProperty<bool> IsActiveProperty =
        AvaloniaProperty.Register<GroupBox, bool>(nameof(IsActive), defaultValue: true);
    
    public static readonly StyledProperty<bool> IsExpandedProperty =
        AvaloniaProperty.Register<GroupBox, bool>(nameof(IsExpanded), defaultValue: true);
    
    public static readonly StyledProperty<string> HeaderToolTipProperty =
        AvaloniaProperty.Register<GroupBox, string>(nameof(HeaderToolTip), defaultValue: "");
    
    public bool IsActive
    {
        get => GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }
    
    public GroupBoxMode Mode
    {
        get => GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    public bool IsExpanded
    {
        get => GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    public string HeaderToolTip {
        get => GetValue(HeaderToolTipProperty);
        set => SetValue(HeaderToolTipProperty, value);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e) {
        base.OnApplyTemplate(e);

        // If the template has no TopBorder part, no handler is attached and clicks never toggle
        // the box.
        Border? border = e.NameScope.Find<Border>("TopBorder");
        if(border != null) {
            border.PointerPressed += OnTopBorderClick;
        }
    }

    private void OnTopBorderClick(object? sender, PointerPressedEventArgs e) {
        // Mode is read at press time, so changing it later takes effect without reattaching the
        // handler.
        if (this.Mode == GroupBoxMode.Collapsible) {
            this.IsExpanded = !this.IsExpanded;    
        }
    }
}
