/*
 * Builds a horizontal row of a previous button, a combo box and a next button, and forwards its
 * own styled properties to them through bindings set up in the constructor. The control holds no
 * stepping logic: a button press only runs PreviousCommand or NextCommand, so those commands must
 * move SelectedItem, and the new item then reaches the combo box through the two-way binding.
 * HasPrevious and HasNext gate the buttons, so the owner keeps them in step with the position in
 * ItemsSource.
 */
using System.Collections;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace FluentThemeAvalonia.Resources.Components.Controls.Inputs.SelectionNavigator;

/// <summary>
/// A selection box between a previous and a next button: pick an item from the list or step
/// through it with the two commands.
/// </summary>
public class SelectionNavigator : UserControl
{
    public static readonly StyledProperty<IEnumerable?> ItemsSourceProperty =
        AvaloniaProperty.Register<SelectionNavigator, IEnumerable?>(nameof(ItemsSource));
    /// <summary>
    /// Two-way by default, so a binding without an explicit mode both follows the owner and
    /// receives the item the user picks in the combo box.
    /// </summary>
    public static readonly StyledProperty<object?> SelectedItemProperty =
        AvaloniaProperty.Register<SelectionNavigator, object?>(nameof(SelectedItem), defaultBindingMode: BindingMode.TwoWay);
    public static readonly StyledProperty<ICommand?> PreviousCommandProperty =
        AvaloniaProperty.Register<SelectionNavigator, ICommand?>(nameof(PreviousCommand));
    public static readonly StyledProperty<ICommand?> NextCommandProperty =
        AvaloniaProperty.Register<SelectionNavigator, ICommand?>(nameof(NextCommand));
    /// <summary>
    /// Defaults to true, so both buttons stay enabled when the owner binds neither HasPrevious nor
    /// HasNext.
    /// </summary>
    public static readonly StyledProperty<bool> HasPreviousProperty =
        AvaloniaProperty.Register<SelectionNavigator, bool>(nameof(HasPrevious), true);
    public static readonly StyledProperty<bool> HasNextProperty =
        AvaloniaProperty.Register<SelectionNavigator, bool>(nameof(HasNext), true);
    public static readonly StyledProperty<string?> PreviousToolTipProperty =
        AvaloniaProperty.Register<SelectionNavigator, string?>(nameof(PreviousToolTip));
    public static readonly StyledProperty<string?> NextToolTipProperty =
        AvaloniaProperty.Register<SelectionNavigator, string?>(nameof(NextToolTip));
    public static readonly StyledProperty<string?> SelectionToolTipProperty =
        AvaloniaProperty.Register<SelectionNavigator, string?>(nameof(SelectionToolTip));
    /// <summary>
    /// At 0 and positive infinity by default, the two widths leave the combo box free to size to
    /// its content until the owner limits them.
    /// </summary>
    public static readonly StyledProperty<double> SelectionMinWidthProperty =
        AvaloniaProperty.Register<SelectionNavigator, double>(nameof(SelectionMinWidth));
    public static readonly StyledProperty<double> SelectionMaxWidthProperty =
        AvaloniaProperty.Register<SelectionNavigator, double>(nameof(SelectionMaxWidth), double.PositiveInfinity);
    public static readonly StyledProperty<IDataTemplate?> SelectionItemTemplateProperty =
        AvaloniaProperty.Register<SelectionNavigator, IDataTemplate?>(nameof(SelectionItemTemplate));

    public IEnumerable? ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
    public object? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
    public ICommand? PreviousCommand { get => GetValue(PreviousCommandProperty); set => SetValue(PreviousCommandProperty, value); }
    public ICommand? NextCommand { get => GetValue(NextCommandProperty); set => SetValue(NextCommandProperty, value); }
    public bool HasPrevious { get => GetValue(HasPreviousProperty); set => SetValue(HasPreviousProperty, value); }
    public bool HasNext { get => GetValue(HasNextProperty); set => SetValue(HasNextProperty, value); }
    public string? PreviousToolTip { get => GetValue(PreviousToolTipProperty); set => SetValue(PreviousToolTipProperty, value); }
    public string? NextToolTip { get => GetValue(NextToolTipProperty); set => SetValue(NextToolTipProperty, value); }
    public string? SelectionToolTip { get => GetValue(SelectionToolTipProperty); set => SetValue(SelectionToolTipProperty, value); }
    public double SelectionMinWidth { get => GetValue(SelectionMinWidthProperty); set => SetValue(SelectionMinWidthProperty, value); }
    public double SelectionMaxWidth { get => GetValue(SelectionMaxWidthProperty); set => SetValue(SelectionMaxWidthProperty, value); }
    public IDataTemplate? SelectionItemTemplate { get => GetValue(SelectionItemTemplateProperty); set => SetValue(SelectionItemTemplateProperty, value); }

    public SelectionNavigator()
    {
        var previous = new Button { Content = "‹", VerticalAlignment = VerticalAlignment.Center };
        // The ! indexer makes a one-way binding from this control's property to the button's, so
        // later changes to the command, HasPrevious or the tool tip reach the button without
        // further code.
        previous[!Button.CommandProperty] = this[!PreviousCommandProperty];
        // Lets the owner disable the button at the first item even when the command itself would
        // still run.
        previous[!IsEnabledProperty] = this[!HasPreviousProperty];
        previous[!ToolTip.TipProperty] = this[!PreviousToolTipProperty];

        var selection = new ComboBox { VerticalAlignment = VerticalAlignment.Center };
        selection[!ItemsControl.ItemsSourceProperty] = this[!ItemsSourceProperty];
        // The !! pair is the only two-way link: a pick in the list writes back to SelectedItem,
        // and a change made by a command or the owner moves the combo box.
        selection[!!ComboBox.SelectedItemProperty] = this[!!SelectedItemProperty];
        selection[!ItemsControl.ItemTemplateProperty] = this[!SelectionItemTemplateProperty];
        selection[!MinWidthProperty] = this[!SelectionMinWidthProperty];
        selection[!MaxWidthProperty] = this[!SelectionMaxWidthProperty];
        selection[!ToolTip.TipProperty] = this[!SelectionToolTipProperty];

        var next = new Button { Content = "›", VerticalAlignment = VerticalAlignment.Center };
        next[!Button.CommandProperty] = this[!NextCommandProperty];
        next[!IsEnabledProperty] = this[!HasNextProperty];
        next[!ToolTip.TipProperty] = this[!NextToolTipProperty];

        // Children order sets the layout left to right, 4 units apart: previous, selection, next.
        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children = { previous, selection, next },
        };
    }
}
