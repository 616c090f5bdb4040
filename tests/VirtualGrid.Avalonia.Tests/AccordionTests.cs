using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using VirtualGrid.Avalonia.Controls;

namespace VirtualGrid.Avalonia.Tests;

/// <summary>
/// The heights a splitter drag gives the accordion's rows.
/// </summary>
public class AccordionTests
{
    [AvaloniaFact]
    public void Growing_a_row_past_the_free_space_takes_only_the_shortfall_from_the_row_below()
    {
        var panel = new AccordionPanel();
        new Window { Content = panel, Width = 300, Height = 604 }.Show();

        // Rows of 200 and 300 and two 2 px splitters leave 100 free; growing the first row by 150
        // takes the other 50 from the second.
        var heights = panel.CalculateHeights(0, 150, [200, 300], 24, 2, _ => true, _ => true, (_, _) => 0);

        Assert.Equal([350d, 250d], heights);
    }
}
