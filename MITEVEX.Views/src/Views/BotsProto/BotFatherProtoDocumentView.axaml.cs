using Avalonia.Controls;

namespace MITEVEX.Views.Views.BotsProto;

public partial class BotFatherProtoDocumentView : UserControl
{
    public BotFatherProtoDocumentView()
    {
        // Loads the XAML content; the view stays empty without this call.
        InitializeComponent();
    }
}
