using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;

namespace MITEVEX.Core.Views.AttachedProperties;

public static class TabControlAttachedProps
{
    /// <summary>
    /// False hides the tab strip of a tab control, leaving only the selected page; the page is
    /// then chosen by SelectedIndex.
    /// </summary>
    public static readonly AttachedProperty<bool> ShowTabControlHeaderProperty =
        AvaloniaProperty.RegisterAttached<TabControl, bool>("ShowTabControlHeader", typeof(TabControlAttachedProps), true);

    static TabControlAttachedProps()
    {
        ShowTabControlHeaderProperty.Changed.AddClassHandler<TabControl>((tabControl, _) =>
        {
            tabControl.TemplateApplied -= OnTemplateApplied;
            tabControl.TemplateApplied += OnTemplateApplied;
            Apply(tabControl, null);
        });
    }

    public static bool GetShowTabControlHeader(TabControl tabControl) => tabControl.GetValue(ShowTabControlHeaderProperty);

    public static void SetShowTabControlHeader(TabControl tabControl, bool value) => tabControl.SetValue(ShowTabControlHeaderProperty, value);

    private static void OnTemplateApplied(object? sender, TemplateAppliedEventArgs e) => Apply((TabControl)sender!, e.NameScope);

    private static void Apply(TabControl tabControl, INameScope? scope)
    {
        var strip = scope?.Find<ItemsPresenter>("PART_ItemsPresenter") ?? tabControl.Presenter;
        if (strip is not null)
        {
            strip.IsVisible = GetShowTabControlHeader(tabControl);
        }
    }
}
