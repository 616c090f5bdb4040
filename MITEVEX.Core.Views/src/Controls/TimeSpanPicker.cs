using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace MITEVEX.Core.Views.Controls;

/// <summary>
/// Picks a duration as hours, minutes and seconds.
/// </summary>
public class TimeSpanPicker : TemplatedControl
{
    public static readonly StyledProperty<TimeSpan> TimeSpanValueProperty =
        AvaloniaProperty.Register<TimeSpanPicker, TimeSpan>(nameof(TimeSpanValue), defaultBindingMode: BindingMode.TwoWay);

    static TimeSpanPicker()
    {
        TemplateProperty.OverrideDefaultValue<TimeSpanPicker>(new FuncControlTemplate<TimeSpanPicker>((picker, _) =>
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*,Auto,*,Auto"), ColumnSpacing = 4 };
            var parts = new (string Unit, Func<TimeSpan, int> Get, Func<TimeSpan, int, TimeSpan> With, int Max)[]
            {
                ("h", t => (int)t.TotalHours, (t, v) => new TimeSpan(v, t.Minutes, t.Seconds), 9999),
                ("m", t => t.Minutes, (t, v) => new TimeSpan((int)t.TotalHours, v, t.Seconds), 59),
                ("s", t => t.Seconds, (t, v) => new TimeSpan((int)t.TotalHours, t.Minutes, v), 59),
            };
            for (var i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                var field = new NumericUpDown { Minimum = 0, Maximum = part.Max, Increment = 1, FormatString = "0", HorizontalAlignment = HorizontalAlignment.Stretch };
                picker.GetObservable(TimeSpanValueProperty).Subscribe(value => field.Value = part.Get(value));
                field.ValueChanged += (_, e) =>
                {
                    var entered = (int)(e.NewValue ?? 0);
                    if (entered != part.Get(picker.TimeSpanValue))
                    {
                        picker.TimeSpanValue = part.With(picker.TimeSpanValue, entered);
                    }
                };
                var unit = new TextBlock { Text = part.Unit, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(field, i * 2);
                Grid.SetColumn(unit, i * 2 + 1);
                grid.Children.Add(field);
                grid.Children.Add(unit);
            }

            return grid;
        }));
    }

    public TimeSpan TimeSpanValue
    {
        get => GetValue(TimeSpanValueProperty);
        set => SetValue(TimeSpanValueProperty, value);
    }
}
