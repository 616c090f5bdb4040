/*
 * Attaches the decimal sentiment behavior to a shown text block and checks that its pseudo-classes
 * follow the behavior's value rather than the text.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.Xaml.Interactivity;
using MITEVEX.Views.Behaviors;

namespace MITEVEX.Views.Tests;

public class SentimentBehaviorTests
{
    [AvaloniaFact]
    public void A_new_value_recolours_the_control_though_none_of_its_own_properties_change()
    {
        var text = new TextBlock { Text = "12.5" };
        var behavior = new DecimalSentimentBehavior { SentimentBasedOnValue = 12.5m };
        Interaction.GetBehaviors(text).Add(behavior);
        new Window { Content = text }.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.True(text.Classes.Contains(":sentiment-positive"));

        // No RunJobs follows, so the class swap must happen as the property is set, while the text
        // still reads "12.5".
        behavior.SentimentBasedOnValue = -3m;

        Assert.True(text.Classes.Contains(":sentiment-negative"));
        Assert.False(text.Classes.Contains(":sentiment-positive"));
    }
}
