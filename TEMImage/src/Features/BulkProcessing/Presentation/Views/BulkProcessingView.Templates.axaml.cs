using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using TEMImage.Features.BulkProcessing.Presentation.ViewModels;
using TEMImage.Shared.UI.WIndowSizing;
using TEMImage.Shared.Utilities.UIConverters;

namespace TEMImage.Features.BulkProcessing.Presentation.Views;

/// <summary>
/// The templates and panels the code-built layout hands to its tab control, line list and gate
/// chip lists.
/// </summary>
public partial class BulkProcessingView : Window, IPreShowScreenConstrainable
{
    private static IMultiValueConverter CreateFourDoublesConverter() => new FourDoublesConverter();

    /// <summary>The tab headers sit side by side.</summary>
    private Panel? BuildTabStripPanel() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        [!StackPanel.SpacingProperty] = new DynamicResourceExtension("Space.Small"),
    };

    /// <summary>The tab headers above, the selected tab's content below.</summary>
    private Control BuildTabControlTemplate(TemplatedControl owner, INameScope scope)
    {
        var headers = new ItemsPresenter
        {
            Name = "PART_ItemsPresenter",
            [Grid.RowProperty] = 0,
            [~ItemsPresenter.ItemsPanelProperty] = new TemplateBinding(ItemsControl.ItemsPanelProperty),
        };
        var content = new ContentPresenter
        {
            Name = "PART_SelectedContentHost",
            [Grid.RowProperty] = 1,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            [~ContentPresenter.ContentProperty] = new TemplateBinding(TabControl.SelectedContentProperty),
            [~ContentPresenter.ContentTemplateProperty] = new TemplateBinding(TabControl.SelectedContentTemplateProperty),
        };
        scope.Register(headers.Name, headers);
        scope.Register(content.Name, content);

        return new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            [!Grid.RowSpacingProperty] = new DynamicResourceExtension("Space.Small"),
            Children = { headers, content },
        };
    }

    /// <summary>A tab header: the item's header in a bordered button face.</summary>
    private Control BuildTabItemTemplate(TemplatedControl owner, INameScope scope)
    {
        var button = new Border
        {
            Name = "PART_TabButton",
            [~Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
            [~Border.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty),
            [~Border.BorderThicknessProperty] = new TemplateBinding(TemplatedControl.BorderThicknessProperty),
            [~Border.CornerRadiusProperty] = new TemplateBinding(TemplatedControl.CornerRadiusProperty),
            [~Decorator.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
            Child = new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                [~ContentPresenter.ContentProperty] = new TemplateBinding(HeaderedContentControl.HeaderProperty),
                [~ContentPresenter.ContentTemplateProperty] = new TemplateBinding(HeaderedContentControl.HeaderTemplateProperty),
            },
        };
        scope.Register(button.Name, button);
        return button;
    }

    private Panel? BuildLinesPanel() => new StackPanel
    {
        [!StackPanel.SpacingProperty] = new DynamicResourceExtension("Space.ExtraExtraSmall"),
    };

    /// <summary>
    /// A line row. The check box only shows the selection: presses go to the list's handler,
    /// which toggles or extends the selection.
    /// </summary>
    private Control BuildLineItem(LineSelectionItemViewModel item, INameScope scope) => new Border
    {
        [!Border.BackgroundProperty] = new DynamicResourceExtension("Brush.Material.Transparent"),
        HorizontalAlignment = HorizontalAlignment.Left,
        Child = new CheckBox
        {
            Classes = { "bulk-processing-line", "compact", "transparent-outline" },
            [!ContentControl.ContentProperty] = new Binding(nameof(LineSelectionItemViewModel.Display)),
            [!ToggleButton.IsCheckedProperty] = new Binding(nameof(LineSelectionItemViewModel.IsSelected)),
            IsHitTestVisible = false,
            [!Layoutable.MarginProperty] = new DynamicResourceExtension("Thickness.Margin.None"),
        },
    };

    private Panel? BuildLowGateChipsPanel() => new WrapPanel();

    private Panel? BuildHighGateChipsPanel() => new WrapPanel();

    /// <summary>A gate chip: a toggle showing the gate number, bound both ways to its selection.</summary>
    private Control BuildLowGateChip(GateChipViewModel chip, INameScope scope) => new ToggleButton
    {
        [!ContentControl.ContentProperty] = new Binding(nameof(GateChipViewModel.Number)),
        [!ToggleButton.IsCheckedProperty] = new Binding(nameof(GateChipViewModel.IsSelected)) { Mode = BindingMode.TwoWay },
        MinWidth = 0,
        [!Layoutable.MarginProperty] = new DynamicResourceExtension("Thickness.Margin.XSmall"),
        [!TemplatedControl.PaddingProperty] = new DynamicResourceExtension("Thickness.Padding.Small"),
    };

    private Control BuildHighGateChip(GateChipViewModel chip, INameScope scope) => BuildLowGateChip(chip, scope);
}
