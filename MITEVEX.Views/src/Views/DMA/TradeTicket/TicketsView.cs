using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using MITEVEX.Core.Views.Converters;

namespace MITEVEX.Views.Views.DMA.TradeTicket;

public partial class TicketsView : UserControl
{
    private static readonly FuncDataTemplate<object> TitleTemplate = new FuncDataTemplate<object>((item, scope) =>
    {
        var textBlock = new TextBlock();
        // Resolved by name against each item at runtime, so items need a TicketType property.
        // The converter splits it into words at capital letters.
        textBlock.Bind(TextBlock.TextProperty, new Binding("TicketType")
        {
            Converter = DisplayFormatConverter.SplitStringOnCaptialLetters
        });
        return textBlock;
    });

    /// <summary>
    /// Lays tickets out as two equal-width cells in one row.
    /// </summary>
    private static readonly FuncTemplate<Panel> TicketsPanelTemplate = new FuncTemplate<Panel>(() => new UniformGrid
    {
        Columns = 2,
        Rows = 1
    });
}
