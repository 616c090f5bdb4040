using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using System.Reactive.Linq;

namespace MITEVEX.Core.Views.Controls;

/// <summary>
/// What a list or page shows while it has nothing: an icon, a title and a description, centred,
/// with any content below them. <see cref="IconContent"/> and <see cref="TitleContent"/> replace
/// the plain icon and title. An icon that is a geometry is drawn as a path icon.
/// </summary>
public class EmptyState : ContentControl
{
    public static readonly StyledProperty<object?> IconProperty =
        AvaloniaProperty.Register<EmptyState, object?>(nameof(Icon));

    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<EmptyState, string?>(nameof(Title));

    public static readonly StyledProperty<string?> DescriptionProperty =
        AvaloniaProperty.Register<EmptyState, string?>(nameof(Description));

    public static readonly StyledProperty<object?> IconContentProperty =
        AvaloniaProperty.Register<EmptyState, object?>(nameof(IconContent));

    public static readonly StyledProperty<object?> TitleContentProperty =
        AvaloniaProperty.Register<EmptyState, object?>(nameof(TitleContent));

    static EmptyState()
    {
        TemplateProperty.OverrideDefaultValue<EmptyState>(new FuncControlTemplate<EmptyState>(BuildTemplate));
        HorizontalAlignmentProperty.OverrideDefaultValue<EmptyState>(HorizontalAlignment.Center);
        VerticalAlignmentProperty.OverrideDefaultValue<EmptyState>(VerticalAlignment.Center);
    }

    public object? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public object? IconContent
    {
        get => GetValue(IconContentProperty);
        set => SetValue(IconContentProperty, value);
    }

    public object? TitleContent
    {
        get => GetValue(TitleContentProperty);
        set => SetValue(TitleContentProperty, value);
    }

    private static Control BuildTemplate(EmptyState state, INameScope scope)
    {
        var icon = new ContentPresenter { Name = "PART_Icon", HorizontalAlignment = HorizontalAlignment.Center };
        var title = new ContentPresenter { Name = "PART_Title", HorizontalAlignment = HorizontalAlignment.Center };
        var description = new TextBlock
        {
            Name = "PART_Description",
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Opacity = 0.7,
        };
        description.Bind(TextBlock.TextProperty, state.GetObservable(DescriptionProperty));
        description.Bind(IsVisibleProperty, state.GetObservable(DescriptionProperty).Select(text => !string.IsNullOrEmpty(text)));
        var content = new ContentPresenter { Name = "PART_ContentPresenter" };
        content.Bind(ContentPresenter.ContentProperty, state.GetObservable(ContentProperty));
        content.Bind(ContentPresenter.ContentTemplateProperty, state.GetObservable(ContentTemplateProperty));

        void Update()
        {
            icon.Content = state.IconContent ?? (state.Icon is Geometry geometry
                ? new PathIcon { Data = geometry, Width = 40, Height = 40, Opacity = 0.7 }
                : state.Icon);
            title.Content = state.TitleContent ?? (string.IsNullOrEmpty(state.Title)
                ? null
                : new TextBlock { Text = state.Title, FontSize = 16, FontWeight = FontWeight.SemiBold, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
        }

        state.PropertyChanged += (_, e) =>
        {
            if (e.Property == IconProperty || e.Property == IconContentProperty || e.Property == TitleProperty || e.Property == TitleContentProperty)
            {
                Update();
            }
        };
        Update();

        return new StackPanel
        {
            Spacing = 8,
            MaxWidth = 440,
            Margin = new Thickness(16),
            Children = { icon, title, description, content },
        };
    }
}
