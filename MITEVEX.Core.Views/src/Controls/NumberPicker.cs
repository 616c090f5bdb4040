using System.Collections;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using MITEVEX.Core.Views.Converters;

namespace MITEVEX.Core.Views.Controls;

/// <summary>
/// A whole-number <see cref="NVC"/> with a row of quick-fill buttons below it, one for each of
/// <see cref="QuickFillIncrements"/>, that set the value.
/// </summary>
public class NumberPicker : NVC
{
    public static readonly StyledProperty<IEnumerable?> QuickFillIncrementsProperty =
        AvaloniaProperty.Register<NumberPicker, IEnumerable?>(nameof(QuickFillIncrements));

    static NumberPicker()
    {
        IncrementSizeProperty.OverrideDefaultValue<NumberPicker>(1m);
        TemplateProperty.OverrideDefaultValue<NumberPicker>(new FuncControlTemplate<NumberPicker>((picker, scope) =>
        {
            var quickFill = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 }),
                ItemTemplate = new FuncDataTemplate<object>((value, _) => new Button
                {
                    Content = value is null ? null : Convert.ToString(value, CultureInfo.CurrentCulture),
                    Command = picker.SetValueCommand,
                    CommandParameter = value,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(2, 4, 2, 0),
                }),
            };
            quickFill.Bind(ItemsControl.ItemsSourceProperty, picker.GetObservable(QuickFillIncrementsProperty));
            var box = NVCTemplate(picker, scope);
            DockPanel.SetDock(quickFill, Avalonia.Controls.Dock.Bottom);
            return new DockPanel { Children = { quickFill, box } };
        }));
    }

    public IEnumerable? QuickFillIncrements
    {
        get => GetValue(QuickFillIncrementsProperty);
        set => SetValue(QuickFillIncrementsProperty, value);
    }
}
