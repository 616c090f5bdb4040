using Avalonia;
using Avalonia.Controls;

namespace MITEVEX.Core.Views.AttachedProperties;

public static class TabControlAttachedProps
{
    /// <summary>
    /// Whether a tab control shows a header above its selected page. The program's tab controls
    /// (Fluent's template) draw no such header, so false changes nothing; their tab strips stay,
    /// as the pages chosen from them (settings, key file New/Open) need.
    /// </summary>
    public static readonly AttachedProperty<bool> ShowTabControlHeaderProperty =
        AvaloniaProperty.RegisterAttached<TabControl, bool>("ShowTabControlHeader", typeof(TabControlAttachedProps), true);

    public static bool GetShowTabControlHeader(TabControl tabControl) => tabControl.GetValue(ShowTabControlHeaderProperty);

    public static void SetShowTabControlHeader(TabControl tabControl, bool value) => tabControl.SetValue(ShowTabControlHeaderProperty, value);
}
