using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Media;

namespace MITEVEX.Core.Views.Controls;

/// <summary>
/// A raised panel: a header above the content, on a rounded background with a shadow.
/// </summary>
public class SwPanel : HeaderedContentControl
{
    public static readonly StyledProperty<BoxShadows> BoxShadowProperty =
        Border.BoxShadowProperty.AddOwner<SwPanel>();

    static SwPanel()
    {
        CornerRadiusProperty.OverrideDefaultValue<SwPanel>(new CornerRadius(10));
        PaddingProperty.OverrideDefaultValue<SwPanel>(new Thickness(8));
        TemplateProperty.OverrideDefaultValue<SwPanel>(new FuncControlTemplate<SwPanel>((panel, scope) =>
        {
            var header = new ContentPresenter { Name = "PART_HeaderPresenter", Margin = new Thickness(0, 0, 0, 6) };
            header.Bind(ContentPresenter.ContentProperty, panel.GetObservable(HeaderProperty));
            header.Bind(ContentPresenter.ContentTemplateProperty, panel.GetObservable(HeaderTemplateProperty));
            DockPanel.SetDock(header, Avalonia.Controls.Dock.Top);
            var content = new ContentPresenter { Name = "PART_ContentPresenter" };
            content.Bind(ContentPresenter.ContentProperty, panel.GetObservable(ContentProperty));
            content.Bind(ContentPresenter.ContentTemplateProperty, panel.GetObservable(ContentTemplateProperty));
            var border = new Border { Child = new DockPanel { Children = { header, content } } };
            border.Bind(Border.BackgroundProperty, panel.GetObservable(BackgroundProperty));
            border.Bind(Border.BorderBrushProperty, panel.GetObservable(BorderBrushProperty));
            border.Bind(Border.BorderThicknessProperty, panel.GetObservable(BorderThicknessProperty));
            border.Bind(Border.CornerRadiusProperty, panel.GetObservable(CornerRadiusProperty));
            border.Bind(Border.PaddingProperty, panel.GetObservable(PaddingProperty));
            border.Bind(Border.BoxShadowProperty, panel.GetObservable(BoxShadowProperty));
            return border;
        }));
    }

    public BoxShadows BoxShadow
    {
        get => GetValue(BoxShadowProperty);
        set => SetValue(BoxShadowProperty, value);
    }
}
