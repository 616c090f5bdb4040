using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;

namespace MITEVEX.Core.Views.Controls;

/// <summary>
/// A slider that, <see cref="WithButtons"/>, has a step button at each end moving it by a tick
/// (or by the small change when no tick frequency is set).
/// </summary>
public class swSlider : Slider
{
    public static readonly StyledProperty<bool> WithButtonsProperty =
        AvaloniaProperty.Register<swSlider, bool>(nameof(WithButtons));

    static swSlider()
    {
        TemplateProperty.OverrideDefaultValue<swSlider>(new FuncControlTemplate<swSlider>((slider, _) =>
        {
            var inner = new Slider { Name = "PART_Slider" };
            inner[!!ValueProperty] = slider[!!ValueProperty];
            foreach (var property in new AvaloniaProperty[] { MinimumProperty, MaximumProperty, SmallChangeProperty, LargeChangeProperty, TickFrequencyProperty, IsSnapToTickEnabledProperty, OrientationProperty, TickPlacementProperty, TicksProperty })
            {
                inner[!property] = slider[!property];
            }

            var down = new RepeatButton { Content = "−", Focusable = false, Padding = new Thickness(8, 0) };
            down.Click += (_, _) => slider.StepBy(-1);
            var up = new RepeatButton { Content = "+", Focusable = false, Padding = new Thickness(8, 0) };
            up.Click += (_, _) => slider.StepBy(1);
            down[!IsVisibleProperty] = slider[!WithButtonsProperty];
            up[!IsVisibleProperty] = slider[!WithButtonsProperty];
            Grid.SetColumn(inner, 1);
            Grid.SetColumn(up, 2);
            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { down, inner, up },
            };
        }));
    }

    protected override Type StyleKeyOverride => typeof(swSlider);

    public bool WithButtons
    {
        get => GetValue(WithButtonsProperty);
        set => SetValue(WithButtonsProperty, value);
    }

    public void StepBy(int direction)
    {
        var step = TickFrequency > 0 ? TickFrequency : SmallChange;
        Value = Math.Clamp(Value + direction * step, Minimum, Maximum);
    }
}
